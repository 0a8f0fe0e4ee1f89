using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Tabs;

public class TabPresentationStateTests
{
    [Fact]
    public void OnlyTheCurrentVersionRevealsAndStartPageActivityIsSentOnce()
    {
        var state = new TabPresentationState();
        state.Begin("file:///start.html");
        var first = state.Version;
        state.Begin("file:///settings.html");
        Assert.False(state.TryComplete(first, "old-document"));
        Assert.True(state.TryComplete(state.Version, "doc"));
        Assert.False(state.TryComplete(state.Version, "other"));
        Assert.Equal((false, "doc", "file:///settings.html"), (state.IsWaiting, state.DocumentId, state.ExpectedAddress));
        var published = state.PublishedSourceId;

        Assert.True(state.TrySetHomepageActivity(state.Version, true, motion: true));
        Assert.False(state.TrySetHomepageActivity(state.Version, true, motion: false));
        state.ResetHomepageActivity(state.Version);
        Assert.True(state.TrySetHomepageActivity(state.Version, true, motion: false));

        state.Begin("file:///settings.html");
        Assert.True(state.TryComplete(state.Version, "doc"));
        Assert.NotEqual(published, state.PublishedSourceId);
    }

    [Fact]
    public void AProbeAskedForDuringAnotherRetriesOnceAndANewNavigationDropsIt()
    {
        var state = new TabPresentationState();
        state.Begin("file:///start.html");
        var version = state.Version;
        Assert.True(state.TryBeginProbe(version, degraded: false));
        Assert.False(state.TryBeginProbe(version, degraded: true));
        Assert.False(state.TryBeginProbe(version, degraded: false));
        Assert.True(state.EndProbe(version, out var degraded));
        Assert.True(degraded);
        Assert.False(state.EndProbe(version, out _));

        Assert.True(state.TryBeginProbe(version, degraded: false));
        Assert.False(state.TryBeginProbe(version, degraded: false));
        state.Begin("file:///start.html");
        Assert.False(state.EndProbe(version, out _));
        Assert.True(state.TryBeginProbe(state.Version, degraded: false));
    }
}
