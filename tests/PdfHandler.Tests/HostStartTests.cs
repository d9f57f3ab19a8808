using System.Diagnostics;

namespace PdfHandler.Tests;

/// Start rules that both hosts share.
public class HostStartTests
{
    [Theory]
    [InlineData("PdfHandler.RenderHost")]
    public void StartsAndEndsAsTheViewerExpects(string project)
    {
        using (var missing = Process.Start(HostProcess.Executable(project), ["0", "1"]))
        {
            missing.WaitForExit();
            Assert.Equal(2, missing.ExitCode);
        }

        using (var host = new HostProcess(HostProcess.Executable(project)))
        {
            host.Requests.Dispose();
            Assert.True(host.Exited(out var exitCode));
            Assert.Equal(0, exitCode);
        }

        using var parent = Process.Start("sleep", "60");
        using var orphan = new HostProcess(HostProcess.Executable(project), $"{parent.Id}");
        Thread.Sleep(1000);
        Assert.False(orphan.Process.HasExited);
        parent.Kill();
        Assert.True(orphan.Exited(out _));
    }
}
