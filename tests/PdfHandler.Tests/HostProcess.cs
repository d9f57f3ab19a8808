using System.Diagnostics;
using System.IO.Pipes;
using PdfHandler.Infrastructure.Helpers;

// Each test starts hosts that inherit pipe handles; run one at a time so no host holds another's pipe.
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
        Process = Process.Start(executable, [Requests.GetClientHandleAsString(), Responses.GetClientHandleAsString(), parentPid ?? $"{Environment.ProcessId}"])!;
        Requests.DisposeLocalCopyOfClientHandle();
        Responses.DisposeLocalCopyOfClientHandle();
    }

    /// The built host's executable, e.g. src/PdfHandler.RenderHost/bin/Debug/net10.0/PdfHandler.RenderHost.
    public static string Executable(string project) => Path.Combine(
        AppContext.BaseDirectory.Replace(Path.Combine("tests", "PdfHandler.Tests"), Path.Combine("src", project)), project);

    public (int Status, byte[] Payload) ReadResponse() => PipeFraming.ReadResponse(Responses);

    public bool Exited(out int exitCode)
    {
        var exited = Process.WaitForExit(15_000);
        exitCode = exited ? Process.ExitCode : -1;
        return exited;
    }

    public void Dispose()
    {
        Requests.Dispose();
        Responses.Dispose();
        if (!Process.WaitForExit(15_000))
            Process.Kill();
        Process.Dispose();
    }
}
