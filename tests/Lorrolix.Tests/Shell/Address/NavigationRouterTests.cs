/*
 * Checks how NavigationRouter turns typed text into an address or a search, and which input it
 * refuses.
 */
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Address;

public class NavigationRouterTests
{
    [Fact]
    public void ResolvesAddressesAndSearches()
    {
        Assert.Equal("http://localhost:3000/x", NavigationRouter.Resolve("localhost:3000/x"));
        Assert.Equal("https://example.com/", NavigationRouter.Resolve(" https://example.com "));
        // Text that is not an address fills {query} percent-encoded, so the space becomes %20 and
        // the & becomes %26.
        Assert.Equal("https://s.test/?q=a%20b%26c", NavigationRouter.Resolve("a b&c", "https://s.test/?q={query}"));
        Assert.True(NavigationRouter.IsSearch("a b&c"));
    }

    [Fact]
    public void RefusesUnsafeSchemesAndHostlessWebAddresses()
    {
        // A scheme with no host, a javascript: address and blank text all resolve to null.
        Assert.Null(NavigationRouter.Resolve("http:foo"));
        Assert.Null(NavigationRouter.Resolve("javascript:alert(1)"));
        Assert.Null(NavigationRouter.Resolve("   "));
        Assert.False(NavigationRouter.IsSearch("https://example.com"));
    }
}
