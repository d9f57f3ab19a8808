using System.Text;
using PdfHandler.Infrastructure.Helpers;

namespace PdfHandler.Infrastructure.Capture;

/// Request: Int32 op, Int32 flags, the PNG as a block.
public static class CaptureProtocol
{
    public static bool TryReadRequest(Stream stream, out CaptureOp op, out byte[] payload, out int flags)
    {
        // Fields are read in the order WriteRequest writes them. The cast accepts any number, and
        // the host rejects unknown ops.
        var read = PipeFraming.TryRead(stream, r => ((CaptureOp)r.ReadInt32(), r.ReadInt32(), PipeFraming.ReadBlock(r)), out var request);
        (op, flags, payload) = request;
        return read;
    }

    /// The parent's side of <see cref="TryReadRequest"/>.
    public static void WriteRequest(Stream stream, CaptureOp op, byte[] payload, int flags) =>
        PipeFraming.Write(stream, w =>
        {
            // Reordering these writes breaks TryReadRequest on the other side.
            w.Write((int)op);
            w.Write(flags);
            PipeFraming.WriteBlock(w, payload);
        });

    public static void WriteResponse(Stream stream, int status, byte[] body) => PipeFraming.WriteResponse(stream, status, body);

    public static byte[] EncodeUtf8(string text) => Encoding.UTF8.GetBytes(text);
}
