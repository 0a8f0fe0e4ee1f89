/*
 * Exercises the updater's install detection, signed-manifest checks and download and install hash
 * checks, using files in a per-test temp folder. Manifests are signed with a throwaway RSA key
 * through Signed. Engine writes an install state and detects it before building an UpdaterEngine,
 * so each test gets a fresh target. Feeds and packages come from local paths rather than the
 * network.
 */
extern alias Updater;
using System.Security.Cryptography;
using System.Text.Json;
using Updater::Lorrolix.Shell;
using Updater::NorraRia;
using Xunit;

namespace Lorrolix.Tests;

// UpdaterArguments can't load here at all (its WindowAt is a System.Windows.Point, from WindowsBase,
// which Linux lacks), so its parsing goes untested and Detect and the engine are called without it.
public class NorraRiaUpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, which Dispose
    /// removes along with its contents.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("norraria-test").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Size and SHA-256 hex come from package, or from ten zero bytes when none is given; days is
    /// added to now for the expiry, so the default 7 is still valid and -1 has already expired.
    /// </summary>
    private static AutomaticUpdateManifest Manifest(string channel = "stable", int days = 7, byte[]? package = null) =>
        new(1, channel, "1.3.0", DateTimeOffset.UtcNow.AddDays(days), "https://downloads.example/updates/QuaraVik.exe",
            package?.Length ?? 10, Convert.ToHexString(SHA256.HashData(package ?? new byte[10])));

    /// <summary>
    /// The signature is RSA-PSS with SHA-256 over exactly the serialized payload bytes, which
    /// travel base64-encoded beside it in a JSON envelope.
    /// </summary>
    private static byte[] Signed(RSA key, AutomaticUpdateManifest manifest)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest);
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) });
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The state uses a lower-case appid key, a comment, a blank line and Version=1.2; the first
    /// test shows Detect reads the key and gives version 1.2.0, filling in the build number that
    /// Version(1, 2) would lack.
    /// </summary>
    private UpdaterEngine Engine(string? testFeed = null, string? testPackage = null)
    {
        Write("install-state.ini", "[Install]\n; written by setup\nappid=Lorrolix\nAppName=Lorrolix\nVersion=1.2\n\nChannel=stable\nDesktopShortcut=true\n");
        return new UpdaterEngine(UpdaterTarget.Detect(folder), testFeed, testPackage);
    }

    [Fact]
    public void DetectsTheInstallAndRefusesABadState()
    {
        using var engine = Engine();
        Assert.Equal(("Lorrolix", new Version(1, 2, 0), "stable"), (engine.Target.AppId, engine.Target.Current, engine.Target.Channel));
        // This state, with Version 1.2.3 and Channel nightly, is refused with InvalidDataException
        // instead of becoming a target.
        Write("install-state.ini", "[Install]\nAppId=Lorrolix\nAppName=Lorrolix\nVersion=1.2.3\nChannel=nightly\nDesktopShortcut=true\n");
        Assert.Throws<InvalidDataException>(() => UpdaterTarget.Detect(folder));
        File.Delete(Path.Combine(folder, "install-state.ini"));
        Assert.Throws<FileNotFoundException>(() => UpdaterTarget.Detect(folder));
    }

    [Fact]
    public async Task CheckRefusesAFeedSignedWithAnotherKey()
    {
        // The engine keeps its own ManifestKey here, so a feed signed with this fresh key fails
        // verification in CheckAsync.
        using var key = RSA.Create(3072);
        // The feed path is given before the file exists, since the engine reads it only when
        // CheckAsync runs.
        using var engine = Engine(testFeed: Path.Combine(folder, "feed.json"));
        File.WriteAllBytes(Path.Combine(folder, "feed.json"), Signed(key, Manifest()));
        await Assert.ThrowsAsync<CryptographicException>(() => engine.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task AnEarlyInstallReadsTheStableFeedAndTakesItsManifest()
    {
        using var key = RSA.Create(3072);
        var manifest = Manifest();
        File.WriteAllBytes(Path.Combine(folder, "feed.json"), Signed(key, manifest));
        // QuaraVik's DesktopShortcut key is no concern of the updater's.
        Write("install-state.ini", "[Install]\nAppId=Lorrolix\nAppName=Lorrolix\nVersion=1.2.0.0\nChannel=early\n");
        // Setting ManifestKey to the test key's public PEM lets the signature verify; channel
        // early still maps to the stable feed and accepts a manifest whose channel is stable.
        using var engine = new UpdaterEngine(UpdaterTarget.Detect(folder), Path.Combine(folder, "feed.json"), null)
            { ManifestKey = key.ExportSubjectPublicKeyInfoPem() };
        Assert.Equal(AutomaticUpdateDeployment.StableFeed, engine.Target.Feed.AbsoluteUri);
        Assert.Equal(manifest, await engine.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public void ReadManifestTakesAGoodManifestOnlyForItsChannelAndTime()
    {
        using var key = RSA.Create(3072);
        // ReadManifest is given the stable channel and feed and a current version of 1.2.3, which
        // is below the manifest's 1.3.0.
        AutomaticUpdateManifest Read(AutomaticUpdateManifest manifest) => AutomaticUpdateSecurity.ReadManifest(Signed(key, manifest),
            key.ExportSubjectPublicKeyInfoPem(), new Uri(AutomaticUpdateDeployment.StableFeed), "stable", new Version(1, 2, 3));
        var good = Manifest();
        Assert.Equal(good, Read(good));
        // A manifest that expired a day ago, then one whose channel differs from the target's,
        // each give InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Read(Manifest(days: -1)));
        Assert.Throws<InvalidDataException>(() => Read(Manifest("preview")));
    }

    [Fact]
    public async Task DownloadAndInstallRefuseAnInstallerThatNoLongerMatches()
    {
        var package = Write("QuaraVik.exe", "MZ stand-in installer");
        using var engine = Engine(testPackage: package);
        // Size and hash describe the package as written, so the first download must match.
        var manifest = Manifest(package: File.ReadAllBytes(package));
        Task<string> Download() => engine.DownloadAsync(manifest, new Progress<(long, long)>(), CancellationToken.None);
        var setup = await Download();
        Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(setup));
        // Setup is hashed again before it runs, since it may have waited on disk.
        File.WriteAllText(setup, "MZ stand-in installeX");
        await Assert.ThrowsAsync<CryptographicException>(() => engine.InstallAsync(setup, manifest, CancellationToken.None));
        // A size change gives InvalidDataException, while the same length with other bytes fails
        // the hash with CryptographicException, so the two mismatches are told apart.
        File.AppendAllText(package, "!");
        await Assert.ThrowsAsync<InvalidDataException>(Download);
        File.WriteAllText(package, "MZ stand-in installeX");
        await Assert.ThrowsAsync<CryptographicException>(Download);
    }
}
