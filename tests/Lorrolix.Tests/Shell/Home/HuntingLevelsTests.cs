using System.IO;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Home;

/// <summary>The permissions live in Preferences.json, so this runs with the other tests that write it.</summary>
[Collection("profile files")]
public class HuntingLevelsTests
{
    [Fact]
    public void LevelsSetTheirPresetsAndRiskyAsksUntilEverythingElseIsAllowed()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("hunting-levels-").FullName, "ai-hunting.json");
        var hunting = new AiHunting(path, new SettingsStore());
        Assert.Equal(("navigate", "never", "ask"), (hunting.Level, hunting.Permissions["submit"], hunting.Permissions["leave"]));
        hunting.SetLevel("assist");
        hunting.SetPermission("risky", "allow");
        Assert.Equal(("assist", "ask"), (hunting.Level, hunting.Permissions["risky"]));
        hunting.SetLevel("trust");
        hunting.SetPermission("leave", "ask");
        hunting.SetLevel("custom");
        var reread = new AiHunting(path, new SettingsStore());
        Assert.Equal(("custom", "ask", "allow"), (reread.Level, reread.Permissions["risky"], reread.Permissions["submit"]));
        File.Delete(ProfilePaths.FilePath("Preferences.json"));

        // Rows from an older version with no "leave" row follow the level they match; a value this
        // version does not know falls back to the starting level.
        var older = HuntingPermissions.Preset("delegate").Where(row => row.Key != "leave").ToDictionary(row => row.Key, row => row.Value);
        Assert.Equal(("allow", "never"), (HuntingPermissions.Clean(older)["leave"], HuntingPermissions.Clean(new Dictionary<string, string> { ["type"] = "sometimes" })["type"]));
    }

    [Fact]
    public void RiskyLabelsAreWholeWordsInSeveralLanguages()
    {
        Assert.All(["Place order", "Check out", "Löschen", "Pošalji poruku", "Sign out"], label => Assert.True(HuntingPermissions.LooksRisky(label)));
        Assert.All(["Read more", "Sendung verfolgen", "Checkouts archive", "Next page"], label => Assert.False(HuntingPermissions.LooksRisky(label)));
        Assert.Throws<ArgumentNullException>(() => HuntingPermissions.LooksRisky(null!));
    }
}
