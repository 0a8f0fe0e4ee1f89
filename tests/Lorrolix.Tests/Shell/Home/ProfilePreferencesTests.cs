using System.IO;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Home;

/// <summary>Runs in the profile files collection: it rewrites the profile's shield-sites.json.</summary>
[Collection("profile files")]
public class ProfilePreferencesTests
{
    [Fact]
    public void ShieldSiteChoicesAreSavedPrivateOnesKeptInMemoryAndADamagedFileFailsClosed()
    {
        var path = ProfilePaths.FilePath("shield-sites.json");
        using (var protection = new TrackerProtection())
        {
            protection.IsEnabled = false;
            Assert.False(protection.GetSiteProtectionEnabled("https://any.test/"));
            protection.IsEnabled = true;
            protection.SetSiteProtectionEnabled("https://news.test/a", false);
            protection.SetSiteProtectionEnabled("https://shop.test/", false, "private-1");
            Assert.Equal((false, true, false), (protection.GetSiteProtectionEnabled("https://news.test/b"),
                protection.GetSiteProtectionEnabled("https://shop.test/"), protection.GetSiteProtectionEnabled("https://shop.test/", "private-1")));
            protection.ClearPrivateSession("private-1");
            Assert.True(protection.GetSiteProtectionEnabled("https://shop.test/", "private-1"));
            Assert.Throws<ArgumentException>(() => protection.SetSiteProtectionEnabled("file:///c/page.html", false));
        }
        Assert.False(new ShieldPreferencesStore().GetEnabled("news.test"));
        File.WriteAllText(path, "{\"$default\":true,\"Example.TEST\":false,\"b.test:8080\":false,\"c.test/x\":false,\"10.0.0.1\":false}");
        var sites = new ShieldPreferencesStore();
        Assert.Equal((true, false, true, true, false), (sites.GetEnabled("$default", false), sites.GetEnabled("example.test"),
            sites.GetEnabled("b.test:8080"), sites.GetEnabled("c.test/x"), sites.GetEnabled("10.0.0.1")));

        File.WriteAllText(path, "null");
        using (var protection = new TrackerProtection())
        {
            Assert.IsType<InvalidDataException>(protection.SitePreferencesLoadError);
            Assert.True(protection.GetSiteProtectionEnabled("https://example.test/"));
            Assert.Throws<InvalidDataException>(() => protection.SetSiteProtectionEnabled("https://example.test/", true));
            Assert.Equal("null", File.ReadAllText(path));
            File.WriteAllText(path, "{\"example.test\":false}");
            protection.SetSiteProtectionEnabled("https://d.test/", false);
            Assert.Equal((null, false), (protection.SitePreferencesLoadError, protection.GetSiteProtectionEnabled("https://example.test/")));
        }
        File.Delete(path);
    }
}
