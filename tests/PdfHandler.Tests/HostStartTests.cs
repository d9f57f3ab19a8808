using System.Diagnostics;

namespace PdfHandler.Tests;

public class HostStartTests
{
    [Theory]
    [InlineData("PdfHandler.RenderHost")]
    [InlineData("PdfHandler.CaptureHost")]
    public void StartsAndEndsAsTheViewerExpects(string project)
    {
        var executable = HostProcess.Executable(project);
        // With these arguments the host must end at once with exit code 2.
        using (var missing = Process.Start(executable, ["0", "1"]))
        {
            missing.WaitForExit();
            Assert.Equal(2, missing.ExitCode);
        }

        using (var host = new HostProcess(executable))
        {
            // Closing the request stream must end the host with exit code 0.
            host.Requests.Dispose();
            Assert.True(host.Ended());
            Assert.Equal(0, host.Process.ExitCode);
        }

        using var parent = Process.Start("sleep", "60");
        // Given a parent process id, the host must stay up while that process runs and end once it
        // is killed.
        using var orphan = new HostProcess(executable, $"{parent.Id}");
        // This gives the host time to show it does not exit early.
        Thread.Sleep(1000);
        Assert.False(orphan.Process.HasExited);
        parent.Kill();
        Assert.True(orphan.Ended());
    }
}
