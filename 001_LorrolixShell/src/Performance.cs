using System.Diagnostics;

namespace Lorrolix.Shell;

/// <summary>Times a piece of work and writes how long it took to the trace listeners (a debugger's output window).</summary>
internal static class Performance
{
    internal static IDisposable Begin(string name) => new Span(name, Stopwatch.StartNew());

    private sealed class Span(string name, Stopwatch clock) : IDisposable
    {
        public void Dispose() => Trace.WriteLine($"{name}: {clock.ElapsedMilliseconds} ms", "Lorrolix performance");
    }
}
