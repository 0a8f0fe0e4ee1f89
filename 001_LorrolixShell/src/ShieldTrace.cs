using System.Diagnostics;
using System.IO;

namespace Lorrolix.Shell;

// Timing-Protokoll einschalten: Umgebungsvariable LORROLIX_SHIELD_TRACE=1.
// Schreibt pro Schritt die Millisekunden der übergebenen Stoppuhr samt Host
// nach %TEMP%\lorrolix-shield-trace.txt.
internal static class ShieldTrace
{
    /// <summary>
    /// Read once per process, so changing the variable takes effect only after a restart.
    /// </summary>
    private static readonly bool Enabled =
        Environment.GetEnvironmentVariable("LORROLIX_SHIELD_TRACE") == "1";
    private static readonly object Gate = new();

    internal static void Step(string url, string step, Stopwatch clock)
    {
        if (!Enabled)
            return;

        try
        {
            var host = Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                ? parsed.Host : "?";
            // The lock stops concurrent steps in this process from interleaving their appends to
            // the shared file.
            lock (Gate)
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "lorrolix-shield-trace.txt"),
                    $"{DateTime.Now:HH:mm:ss.fff}\t{host}\t{clock.ElapsedMilliseconds}\t{step}{Environment.NewLine}");
        }
        catch (IOException)
        {
            // Tracing darf nie einen Browserweg kaputtmachen.
        }
    }
}
