namespace Lorrolix.Shell;

/// <summary>
/// The shortcut media a start page holds for one render of its shortcuts. Assets are released once
/// the page reports that the render of this revision no longer shows them.
/// </summary>
internal sealed class ShortcutRenderLease(string documentId, long revision)
{
    internal string DocumentId { get; } = documentId;
    internal long Revision { get; } = revision;
    /// <summary>Every asset leased for this document so far, by asset id.</summary>
    internal Dictionary<string, ShortcutMediaImport> Assets { get; } = new(StringComparer.Ordinal);
    /// <summary>The assets the current render uses.</summary>
    internal HashSet<string> CurrentAssets { get; } = new(StringComparer.Ordinal);
}
