namespace Lorrolix.Shell;

/// <summary>
/// An article as the Reader shows it: plain text blocks only, no markup. SourceUrl is always set
/// by the host from the address it read the page at.
/// </summary>
internal sealed record ReaderArticle(string SourceUrl, string Title, string Byline, string SiteName, ReaderArticle.Block[] Blocks)
{
    /// <summary>Kind is heading, paragraph, list, quote or code.</summary>
    internal sealed record Block(string Kind, string Text);
}
