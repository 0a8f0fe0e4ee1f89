namespace Lorrolix.Shell;

/// <summary>One tab on the performance panel. A sleeping tab has no heap reading.</summary>
internal sealed record PerformanceTabRow(string Title, string State, long? JsHeapBytes);

/// <summary>A process on the performance panel, by its id.</summary>
internal sealed record PerformanceProcessIdentity(int ProcessId);
