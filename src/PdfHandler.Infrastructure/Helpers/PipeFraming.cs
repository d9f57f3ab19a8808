using System.Text;

namespace PdfHandler.Infrastructure.Helpers;

/// Little-endian Int32 framing shared by the render and capture pipe protocols.
public static class PipeFraming
{
    /// Reads one frame through <paramref name="read"/>; false when the stream ends before a whole
    /// frame (the other end closed its pipe).
    public static bool TryRead<T>(Stream stream, Func<BinaryReader, T> read, out T frame)
    {
        try
        {
            frame = read(new BinaryReader(stream, Encoding.UTF8, leaveOpen: true));
            return true;
        }
        catch (EndOfStreamException)
        {
            frame = default!;
            return false;
        }
    }

    /// Reads an Int32 length, then exactly that many bytes.
    public static byte[] ReadBlock(BinaryReader reader)
    {
        var block = new byte[reader.ReadInt32()];
        reader.BaseStream.ReadExactly(block);
        return block;
    }

    /// Writes one frame through <paramref name="write"/> and flushes it.
    public static void Write(Stream stream, Action<BinaryWriter> write)
    {
        var frame = new MemoryStream();
        write(new BinaryWriter(frame, Encoding.UTF8));
        stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
        stream.Flush();
    }

    public static void WriteBlock(BinaryWriter writer, byte[] block)
    {
        writer.Write(block.Length);
        writer.Write(block);
    }

    /// Response frame of both hosts: Int32 status, Int32 payload length, the payload.
    public static void WriteResponse(Stream stream, int status, byte[] payload) =>
        Write(stream, w => { w.Write(status); WriteBlock(w, payload); });

    /// The parent's side of <see cref="WriteResponse"/>.
    public static (int Status, byte[] Payload) ReadResponse(Stream stream) =>
        TryRead(stream, r => (r.ReadInt32(), ReadBlock(r)), out var response)
            ? response
            : throw new EndOfStreamException("the host closed its pipe");
}
