using System.IO;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Updates;

/// <summary>Shares the profile's search-history and research-trails files with ServicesTests, so it runs with them.</summary>
[Collection("profile files")]
public class ResearchTrailTests
{
    private static PageNavigation Visit(string address, string? parent = null, string? search = null, int daysAgo = 0, string session = "tab-9") =>
        new(new PageIdentity(session, Guid.NewGuid().ToString("N"), address), "Page", parent, "link", search, DateTimeOffset.UtcNow.AddDays(-daysAgo));

    /// <summary>
    /// BrowserServices can't be built here (its TaskbarStore asks for the WPF Application), so its
    /// two stores are made and joined as its constructor joins them.
    /// </summary>
    private static (SearchHistoryStore, ResearchTrailStore) Services()
    {
        var (history, trails) = (new SearchHistoryStore(), new ResearchTrailStore());
        BrowserServices.FollowSearchHistory(history, trails);
        return (history, trails);
    }

    [Fact]
    public async Task TrailsRecordVisitsAndFollowSearchHistory()
    {
        var (history, trails) = Services();
        var documents = new PageDocumentCoordinator();
        var search = history.Add("obsidian blades", "tab-1")!;
        var owner = documents.Attach("tab-1");
        PageNavigation Commit(string address, string title, string? parent, string kind, string? query = null) =>
            new(documents.Commit("tab-1", address, 1, owner)!, title, parent, kind, query, DateTimeOffset.UtcNow);
        var root = trails.Record(Commit("https://stone.test/blades#top", "Blades", null, "search", search.Id), trails.ClearGeneration)!;
        var step = trails.Record(Commit("https://stone.test/knapping", "\u0007 ", root.Id, "link"), trails.ClearGeneration)!;
        var other = trails.Record(Visit("https://flint.test/", session: "tab-2"), trails.ClearGeneration)!;
        Assert.Equal(("https://stone.test/blades", search.Id, "stone.test"), (root.Address, root.SearchEntryId, step.Title));
        Assert.Equal([root.Id, step.Id], trails.GetBranch(step.Id).Select(node => node.Id));

        history.Remove(search.Id);
        Assert.True(SpinWait.SpinUntil(() => trails.Get(root.Id)!.SearchEntryId is null, 5000));
        history.RemoveSession("tab-2");
        Assert.Null(trails.Get(other.Id));
        var generation = trails.ClearGeneration;
        history.Clear();
        Assert.Empty(trails.List());
        Assert.Null(trails.Record(Visit("https://stone.test/late"), generation));
        await history.FlushAsync();
    }

    [Fact]
    public void TrailsRefuseOtherPagesUnknownSearchesAndExpiredSteps()
    {
        var (_, trails) = Services();
        trails.SetRetention(30);
        foreach (var refused in new[] { "file:///c/notes.txt", "https://user@stone.test/", "https://stone.test/" + new string('a', 8192) })
            Assert.Null(trails.Record(Visit(refused), trails.ClearGeneration));
        var orphan = trails.Record(Visit("https://stone.test/", parent: "gone", search: "unknown-search"), trails.ClearGeneration)!;
        Assert.Equal((null, true, null), (orphan.ParentNodeId, orphan.EarlierStepMissing, orphan.SearchEntryId));

        var old = trails.Record(Visit("https://stone.test/old", daysAgo: 3), trails.ClearGeneration)!;
        var child = trails.Record(Visit("https://stone.test/new", parent: old.Id), trails.ClearGeneration)!;
        Assert.False(child.EarlierStepMissing);
        Assert.Throws<ArgumentOutOfRangeException>(() => trails.SetRetention(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => trails.SetRetention(3651));
        trails.SetRetention(1);
        Assert.Null(trails.Get(old.Id));
        Assert.True(trails.Get(child.Id)!.EarlierStepMissing);
        Assert.Equal(1, new ResearchTrailStore().RetentionDays);
        trails.SetRetention(30);
    }

    [Fact]
    public void AnUnreadableTrailFileIsKeptUntilTheTrailIsCleared()
    {
        var path = ProfilePaths.FilePath("research-trails.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ broken");
        var trails = new ResearchTrailStore();
        Assert.NotNull(trails.Record(Visit("https://stone.test/"), trails.ClearGeneration));
        Assert.Contains("could not be read", trails.SaveError);
        Assert.Equal("{ broken", File.ReadAllText(path));
        trails.Clear();
        Assert.Null(trails.SaveError);
        Assert.Empty(new ResearchTrailStore().List());
    }
}
