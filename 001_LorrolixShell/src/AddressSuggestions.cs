/*
 * Evaluates typed arithmetic locally and builds the rows of the address-bar suggestion list.
 * TryCalculate runs a recursive-descent Parser and returns a rounded string, which Calculation
 * turns into a row whose result can be copied. Every other factory goes through Highlight, which
 * splits a label around the first match of the filter. ResolveDestination later decides where a
 * chosen row leads.
 */
using System.Globalization;
using System.Windows.Media;

namespace Lorrolix.Shell;

// Komplett lokale taschenrechnerartige Fähigkeit. Der Ausdruck verlässt weder
// WebView noch Prozess; bewusst keine dynamische Codeausführung, sondern eine
// schmale Grammatik mit begrenzter Länge und Ausführungstiefe.
internal static class AddressCalculator
{
    /// <summary>
    /// Cheap checks run first: the input needs 1 to 256 characters, a digit and one listed symbol.
    /// So "5 of 10" is rejected, while "50% of 10" reaches the parser.
    /// </summary>
    public static bool TryCalculate(string input, out string result)
    {
        result = string.Empty;
        var length = input.Length;
        if (length == 0 || length > 256 ||
            !input.Any(char.IsDigit) ||
            !input.Any(character => "+-*/%()×÷−".Contains(character)))
            return false;

        // Only parse, overflow and division-by-zero errors mean "no result"; any other exception
        // propagates.
        try
        {
            var parser = new Parser(input);
            var value = parser.Parse();
            // Keeps at most 12 decimals and drops trailing zeros: 1/3 gives "0.333333333333", and
            // 5/2 gives "2.5".
            value = decimal.Round(value, 12, MidpointRounding.AwayFromZero);
            result = value.ToString("0.############", CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or
            DivideByZeroException)
        {
            return false;
        }
    }

    /// <summary>
    /// Expression handles + and -. Term handles *, /, their typographic forms and "of". Factor
    /// handles signs, brackets, numbers and postfix %. Lower levels bind tighter and the loops
    /// associate left, so 8-2-1 is (8-2)-1 = 5.
    /// </summary>
    private sealed class Parser(string input)
    {
        private string text = input;
        /// <summary>
        /// position is the next unread character, and depth is the number of open Factor calls.
        /// operations counts all operators consumed so far and is capped at 64; brackets are
        /// bounded by depth instead.
        /// </summary>
        private int position;
        private int depth;
        private int operations;

        internal decimal Parse()
        {
            var value = Expression();
            SkipSpaces();
            // Leftover text, such as the ")" in "2+3)", fails the whole input instead of being
            // ignored.
            if (position != text.Length) throw new FormatException();
            return value;
        }

        private decimal Expression()
        {
            var value = Term();
            while (true)
            {
                if (Take('+'))
                {
                    CountOperation();
                    value += Term();
                }
                else if (Take('-') || Take('−'))
                {
                    CountOperation();
                    value -= Term();
                }
                else return value;
            }
        }

        private decimal Term()
        {
            var value = Factor();
            while (true)
            {
                // "50% of 200" reads 50, Factor's % turns it into 0.5, and then "of" multiplies by
                // 200 to give 100.
                if (Take('*') || Take('×') || TakeOf())
                {
                    CountOperation();
                    value *= Factor();
                }
                else if (Take('/') || Take('÷'))
                {
                    CountOperation();
                    value /= Factor();
                }
                else return value;
            }
        }

        private decimal Factor()
        {
            // At most 16 Factor calls may be open at once, and finally undoes the count on both
            // return and throw. So sixteen leading minus signs already fail, because the number
            // needs a seventeenth call.
            if (++depth > 16) throw new FormatException();
            try
            {
                decimal value;
                if (Take('+'))
                {
                    CountOperation();
                    value = Factor();
                }
                else if (Take('-') || Take('−'))
                {
                    CountOperation();
                    value = -Factor();
                }
                else if (Take('('))
                {
                    value = Expression();
                    if (!Take(')')) throw new FormatException();
                }
                else
                {
                    // Takes ASCII digits and dots, up to 32 characters, with no sign or exponent.
                    // An empty run, as after "2+", throws, and so does "1.2.3".
                    SkipSpaces();
                    var start = position;
                    while (position < text.Length && (char.IsAsciiDigit(text[position]) || text[position] == '.'))
                        position++;
                    var length = position - start;
                    if (length == 0 || length > 32 || !decimal.TryParse(
                            text.AsSpan(start, position - start),
                            NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture,
                            out value))
                        throw new FormatException();
                }

                // Binds to the factor just read: "-50%" is -0.5, and "200*10%" is 20.
                if (Take('%'))
                {
                    CountOperation();
                    value /= 100m;
                }
                return value;
            }
            finally
            {
                depth--;
            }
        }

        private bool Take(char character)
        {
            // Whitespace is allowed between tokens but never inside a number.
            SkipSpaces();
            if (position >= text.Length || text[position] != character) return false;
            position++;
            return true;
        }

        private bool TakeOf()
        {
            SkipSpaces();
            if (position + 2 > text.Length ||
                !text.AsSpan(position, 2).Equals("of", StringComparison.OrdinalIgnoreCase))
                return false;
            position += 2;
            return true;
        }

        private void SkipSpaces()
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
                position++;
        }

        private void CountOperation()
        {
            if (++operations > 64)
                throw new FormatException();
        }
    }
}

