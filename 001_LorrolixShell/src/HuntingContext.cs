namespace Lorrolix.Shell;

/// <summary>The open pages an agent is told about when the person lets it read them.</summary>
internal static class HuntingContext
{
    /// <summary>Search holds the words of a results page, "" for other pages.</summary>
    internal sealed record Page(string Id, string Title, string Address, string Search);

    /// <summary>
    /// The window's normal http and https tabs, in tab order, except the page the person commands
    /// from. Without <paramref name="withAddresses"/> only titles and search words go. Pages are
    /// added while their titles and addresses together stay within <paramref name="budget"/>
    /// characters; the first that does not fit ends the list.
    /// </summary>
    internal static Page[] Gather(IEnumerable<BrowserTab> tabs, string commandPage, bool withAddresses, IReadOnlyList<string> searchAddresses, int budget)
    {
        var pages = new List<Page>();
        foreach (var tab in tabs)
        {
            if (tab.IsPrivate || tab.IsBurning || !Uri.TryCreate(tab.Address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
                || tab.Address.Split('#')[0] == commandPage.Split('#')[0])
                continue;
            var page = new Page(tab.Session.SessionId, tab.DisplayTitle, withAddresses ? tab.Address : "", SearchOf(tab.Address, searchAddresses));
            budget -= page.Title.Length + page.Address.Length + page.Search.Length;
            if (budget < 0) break;
            pages.Add(page);
        }
        return pages.ToArray();
    }

    // "cats in hats" for https://duckduckgo.com/?q=cats+in+hats with the template https://duckduckgo.com/?q={query}.
    static string SearchOf(string address, IReadOnlyList<string> searchAddresses)
    {
        foreach (var template in searchAddresses)
        {
            var start = template[..template.IndexOf("{query}", StringComparison.Ordinal)];
            if (start.Length == 0 || !address.StartsWith(start, StringComparison.OrdinalIgnoreCase)) continue;
            var words = address[start.Length..].Split('&', '#')[0];
            return Uri.UnescapeDataString(words.Replace('+', ' '));
        }
        return "";
    }
}
