using System.Buffers.Binary;
using System.Text;
using PdfHandler.Infrastructure.Helpers;

namespace PdfHandler.Infrastructure.RenderHost;

/// Request: Int32 op, the UTF-8 path as a block, Int32 pageNumber, arg1, arg2.
public static class RenderProtocol
{
    public static bool TryReadRequest(Stream stream, out RenderOp op, out string filePath, out int pageNumber, out int arg1, out int arg2)
    {
        // Fields are read in the order WriteRequest writes them, with the path decoded from UTF-8.
        var read = PipeFraming.TryRead(stream, r => ((RenderOp)r.ReadInt32(), Encoding.UTF8.GetString(PipeFraming.ReadBlock(r)),
            r.ReadInt32(), r.ReadInt32(), r.ReadInt32()), out var request);
        (op, filePath, pageNumber, arg1, arg2) = request;
        return read;
    }

    /// The parent's side of <see cref="TryReadRequest"/>.
    public static void WriteRequest(Stream stream, RenderOp op, string filePath, int pageNumber, int arg1, int arg2) =>
        PipeFraming.Write(stream, w =>
        {
            w.Write((int)op);
            PipeFraming.WriteBlock(w, Encoding.UTF8.GetBytes(filePath));
            // What arg1 and arg2 mean depends on op: a thumbnail's box width and height, or a full
            // page's DPI in arg1. Page count is sent with page 0.
            w.Write(pageNumber);
            w.Write(arg1);
            w.Write(arg2);
        });

    public static void WriteResponse(Stream stream, int status, byte[] payload) => PipeFraming.WriteResponse(stream, status, payload);

    /// <summary>
    /// Little-endian, as the tests read it back; for example, 2 encodes as 02 00 00 00.
    /// </summary>
    public static byte[] EncodeInt32(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        return bytes;
    }
}