/// <summary>
/// Prefix, Match and Suffix split the label for highlighting, and Query is the text searched or
/// resolved. CopyValue marks calculator rows, and DestinationAddress marks rows with a fixed
/// target.
/// </summary>
internal sealed record AddressSuggestion(string Id, string Query, string Prefix,
    string Match, string Suffix, string SecondaryAddress, ImageSource? Icon,
    bool IsHistory = false, string? CopyValue = null, string? DestinationAddress = null,
    bool ForceSearch = false)
{
    /// <summary>The list shows at most eight rows; a kept selection takes the eighth.</summary>
    internal const int VisibleLimit = 8;

    public string Group { get; init; } = "";
    public bool GroupStart { get; init; }

    internal BrowserTab? Tab { get; init; }

    /// <summary>
    /// Among the factories, only Calculation sets CopyValue. Notes, visits, tabs, bookmarks and
    /// websites set DestinationAddress.
    /// </summary>
    public bool IsCalculator => CopyValue is not null;
    public bool IsWebsite => DestinationAddress is not null;

    // Treffertext, gefolgt vom sekundären Hinweis, sofern vorhanden.
    public override string ToString()
    {
        // Prefix "Git", Match "Hub" and secondary "github.com · Website" give "GitHub, github.com
        // · Website".
        var text = (Prefix + Match + Suffix).Trim();
        return string.IsNullOrWhiteSpace(SecondaryAddress)
            ? text
            : text + ", " + SecondaryAddress;
    }

    /// <summary>
    /// A fixed destination wins. A forced search fills the endpoint's {query} placeholder with the
    /// escaped query, so "a b" becomes "a%20b". Only the remaining rows go to NavigationRouter.
    /// </summary>
    public string ResolveDestination(string endpoint) =>
        DestinationAddress
        ?? (ForceSearch
            ? endpoint.Replace("{query}", Uri.EscapeDataString(Query), StringComparison.Ordinal)
            : NavigationRouter.Resolve(Query, endpoint));

    public static AddressSuggestion Calculation(string expression, string value, ImageSource icon) =>
        new("calculator:" + expression, expression, "= " + value, string.Empty, string.Empty,
            "Local calculation · Copy result", icon, false, value);

    /// <summary>
    /// History rows force a search, so choosing one repeats the search even when the text looks
    /// like an address.
    /// </summary>
    public static AddressSuggestion Create(SearchHistoryEntry entry, string filter,
        string endpoint, ImageSource icon) =>
        Highlight(entry.Id, entry.Query, entry.Query, filter,
            "Recent search · " + (NavigationRouter.Resolve(entry.Query, endpoint) ?? string.Empty),
            icon, true) with { ForceSearch = true };

    /// <summary>
    /// Upper-casing lets queries that differ only in case share an id. "Open address" shows only
    /// for unforced text that the router does not treat as a search.
    /// </summary>
    public static AddressSuggestion Search(string query, string filter, string endpoint,
        ImageSource icon, string description = "", bool forceSearch = false) =>
        Highlight("search:" + query.ToUpperInvariant(), query, query, filter,
            !forceSearch && !NavigationRouter.IsSearch(query, endpoint)
                ? "Open address · " + (NavigationRouter.Resolve(query, endpoint) ?? query)
                : description.Length > 0
                    ? description + " · " + NavigationRouter.SearchProviderName(endpoint) + " Search"
                    : "Search with " + NavigationRouter.SearchProviderName(endpoint),
            icon, false) with { ForceSearch = forceSearch };

    public static AddressSuggestion Note(SearchNotes.Note note, string query, string filter,
        ImageSource icon) =>
        Highlight("note:" + note.Trigger + ":" + query, filter,
            query.Length == 0 ? "Open " + note.Name : "Search " + note.Name + " for “" + query + "”",
            filter, "!" + note.Trigger + " · Lorrolix !note", icon, false) with
        { DestinationAddress = note.Address(query) };

    public static AddressSuggestion Visited(string url, string title, string filter, ImageSource icon)
    {
        var address = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url[8..]
            : url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? url[7..] : url;
        var label = string.IsNullOrWhiteSpace(title) || title == url ? address : title;
        return Highlight("visit:" + url, url, label, filter, address + " · Visited", icon, false) with
        { DestinationAddress = url };
    }

    public static AddressSuggestion OpenTab(BrowserTab tab, string filter, ImageSource icon) =>
        Highlight("tab:" + tab.Session.SessionId, tab.Address, tab.DisplayTitle, filter,
            tab.PreviewSite + " · Switch to this tab", icon, false) with
        { DestinationAddress = tab.Address, Tab = tab };

    public static AddressSuggestion Bookmark(BookmarkEntry mark, string filter, ImageSource icon) =>
        Highlight("mark:" + mark.Address, mark.Address,
            string.IsNullOrWhiteSpace(mark.Title) ? mark.Address : mark.Title, filter,
            (string.IsNullOrWhiteSpace(mark.Folder) ? "" : mark.Folder + " · ") + mark.Address,
            icon, false) with { DestinationAddress = mark.Address };

    public static AddressSuggestion Website(WebsiteSuggestions.Website site, string filter,
        ImageSource icon) =>
        Highlight("site:" + site.Address, site.Address, site.Name, filter,
            site.BareHost + " · Website", icon, false) with
        { DestinationAddress = site.Address };

    private static AddressSuggestion Highlight(string id, string query, string label,
        string filter, string secondary, ImageSource icon, bool history = false)
    {
        // Label "Lorrolix Docs" with filter "docs" gives index 9: Prefix "Lorrolix ", Match "Docs"
        // in the label's own casing, and an empty Suffix. No match or an empty filter leaves the
        // whole label in Prefix.
        var index = filter.Length == 0 ? -1 : label.IndexOf(filter, StringComparison.OrdinalIgnoreCase);
        return new AddressSuggestion(id, query,
            index < 0 ? label : label[..index],
            index < 0 ? string.Empty : label.Substring(index, filter.Length),
            index < 0 ? string.Empty : label[(index + filter.Length)..],
            secondary, icon, history);
    }
}
