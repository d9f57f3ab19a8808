namespace PdfHandler.Infrastructure.Helpers;

/// Diagnostic log lines on standard output, silenced where that output must stay clean.
public static class DebugLogger
{
    public static bool Suppressed { get; set; }

    public static void Log(string message)
    {
        if (!Suppressed)
            Console.WriteLine(message);
    }
}
