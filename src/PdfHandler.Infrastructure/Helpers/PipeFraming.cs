namespace PdfHandler.Infrastructure.Helpers;

/// Little-endian Int32 framing shared by the render and capture pipe protocols.
public static class PipeFraming
{
    /// Reads one frame; false when the stream ends before a whole frame (the other end closed).
    public static bool TryRead<T>(Stream stream, Func<BinaryReader, T> read, out T frame)
    {
        try
        {
            frame = read(new BinaryReader(stream));
            return true;
        }
        catch (EndOfStreamException)
        {
            frame = default!;
            return false;
        }
    }

    /// An Int32 length, then exactly that many bytes.
    public static byte[] ReadBlock(BinaryReader reader)
    {
        var block = new byte[reader.ReadInt32()];
        reader.BaseStream.ReadExactly(block);
        return block;
    }

    public static void Write(Stream stream, Action<BinaryWriter> write)
    {
        write(new BinaryWriter(stream));
        stream.Flush();
    }

    public static void WriteBlock(BinaryWriter writer, byte[] block)
    {
        writer.Write(block.Length);
        writer.Write(block);
    }

    /// The response of both hosts: Int32 status, then the payload as a block.
    public static void WriteResponse(Stream stream, int status, byte[] payload) =>
        Write(stream, w => { w.Write(status); WriteBlock(w, payload); });

    /// The parent's side of <see cref="WriteResponse"/>.
    public static (int Status, byte[] Payload) ReadResponse(Stream stream)
    {
        var reader = new BinaryReader(stream);
        return (reader.ReadInt32(), ReadBlock(reader));
    }
}
