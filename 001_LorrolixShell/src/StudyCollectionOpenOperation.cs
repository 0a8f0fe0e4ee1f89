namespace Lorrolix.Shell;

/// <summary>How far an opening collection has got.</summary>
internal sealed record StudyOpenProgress(int Completed, int Total, string Message);

/// <summary>What happened to one entry of the collection, by its index in Collection.Tabs.</summary>
internal sealed record StudyOpenEntryResult(int Index, StudyOpenEntryState State, string? Error = null);

/// <summary>
/// One opening of a collection into a window: the result of every entry, the tabs made for the
/// entries that opened, and the groups rebuilt for them, so a retry can place failed entries
/// beside their surviving siblings.
/// </summary>
internal sealed class StudyCollectionOpenOperation
{
    internal StudyCollectionOpenOperation(StudyCollection collection, MainWindow target)
    {
        Collection = collection;
        Target = target;
        Results = collection.Tabs.Select((_, index) => new StudyOpenEntryResult(index, StudyOpenEntryState.Cancelled)).ToArray();
        // Entries of one captured group share a key, so they land in one rebuilt group.
        GroupKeys = collection.Tabs.Select((tab, index) => tab.GroupKey ?? tab.GroupName ?? "entry-" + index).ToArray();
    }

    internal StudyCollection Collection { get; }
    internal MainWindow Target { get; }
    internal StudyOpenEntryResult[] Results { get; }
    internal string[] GroupKeys { get; }
    internal Dictionary<int, BrowserTab> OpenedTabs { get; } = new();
    internal Dictionary<string, TabGroup> Groups { get; } = new(StringComparer.Ordinal);
    internal string? Warning { get; set; }
}
