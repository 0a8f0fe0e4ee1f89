using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Home;

public class SitePermissionsTests
{
    [Fact]
    public void NeverAllowBlocksEachAskedPermissionAndSiteControlsResetIt()
    {
        var store = new SitePermissionStore();
        string top = SitePermissionStore.Origin("https://Meet.test/room?id=1")!, frame = SitePermissionStore.Origin("https://widget.test:8443/embed")!;
        SitePermission[] asked = [SitePermission.Camera, SitePermission.Microphone];
        Assert.All(asked, permission => Assert.Equal(PermissionDecision.Ask, store.Get(top, frame, permission, null)));
        var revision = store.Revision;
        // The permission handler's "Never on this site": every permission of the request is blocked.
        foreach (var permission in asked) store.Set(top, frame, permission, PermissionDecision.Block, null);
        store.Set(top, top, SitePermission.Location, PermissionDecision.Allow, null);
        var reread = new SitePermissionStore();
        Assert.Equal(("https://meet.test", PermissionDecision.Block, PermissionDecision.Allow, revision + 3),
            (top, reread.Get(top, frame, SitePermission.Microphone, null), reread.Get(top, top, SitePermission.Location, null), store.Revision));

        store.Reset(frame, null);
        Assert.Equal([SitePermission.Location], new SitePermissionStore().List(null).Where(rule => rule.TopOrigin == top).Select(rule => rule.Capability));
    }

    [Fact]
    public void PrivateChoicesStayInMemoryAskIsNeverStoredAndOnlyWebOriginsAreSaved()
    {
        var store = new SitePermissionStore();
        const string site = "https://shop.test";
        store.Set(site, site, SitePermission.Notifications, PermissionDecision.Allow, "private-1");
        Assert.Equal((PermissionDecision.Allow, PermissionDecision.Ask, PermissionDecision.Ask),
            (store.Get(site, site, SitePermission.Notifications, "private-1"), store.Get(site, site, SitePermission.Notifications, null),
             new SitePermissionStore().Get(site, site, SitePermission.Notifications, "private-1")));
        store.Set(site, site, SitePermission.Notifications, PermissionDecision.Ask, "private-1");
        Assert.Empty(store.List("private-1"));
        store.Set(site, site, SitePermission.Camera, PermissionDecision.Block, "private-1");
        store.ForgetPrivate("private-1");
        Assert.Empty(store.List("private-1"));

        Assert.Throws<ArgumentException>(() => store.Set("https://shop.test/cart", site, SitePermission.Camera, PermissionDecision.Allow, null));
        Assert.Equal((null, null), (SitePermissionStore.Origin("https://me:secret@shop.test/"), SitePermissionStore.Origin("file:///C:/page.html")));
        Assert.DoesNotContain(store.List(null), rule => rule.TopOrigin == site);
    }

    [Fact]
    public void AMainFramePolicyHeaderIsKeptOnItsSitesRulesInItsOwnScope()
    {
        var store = new SitePermissionStore();
        const string site = "https://policy.test";
        store.Set(site, site, SitePermission.Camera, PermissionDecision.Block, null);
        store.Set(site, site, SitePermission.Camera, PermissionDecision.Block, "private-2");
        store.RecordPolicy(site + "/page", "camera=()", null);
        string? Policy(SitePermissionStore from, string? scope) => from.List(scope).Single(rule => rule.TopOrigin == site).PermissionsPolicyHeader;
        Assert.Equal(("camera=()", null), (Policy(new SitePermissionStore(), null), Policy(store, "private-2")));
        store.RecordPolicy(site + "/", "", null);
        Assert.Null(Policy(new SitePermissionStore(), null));
    }
}
