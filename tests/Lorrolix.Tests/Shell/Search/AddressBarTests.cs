/*
 * Tests the address bar helpers. These are the SearchNotes bangs that send a query to a site, the
 * local AddressCalculator, when SearchSuggestionService may ask online for suggestions, and how
 * LocalLibrarySearch ranks and filters command palette items.
 */
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Search;

public class AddressBarTests
{
    [Fact]
    public void BangsLeadOrTrailTheQueryAndTheCalculatorAnswersLocally()
    {
        // Outer spaces are trimmed and inner runs collapse to one encoded space.
        Assert.Equal("https://www.youtube.com/results?search_query=lofi%20beats", SearchNotes.Resolve("  !yt lofi   beats "));
        // A trailing bang matches in any letter case and is removed from the query.
        Assert.True(SearchNotes.TryMatch("bonjour !TR", out var note, out var query));
        Assert.Equal(("Google Translate", "bonjour"), (note.Name, query));
        // A bang with no query resolves to the site's home page.
        Assert.Equal("https://github.com/", SearchNotes.Resolve("!gh"));
        // 50% of 200 is 100, and adding 1/3 gives 100.333333333333, shown with twelve decimal
        // places.
        Assert.True(AddressCalculator.TryCalculate("50% of 200 + 1/3", out var result));
        Assert.Equal("100.333333333333", result);
    }

    [Fact]
    public void BangsMissWhereTheWordIsNotATrigger()
    {
        // A leading bang wins, and a trailing one then stays in the query text.
        Assert.True(SearchNotes.TryMatch("!g cats !yt", out var note, out var query));
        Assert.Equal(("Google", "cats !yt"), (note.Name, query));
        // A doubled bang, a tab after the bang, a bang inside a word, and an over-long query all
        // give null.
        Assert.Null(SearchNotes.Resolve("!!yt lofi"));
        Assert.Null(SearchNotes.Resolve("!g\tcats"));
        Assert.Null(SearchNotes.Resolve("lo!fi beats"));
        Assert.Null(SearchNotes.Resolve("!yt " + new string('a', 2048)));
        Assert.Null(SearchNotes.Resolve(null));
    }

    [Fact]
    public void CalculatorRefusesWhatItCannotAnswer()
    {
        // Refused: division by zero, "of" without a percent, a malformed number and an over-long
        // input.
        Assert.False(AddressCalculator.TryCalculate("1/0", out _));
        Assert.False(AddressCalculator.TryCalculate("2 of 3", out _));
        Assert.False(AddressCalculator.TryCalculate("1.2.3 + 1", out _));
        Assert.False(AddressCalculator.TryCalculate("1+" + new string('1', 256), out _));
        // Fifteen nesting levels pass and sixteen fail. 64 additions pass (1 + 64 = 65) and 65
        // fail.
        Assert.True(AddressCalculator.TryCalculate(new string('(', 15) + "1" + new string(')', 15), out _));
        Assert.False(AddressCalculator.TryCalculate(new string('(', 16) + "1" + new string(')', 16), out _));
        Assert.True(AddressCalculator.TryCalculate("1" + string.Concat(Enumerable.Repeat("+1", 64)), out var sum));
        Assert.Equal("65", sum);
        Assert.False(AddressCalculator.TryCalculate("1" + string.Concat(Enumerable.Repeat("+1", 65)), out _));
    }

    [Fact]
    public async Task OnlineSuggestionsAreAskedOnlyForSearches()
    {
        var brave = NavigationRouter.DefaultSearchTemplate;
        // Suggestions are asked only with the default template, and only for text of two or more
        // characters that is not an email, a path or a domain.
        Assert.True(SearchSuggestionService.CanRequest("flint kn", brave));
        Assert.False(SearchSuggestionService.CanRequest("f", brave));
        Assert.False(SearchSuggestionService.CanRequest("me@cave.test", brave));
        Assert.False(SearchSuggestionService.CanRequest("/settings", brave));
        Assert.False(SearchSuggestionService.CanRequest("wikipedia.org", brave));
        Assert.False(SearchSuggestionService.CanRequest("flint kn", "https://www.bing.com/search?q={query}"));

        // A refused query returns before the (cancelled) token is read, so nothing goes to the network.
        using var service = new SearchSuggestionService();
        var cancelled = new CancellationToken(true);
        Assert.Empty(await service.GetAsync("f", brave, cancelled));
    }

    [Fact]
    public void CommandPaletteRanksTitleHitsAndDropsItemsMissingATerm()
    {
        var old = DateTimeOffset.UnixEpoch;
        LocalSearchItem[] items =
        [
            new("1", "Mail settings", "Settings", "Dark mode for mail", "", old),
            new("2", "Mail", "Settings", "", "", old),
            new("3", "Old mail", "Bookmarks", "", "", old.AddDays(1)),
            new("4", "Dark theme", "Settings", "", "", old),
        ];
        // Items with "mail" in the title come back as 2, 1, 3. Item 4 has no "mail" anywhere and
        // is dropped.
        Assert.Equal(["2", "1", "3"], LocalLibrarySearch.Find(items, "mail", null, 80).Select(item => item.Id));
        // Every term must match somewhere, and the Settings filter drops the bookmark.
        Assert.Equal(["1"], LocalLibrarySearch.Find(items, " mail  dark ", "Settings", 80).Select(item => item.Id));
        // An empty query keeps every item. With a limit of 2, the newer item 3 comes first, then
        // item 4.
        Assert.Equal(["3", "4"], LocalLibrarySearch.Find(items, "", null, 2).Select(item => item.Id));
        // A negative limit yields nothing.
        Assert.Empty(LocalLibrarySearch.Find(items, "mail", null, -5));
    }
}
