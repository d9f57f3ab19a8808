using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using PdfHandler.Infrastructure.Helpers;
using PdfHandler.Infrastructure.RenderHost;
using PdfHandler.Infrastructure.Services;

// Render host entry point: serves page-count, thumbnail and full-page render
// requests from the spawning process over a pair of anonymous pipes.
//
// Startup argv: <inAnonHandle> <outAnonHandle> <parentPid>

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Diagnostic noise from the shared logger is suppressed here.
        DebugLogger.Suppressed = true;

        // Exit code 2 marks missing startup arguments; all three arguments are required.
        if (args.Length < 3)
            return 2;

        using var requests = new AnonymousPipeClientStream(PipeDirection.In, args[0]);
        using var responses = new AnonymousPipeClientStream(PipeDirection.Out, args[1]);

        // Must run before the first blocking read: if the parent dies without closing its pipe
        // end, the read loop would never return, so the exit event is what ends the process.
        WatchParentExit(args[2]);

        var pdf = new PdfService();

        while (RenderProtocol.TryReadRequest(requests, out var op, out var filePath, out var pageNumber, out var arg1, out var arg2))
        {
            int status;
            byte[] payload;
            try
            {
                payload = await Dispatch(pdf, op, filePath, pageNumber, arg1, arg2).ConfigureAwait(false);
                status = 0;
            }
            catch (Exception ex)
            {
                status = 1;
                // Failures are sent back as status 1 with the exception type and message as UTF-8
                // text, so one bad request never stops the loop.
                payload = Encoding.UTF8.GetBytes($"{ex.GetType().Name}: {ex.Message}");
            }

            // A write failure means the parent end is gone; leaving the loop returns 0.
            try { RenderProtocol.WriteResponse(responses, status, payload); }
            catch (IOException) { break; } // parent closed the pipe
        }

        return 0;
    }

    /// Routes one op to <paramref name="pdf"/> and returns the wire payload.
    internal static Task<byte[]> Dispatch(PdfService pdf, RenderOp op, string filePath, int pageNumber, int arg1, int arg2) => op switch
    {
        RenderOp.PageCount => EncodePageCount(pdf, filePath),
        RenderOp.Thumbnail => pdf.GenerateThumbnailAsync(filePath, pageNumber, arg1, arg2),
        RenderOp.FullPage => pdf.RenderPageAsync(filePath, pageNumber, arg1),
        _ => throw new NotSupportedException($"unknown op {(int)op}"),
    };

    internal static async Task<byte[]> EncodePageCount(PdfService pdf, string filePath) =>
        RenderProtocol.EncodeInt32(await pdf.GetPageCountAsync(filePath).ConfigureAwait(false));

    /// Exits when the spawning parent process does, including hard kills.
    internal static void WatchParentExit(string parentProcessId)
    {
        // A non-numeric pid skips watching and leaves only pipe closure to end the process.
        if (!int.TryParse(parentProcessId, out var pid))
            return;

        try
        {
            var parent = Process.GetProcessById(pid);
            parent.EnableRaisingEvents = true;
            parent.Exited += (_, _) => Environment.Exit(0);
            // Checked after the handler is attached so a parent that exits between lookup and
            // subscription still ends this process.
            if (parent.HasExited)
                Environment.Exit(0); // parent died before the callback was wired
        }
        catch (ArgumentException)
        {
            Environment.Exit(0); // parent already gone
        }
    }
}
