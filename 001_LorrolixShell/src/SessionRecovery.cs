/*
 * Records describing a saved recovery generation, made of ordered windows holding tab snapshots
 * with optional title and problem text, and the outcome of restoring one: a restored count,
 * failed, skipped and cancelled entry ids, issues, and an optional save error.
 */
namespace Lorrolix.Shell;

internal sealed record RecoveryTabSnapshot(
    string EntryId,
    SavedTab Tab,
    string Title = "",
    string? Problem = null);

internal sealed record RecoveryWindowSnapshot(
    string WindowId,
    int Order,
    IReadOnlyList<RecoveryTabSnapshot> Tabs);

internal sealed record RecoveryGeneration(
    int SchemaVersion,
    string GenerationId,
    string RunId,
    DateTimeOffset Timestamp,
    IReadOnlyList<RecoveryWindowSnapshot> Windows,
    IReadOnlyList<string>? Warnings = null)
{
    /// <summary>
    /// Sums tab counts over every window, e.g. windows with 2 and 3 tabs give 5.
    /// </summary>
    internal int TabCount => Windows.Sum(window => window.Tabs.Count);
}

internal sealed record RecoveryEntryIssue(string EntryId, string Message);

internal sealed record RecoveryResult(
    int RestoredCount,
    IReadOnlyList<string> FailedEntryIds,
    IReadOnlyList<string> SkippedEntryIds,
    IReadOnlyList<string> CancelledEntryIds,
    IReadOnlyList<RecoveryEntryIssue> Issues,
    string? SaveError = null)
{
    internal static RecoveryResult Empty { get; } = new(0, [], [], [], []);

    /// <summary>
    /// RestoredCount is not checked, so Empty also counts as complete.
    /// </summary>
    internal bool IsComplete =>
        FailedEntryIds.Count == 0 && SkippedEntryIds.Count == 0 &&
        CancelledEntryIds.Count == 0 && SaveError is null;
}
