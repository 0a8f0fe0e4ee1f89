/*
 * Covers UiText translations read from language files, the fact-check page address built from a
 * selection, and ReleaseFeedClient. For the client it checks reading its own cached feed, refusing
 * private or unsafe feed addresses, and validating artifacts against the announced release.
 * Release and Installer build a version 9.5 feed, and each case changes one field to show a rule.
 */
using System.IO;
using System.Text.Json;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Search;

public class LanguageAndReleaseTests
{
    [Fact]
    public void UiTextTranslatesKnownTextAndFallsBackToEnglish()
    {
        // The language files are read once from the program folder, so they are laid there first;
        // bs has none and stays English.
        var folder = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Pages", "lang")).FullName;
        string[] files = [Path.Combine(folder, "de.json"), Path.Combine(folder, "es.json")];
        // The German key has two spaces, so lookups must collapse whitespace in keys. Its value is
        // padded and is expected back trimmed.
        File.WriteAllText(files[0], """{"Open  tab":"Tab öffnen","Close":" Schließen "}""");
        File.WriteAllText(files[1], """{"Open tab":"Abrir pestaña"}""");
        try
        {
            // An unknown code is refused, while bs is accepted even though it has no file.
            Assert.False(UiText.Set("xx"));
            Assert.True(UiText.Set("de"));
            // Text with no translation comes back unchanged, spaces and newline included.
            Assert.Equal(("Tab öffnen", "Schließen", " Unknown\n text"), (UiText.T(" Open\n tab "), UiText.T("Close"), UiText.T(" Unknown\n text")));
            Assert.True(UiText.Set("es"));
            // Lookups go by the English text, so German words are not keys in the Spanish file and
            // pass through unchanged.
            Assert.Equal(("Abrir pestaña", "Close"), (UiText.T("Tab öffnen"), UiText.T("Schließen")));
            Assert.True(UiText.Set("bs"));
            Assert.Equal(("Open tab", "bs"), (UiText.T("Abrir pestaña"), UiText.Language));
        }
        finally
        {
            foreach (var file in files) File.Delete(file);
            // English is set again so later tests read untranslated text.
            UiText.Set("en");
        }
    }

    [Fact]
    public void FactCheckCarriesTheCollapsedSelectionInTheFragmentAndRefusesBadSelections()
    {
        var page = new Uri(Path.Combine(AppContext.BaseDirectory, "Pages", "factcheck.html")).AbsoluteUri;
        // Whitespace runs collapse to one space, and the trimmed text is percent-encoded into the
        // fragment, # and ? included.
        Assert.Equal(page + "#fire%20is%20%23hot%3F", FactCheckRequest.Address(page, " fire \n\t is  #hot? "));
        // 3999 spaces plus one letter make 4000 characters and are eligible, while one more space
        // is too long.
        Assert.True(FactCheckRequest.IsEligible(new string(' ', 3999) + "x"));
        Assert.Throws<ArgumentException>(() => FactCheckRequest.Address(page, new string(' ', 4000) + "x"));
        // A selection of only whitespace is refused.
        Assert.Throws<ArgumentException>(() => FactCheckRequest.Address(page, " \n "));
    }

    private static readonly Uri Feed = new("https://releases.cave.test/feed.json");

    /// <summary>
    /// A stable-channel release of version 9.5 published a day ago, holding the given artifacts.
    /// </summary>
    private static ReleaseFeedDocument Release(params ReleaseArtifact[] artifacts) =>
        new(1, "stable", 9.5m, "Lorrolix 9.50", DateTimeOffset.UtcNow.AddDays(-1), "Faster fire.\n", artifacts);

    /// <summary>
    /// A 1024-byte Windows x64 installer with a 64-character hex hash, at an https address by
    /// default.
    /// </summary>
    private static ReleaseArtifact Installer(decimal version, string url = "https://releases.cave.test/setup.exe") =>
        new("windows", "x64", "installer", version, url, 1024, new string('a', 64));

    [Fact]
    public async Task ReleaseCheckReadsOnlyItsOwnSavedFeedAndRefusesPrivateAddresses()
    {
        var client = new ReleaseFeedClient();
        // The configured endpoint reads as Unconfigured here.
        Assert.Equal(UpdateCheckState.Unconfigured, client.ReadCached(ReleaseFeedClient.ConfiguredEndpoint!).State);
        Directory.CreateDirectory(ProfilePaths.DataDirectory);
        var path = ProfilePaths.FilePath("release-feed-cache.json");
        File.Delete(path);
        // With no cache file the state is Offline and nothing is cached.
        Assert.Equal((UpdateCheckState.Offline, false), (client.ReadCached(Feed).State, client.ReadCached(Feed).IsCached));

        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        File.WriteAllText(path, JsonSerializer.Serialize(new ReleaseFeedCache(1, Feed.AbsoluteUri, DateTimeOffset.UtcNow, Release(Installer(9.5m))), options));
        var cached = client.ReadCached(Feed);
        Assert.Equal((UpdateCheckState.Offline, true, 9.5m), (cached.State, cached.IsCached, cached.Release!.AppVersion));
        // A cache saved for another feed address is Invalid.
        Assert.Equal(UpdateCheckState.Invalid, client.ReadCached(new Uri("https://other.cave.test/feed.json")).State);
        File.WriteAllText(path, "{ broken");
        Assert.Equal(UpdateCheckState.Invalid, client.ReadCached(Feed).State);
        // A broken cache is reported Invalid but left on disk as it was.
        Assert.Equal("{ broken", File.ReadAllText(path));
        File.Delete(path);

        // Refused before any request is made.
        foreach (var address in new[] { "http://releases.cave.test/f", "https://127.0.0.1/f", "https://localhost/f", "https://feed/f", "https://a:b@releases.cave.test/f" })
            Assert.Equal(UpdateCheckState.Invalid, (await client.CheckAsync(new Uri(address), CancellationToken.None)).State);
    }

    [Fact]
    public void ReleaseFeedRefusesArtifactsOutsideTheAnnouncedRelease()
    {
        ReleaseFeedClient.Validate(Release());
        // Older artifacts may sit beside the announced version.
        ReleaseFeedClient.Validate(Release(Installer(9.5m), Installer(9.4m)));
        // An artifact newer than the release is refused, and so is a duplicate of the same
        // version.
        Assert.Throws<InvalidDataException>(() => ReleaseFeedClient.Validate(Release(Installer(9.6m))));
        Assert.Throws<InvalidDataException>(() => ReleaseFeedClient.Validate(Release(Installer(9.5m), Installer(9.5m))));
        // An http artifact URL and a version with three decimals are argument errors.
        Assert.Throws<ArgumentException>(() => ReleaseFeedClient.Validate(Release(Installer(9.5m, "http://releases.cave.test/setup.exe"))));
        Assert.Throws<ArgumentException>(() => ReleaseFeedClient.Validate(Release(Installer(9.455m))));
        // A non-hex hash, an unknown channel and a publication date in the future are refused as
        // invalid data.
        Assert.Throws<InvalidDataException>(() => ReleaseFeedClient.Validate(Release(Installer(9.5m) with { Sha256 = new string('g', 64) })));
        Assert.Throws<InvalidDataException>(() => ReleaseFeedClient.Validate(Release() with { Channel = "nightly" }));
        Assert.Throws<InvalidDataException>(() => ReleaseFeedClient.Validate(Release() with { PublishedUtc = DateTimeOffset.UtcNow.AddDays(2) }));
    }
}
