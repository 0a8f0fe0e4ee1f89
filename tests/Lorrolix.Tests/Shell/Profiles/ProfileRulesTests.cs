/*
 * Checks ProfileRules when no rules file has been saved: Default is the startup profile, with no
 * PIN, limit or blocked site. PIN, limit and site-list input is refused before anything is sealed.
 * It also checks that ProfilePictureStore.Reset deletes the picture file, raises Changed with the
 * id, and refuses an uppercase id.
 */
using System.IO;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Profiles;

/// <summary>
/// The rules file is sealed with DPAPI, which Linux lacks, so these tests cover what runs before a
/// save and how a profile with no saved rules behaves.
/// </summary>
public class ProfileRulesTests
{
    [Fact]
    public void WithoutSavedRulesDefaultStartsUnlockedAndNothingIsRefused()
    {
        // With no PIN set, Check on Manage returns null whatever code is given.
        Assert.Equal((ProfileRules.Default, false, false, null), (ProfileRules.Startup, ProfileRules.HasPin(ProfileRules.Manage),
            ProfileRules.HasPin(ProfileRules.KeyFor(null)), ProfileRules.Check(ProfileRules.Manage, "0000")));
        Assert.False(ProfileRules.Refuses("downloads") || ProfileRules.Blocks("https://example.com/"));
    }

    [Fact]
    public void APinIsFourToEightAsciiDigitsForAKnownProfile()
    {
        // Refused: three and nine digits, a letter, non-ASCII digits and a leading space. Four to
        // eight ASCII digits pass, leading zeros included.
        foreach (var refused in new[] { "123", "123456789", "12a4", "١٢٣٤", " 1234" })
        {
            Assert.False(ProfileRules.IsValidPin(refused));
            Assert.Throws<ArgumentException>(() => ProfileRules.SetPin(ProfileRules.Default, refused));
        }
        Assert.True(ProfileRules.IsValidPin("0042") && ProfileRules.IsValidPin("12345678"));
        // Neither a plain name nor an id missing from the catalog is a known profile.
        Assert.Equal("Unknown profile.", Assert.Throws<ArgumentException>(() => ProfileRules.SetPin("school", "1234")).Message);
        Assert.Equal("Unknown profile.", Assert.Throws<ArgumentException>(() => ProfileRules.SetPin(Guid.Empty.ToString("N"), "1234")).Message);
    }

    [Fact]
    public void LimitsAndBlockedSitesRefuseBadInputBeforeAnythingIsSaved()
    {
        // history is not a known limit, and an id in the dashed Guid "D" form is not a known
        // profile.
        Assert.Throws<ArgumentException>(() => ProfileRules.SetLimit(ProfileRules.Default, "history", true));
        Assert.Throws<ArgumentException>(() => ProfileRules.SetLimit(Guid.NewGuid().ToString("D"), "downloads", true));
        // A host under localhost is refused and quoted in the message, and other schemes are
        // refused too. Entries may be split by newlines, commas or spaces.
        Assert.Contains("\"localhost\"", Assert.Throws<ArgumentException>(() => ProfileRules.SetSites(ProfileRules.Default, "example.com\nwww.localhost")).Message);
        Assert.Contains("ftp://", Assert.Throws<ArgumentException>(() => ProfileRules.SetSites(ProfileRules.Default, "example.com, ftp://files.example.com")).Message);
        // 101 entries go one past the 100-site limit.
        var many = string.Join(' ', Enumerable.Range(0, 101).Select(n => $"s{n}.example"));
        Assert.Contains("up to 100", Assert.Throws<ArgumentException>(() => ProfileRules.SetSites(ProfileRules.Default, many)).Message);
    }

    [Fact]
    public void ResettingAPictureDeletesItsFileAndOnlyLowercaseIdsAreAccepted()
    {
        var id = Guid.NewGuid().ToString("N");
        var picture = Path.Combine(ProfilePaths.DirectoryFor(id), "profile-picture.png");
        Directory.CreateDirectory(Path.GetDirectoryName(picture)!);
        File.WriteAllBytes(picture, [0x89, (byte)'P']);
        var heard = new List<string?>();
        // Changed is static, so the handler is removed in finally to keep it from hearing other
        // tests.
        ProfilePictureStore.Changed += heard.Add;
        try
        {
            new ProfilePictureStore().Reset(id);
            Assert.Throws<ArgumentException>(() => new ProfilePictureStore().Reset(id.ToUpperInvariant()));
        }
        finally { ProfilePictureStore.Changed -= heard.Add; }
        // Exactly one event was heard, so the refused uppercase reset raised none.
        Assert.Equal((false, id), (File.Exists(picture), heard.Single()));
    }
}
