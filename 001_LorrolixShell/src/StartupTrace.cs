using System.Diagnostics;

namespace Lorrolix.Browser;

/// <summary>
/// Marks the stages of start-up with the milliseconds since the first mark, written to the trace
/// listeners (a debugger's output window). Safe to call from any thread.
/// </summary>
internal static class StartupTrace
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    internal static void Mark(string stage) =>
        Trace.WriteLine($"{Clock.ElapsedMilliseconds,7} ms  {stage}", "Lorrolix startup");
}
