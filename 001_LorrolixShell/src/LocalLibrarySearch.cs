/*
 * Ranks locally held search items by how well each whitespace-separated query term matches them.
 * Find optionally keeps one source, asks Score for each item, and drops any item that misses a
 * term. The rest are ordered by score, then by most recent UpdatedAt, then by title ignoring case,
 * and capped at a limit. The record's display properties shorten long text for showing in a list.
 */
namespace Lorrolix.Shell;

/// <summary>One locally derived result, without querying another service to name it correctly.</summary>
internal sealed record LocalSearchItem(
    string Id,
    string Title,
    string Source,
    string Detail,
    string SearchText,
    DateTimeOffset UpdatedAt)
{
    public object? Icon { get; init; }
    public object? Glyph { get; init; }
    public Func<object>? Picture { get; init; }
    public string Keys { get; init; } = "";
    public string DisplayTitle => Compact(Title, 200);
    public string DisplayDetail => Compact(Detail, 260);
    public override string ToString() => string.IsNullOrWhiteSpace(Detail) ? $"{Source}: {DisplayTitle}" : $"{Source}: {DisplayTitle}, {DisplayDetail}";
    /// <summary>
    /// Takes the first maximum characters and turns control characters into spaces. The ellipsis is
    /// added only when the text was longer, so Compact("abcd", 2) gives "ab…" and Compact("ab", 2)
    /// gives "ab".
    /// </summary>
    static string Compact(string text, int maximum)
    {
        var compact = new string(text.Take(maximum).Select(character => char.IsControl(character) ? ' ' : character).ToArray());
        return text.Length <= maximum ? compact : compact + "…";
    }
}

/// <summary>Searches local capabilities and user data with a small deterministic lexical score.</summary>
internal static class LocalLibrarySearch
{
    internal const int MaximumResults = 80;
    /// <summary>
    /// The limit is clamped to 0 to 80, so a negative limit returns nothing and a larger one still
    /// returns at most 80 items.
    /// </summary>
    internal static IReadOnlyList<LocalSearchItem> Find(IEnumerable<LocalSearchItem> items, string query, string? source = null, int limit = MaximumResults)
    {
        // A null separator splits on any whitespace. An empty query gives no terms, so every item
        // scores 0 and the order falls back to date, then title.
        var terms = (query ?? "").Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return items
            .Where(item => source is null || item.Source == source)
            .Select(item => (item, Score: Score(item, terms)))
            .Where(entry => entry.Score >= 0)
            .OrderByDescending(entry => entry.Score)
            .ThenByDescending(entry => entry.item.UpdatedAt)
            .ThenBy(entry => entry.item.Title, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Clamp(limit, 0, MaximumResults))
            .Select(entry => entry.item)
            .ToArray();
    }

    /// <summary>
    /// Each term adds only its best match: 80 for an exact title, 40 for a title prefix, 20 for a
    /// title substring, 5 for source, detail or search text. Terms "mail" and "set" against title
    /// "Mail" with detail "settings" give 80 + 5 = 85.
    /// </summary>
    static int Score(LocalSearchItem item, string[] terms)
    {
        var score = 0;
        foreach (var term in terms)
        {
            if (item.Title.Equals(term, StringComparison.OrdinalIgnoreCase)) score += 80;
            else if (item.Title.StartsWith(term, StringComparison.OrdinalIgnoreCase)) score += 40;
            else if (item.Title.Contains(term, StringComparison.OrdinalIgnoreCase)) score += 20;
            else if (item.Source.Contains(term, StringComparison.OrdinalIgnoreCase) || item.Detail.Contains(term, StringComparison.OrdinalIgnoreCase) || item.SearchText.Contains(term, StringComparison.OrdinalIgnoreCase)) score += 5;
            else return -1;
        }
        return score;
    }
}
