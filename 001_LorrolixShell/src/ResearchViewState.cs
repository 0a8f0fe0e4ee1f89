namespace Lorrolix.Shell;

/// <summary>
/// One research trails page as a tab shows it. Page and SourcePage name the document it was opened
/// for; Revision and SnapshotVersion move on with every change, so a reply built for an older state
/// is dropped. The counters are fields so they can be read with Volatile.
/// </summary>
internal sealed class ResearchViewState(PageIdentity page, string documentId)
{
    internal readonly PageIdentity Page = page;
    internal readonly PageIdentity SourcePage = page;
    internal readonly string DocumentId = documentId;
    internal bool Unlocked;
    /// <summary>The history lock generation the unlock holds for; -1 when locked.</summary>
    internal long LockGeneration = -1;
    internal long Revision;
    internal long SnapshotVersion;
}
