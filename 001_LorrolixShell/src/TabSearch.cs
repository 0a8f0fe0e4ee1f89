namespace Lorrolix.Shell;

/// <summary>Ranks open tabs against the tab-search query.</summary>
internal static class TabSearch
{
    /// <summary>
    /// An empty query scores every tab 0, so the tab order stands. Otherwise every word of the
    /// query must occur in the title, the address or the state, or the tab scores -1 and is hidden.
    /// A title that starts with the whole query ranks first, then words at the start of the title,
    /// at the start of a title word, anywhere in the title, in the address, and last in the state.
    /// </summary>
    internal static int Score(string title, string address, string state, string? query)
    {
        var words = (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return 0;
        int score = title.StartsWith(query!.Trim(), StringComparison.CurrentCultureIgnoreCase) ? 50 : 0;
        foreach (var word in words)
        {
            int index = title.IndexOf(word, StringComparison.CurrentCultureIgnoreCase);
            int points = index == 0 ? 30
                : index > 0 && !char.IsLetterOrDigit(title[index - 1]) ? 20
                : index > 0 ? 10
                : address.Contains(word, StringComparison.OrdinalIgnoreCase) ? 5
                : state.Contains(word, StringComparison.CurrentCultureIgnoreCase) ? 2 : -1;
            if (points < 0) return -1;
            score += points;
        }
        return score;
    }
}
