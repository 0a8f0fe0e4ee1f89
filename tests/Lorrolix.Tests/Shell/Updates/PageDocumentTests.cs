using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Updates;

/// <summary>BrowserServices.Documents, made as BrowserServices makes it (BrowserServices itself needs WPF here).</summary>
public class PageDocumentTests
{
    [Fact]
    public void ACommittedPageKeepsItsIdentityThroughFragmentMovesOnly()
    {
        var documents = new PageDocumentCoordinator();
        var owner = documents.Attach("tab-1");
        var page = documents.Commit("tab-1", "https://cave.test/a", 1, owner)!;
        Assert.True(page.HasDocument && documents.IsCurrent(page, 1) && !documents.IsCurrent(page, 2));
        documents.UpdateAddress("tab-1", "https://cave.test/a#fire", 2, owner);
        var moved = documents.CurrentPage("tab-1")!;
        Assert.Equal((page.DocumentId, "https://cave.test/a#fire", true, false), (moved.DocumentId, moved.Address, documents.IsCurrent(moved, 2), documents.IsCurrent(page, 1)));
        Assert.NotEqual(page.DocumentId, documents.Commit("tab-1", "https://cave.test/a#fire", 3, owner)!.DocumentId);
        documents.UpdateAddress("tab-1", "https://cave.test/b", 4, owner);
        Assert.Null(documents.CurrentPage("tab-1"));
    }

    [Fact]
    public void StaleOwnersAndNonDocumentAddressesPublishNothing()
    {
        var documents = new PageDocumentCoordinator();
        var old = documents.Attach("tab-1");
        documents.Commit("tab-1", "https://cave.test/", 1, old);
        var owner = documents.Attach("tab-1");
        Assert.Null(documents.CurrentPage("tab-1"));
        Assert.Null(documents.Commit("tab-1", "https://cave.test/", 2, old));
        var page = documents.Commit("tab-1", "https://cave.test/", 2, owner)!;
        documents.UpdateAddress("tab-1", "https://cave.test/#x", 3, old);
        documents.Invalidate("tab-1", old);
        Assert.True(documents.IsCurrent(page, 2));
        foreach (var blank in new[] { "about:blank", "no address" })
        {
            documents.Commit("tab-1", "https://cave.test/", 2, owner);
            Assert.Null(documents.Commit("tab-1", blank, 3, owner));
            Assert.Null(documents.CurrentPage("tab-1"));
        }
        documents.Invalidate("tab-1");
        Assert.Null(documents.Commit("tab-1", "https://cave.test/", 4, owner));
    }
}
