namespace Lorrolix.Shell;

/// <summary>
/// A search suggestion offered in the URL box: the text shown, the query it runs, where it came
/// from, an optional description and an optional picture.
/// </summary>
internal sealed record SearchCompletion(string Text, string Query, SearchCompletionSource Source,
    string? Subtitle = null, Uri? Image = null)
{
    public string Description => Subtitle ?? "";
}
