namespace Lorrolix.Shell;

/// <summary>The search addresses the browser knows, to tell a results page from other pages.</summary>
internal static class SearchEngines
{
    /// <summary>
    /// Every bang's search template and the person's own, each with its "{query}" placeholder, in
    /// that order and without repeats.
    /// </summary>
    internal static string[] SearchAddresses(IEnumerable<string>? custom) =>
        SearchNotes.List.Select(note => note.Template).Concat(custom ?? [])
            .Where(template => template.Contains("{query}", StringComparison.Ordinal)).Distinct().ToArray();
}
