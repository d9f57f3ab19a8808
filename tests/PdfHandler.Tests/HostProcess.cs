using System.Diagnostics;
using System.IO.Pipes;
using PdfHandler.Infrastructure.Helpers;

// Hosts inherit the pipe handles open at their start: one test at a time, so none holds another's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfHandler.Tests;

/// A host started as the viewer starts it: `<in handle> <out handle> <parent pid>`.
internal sealed class HostProcess : IDisposable
{
    public readonly AnonymousPipeServerStream Requests = new(PipeDirection.Out, HandleInheritability.Inheritable);
    public readonly AnonymousPipeServerStream Responses = new(PipeDirection.In, HandleInheritability.Inheritable);
    public readonly Process Process;

    public HostProcess(string executable, string? parentPid = null)
    {
        Process = Process.Start(executable, [Requests.GetClientHandleAsString(), Responses.GetClientHandleAsString(), parentPid ?? $"{Environment.ProcessId}"]);
        Requests.DisposeLocalCopyOfClientHandle();
        Responses.DisposeLocalCopyOfClientHandle();
    }

    /// The built host beside this build, e.g. src/PdfHandler.RenderHost/bin/Debug/net10.0/PdfHandler.RenderHost.
    public static string Executable(string project) => Path.Combine(
        AppContext.BaseDirectory.Replace(Path.Combine("tests", "PdfHandler.Tests"), Path.Combine("src", project)), project);

    public (int Status, byte[] Payload) ReadResponse() => PipeFraming.ReadResponse(Responses);

    public bool Ended() => Process.WaitForExit(15_000);

    public void Dispose()
    {
        Requests.Dispose();
        Responses.Dispose();
        if (!Ended())
            Process.Kill();
    }
}
