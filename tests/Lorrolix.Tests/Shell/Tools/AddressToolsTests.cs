using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Tools;

public class AddressToolsTests
{
    [Fact]
    public void TabSearchRanksTitleStartsFirstAndHidesTabsMissingAWord()
    {
        string[] titles = ["Flint knapping guide", "Guide to bow drills", "Cave art news", "News of the hunt"];
        var ranked = titles.Select((title, index) => (title, score: TabSearch.Score(title, "https://t" + index + ".test/", "Active", "guide")))
            .Where(entry => entry.score >= 0).OrderByDescending(entry => entry.score).Select(entry => entry.title);
        Assert.Equal(["Guide to bow drills", "Flint knapping guide"], ranked);
        Assert.True(TabSearch.Score("Cave art", "https://paint.test/", "", "paint") > TabSearch.Score("Cave art", "", "Painted", "paint"));
        Assert.Equal(-1, TabSearch.Score("Cave art news", "https://a.test/", "Pinned", "cave moon"));
        Assert.Equal(0, TabSearch.Score("Anything", "", "", "  "));
        Assert.Equal((0, 2, -1), (TabNavigation.GetRelativeIndex(3, 2, 1), TabNavigation.GetNumberedIndex(3, 9), TabNavigation.GetNumberedIndex(3, 4)));
    }

    [Fact]
    public void CleanLinkDropsOnlyTrackingParameters()
    {
        Assert.True(CleanLink.TryClean("https://shop.test/item?id=7&utm_source=mail&fbclid=x1&color=red#reviews", out var clean));
        Assert.Equal("https://shop.test/item?id=7&color=red#reviews", clean);
        Assert.True(CleanLink.TryClean("http://a.test/?gclid=1", out clean));
        Assert.Equal("http://a.test/", clean);
        Assert.False(CleanLink.TryClean("https://a.test/?q=utm_source", out _));
        Assert.False(CleanLink.TryClean("ftp://a.test/?utm_source=x", out _));
    }

    [Fact]
    public void NavigationSafetyRefusesScriptsControlAndHiddenCharacters()
    {
        Assert.True(NavigationSafety.IsSafeUriText("https://example.test/a?b=c"));
        Assert.True(NavigationSafety.IsSafeUriText("how to start a fire"));
        Assert.False(NavigationSafety.IsSafeUriText(" JavaScript:alert(1)"));
        Assert.False(NavigationSafety.IsSafeUriText("data:text/html,<b>x</b>"));
        Assert.False(NavigationSafety.IsSafeUriText("bank.test\u202Egpj.exe"));
        Assert.False(NavigationSafety.IsSafeUriText("a\nb"));
        Assert.False(NavigationSafety.IsSafeUriText(new string('a', 2049)));
        Assert.False(NavigationSafety.IsSafeUriText(""));
    }
}
