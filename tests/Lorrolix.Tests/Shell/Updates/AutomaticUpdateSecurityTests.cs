using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Updates;

/// <summary>
/// The shell's own copy of the update checks, with the test's key pair (ReadManifest takes the key
/// as a parameter). AutomaticUpdateCoordinator.CheckAsync through AutomaticUpdateBackend is not
/// run: RequireHttps refuses http and loopback feeds, so no local server can stand in for one.
/// </summary>
public class AutomaticUpdateSecurityTests
{
    private static readonly Uri Feed = new(AutomaticUpdateDeployment.StableFeed);
    private static readonly byte[] Installer = "MZ pretend installer"u8.ToArray();

    private static AutomaticUpdateManifest Release() => new(1, "stable", "1.3.0", DateTimeOffset.UtcNow.AddDays(7),
        "https://downloads.example/updates/Lorrolix-1.3.0.exe", Installer.Length, Convert.ToHexStringLower(SHA256.HashData(Installer)));

    private static byte[] Envelope(RSA key, AutomaticUpdateManifest signed, AutomaticUpdateManifest? carried = null)
    {
        var signature = key.SignData(JsonSerializer.SerializeToUtf8Bytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new { Payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(carried ?? signed)),
            Signature = Convert.ToBase64String(signature) });
    }

    private static AutomaticUpdateManifest Read(RSA key, byte[] envelope, Uri? feed = null, string channel = "stable") =>
        AutomaticUpdateSecurity.ReadManifest(envelope, key.ExportSubjectPublicKeyInfoPem(), feed ?? Feed, channel, new Version(1, 2, 3));

    [Fact]
    public async Task ASignedReleaseIsReadAndItsInstallerCheckedBeforeUse()
    {
        using var key = RSA.Create(3072);
        var release = Release();
        Assert.Equal(release, Read(key, Envelope(key, release)));
        var path = Path.Combine(Directory.CreateTempSubdirectory("shell-update-").FullName, "installer.exe");
        File.WriteAllBytes(path, Installer);
        await AutomaticUpdateSecurity.VerifyHashAsync(path, release, default);

        File.WriteAllBytes(path, [.. Installer[..^1], (byte)'!']);
        Assert.Contains("changed", (await Assert.ThrowsAsync<CryptographicException>(() => AutomaticUpdateSecurity.VerifyHashAsync(path, release, default))).Message);
        File.WriteAllBytes(path, [.. Installer, 0]);
        Assert.Contains("length", (await Assert.ThrowsAsync<CryptographicException>(() => AutomaticUpdateSecurity.VerifyHashAsync(path, release, default))).Message);
    }

    [Fact]
    public void ManifestIsRefusedWhenOversizedWeaklySignedTamperedOrMalformed()
    {
        using var key = RSA.Create(3072);
        using var weak = RSA.Create(2048);
        // Trailing spaces keep the JSON valid, so only the 64 KiB cap can refuse it.
        byte[] padded = [.. Envelope(key, Release()), .. Enumerable.Repeat((byte)' ', 64 * 1024)];
        Assert.Contains("limit", Assert.Throws<InvalidDataException>(() => Read(key, padded)).Message);
        Assert.Throws<CryptographicException>(() => Read(weak, Envelope(weak, Release())));
        Assert.Throws<CryptographicException>(() => Read(key, Envelope(key, Release(), Release() with { Version = "9.0.0" })));
        Assert.Contains("Malformed", Assert.Throws<InvalidDataException>(() => Read(key, "{\"Payload\":\"%%\",\"Signature\":\"\"}"u8.ToArray())).Message);
    }

    [Fact]
    public void ManifestIsRefusedOutsideItsVersionSizeHashAndOriginBounds()
    {
        using var key = RSA.Create(3072);
        var release = Release();
        Assert.Equal("1.2.3", Read(key, Envelope(key, release with { Version = "1.2.3" })).Version);
        foreach (var bad in new[] { release with { Version = "1.2.2" }, release with { Version = "1.3.0.0" },
                     release with { Schema = 2 }, release with { ExpiresUtc = DateTimeOffset.UtcNow.AddDays(15) }, release with { ByteLength = 0 },
                     release with { ByteLength = AutomaticUpdateSecurity.MaximumPackageBytes + 1 }, release with { Sha256 = new string('g', 64) },
                     release with { Url = "https://mirror.example/updates/Lorrolix.exe" }, release with { Url = "https://downloads.example/updates/Lorrolix.zip" },
                     release with { Url = "http://downloads.example/updates/Lorrolix.exe" } })
            Assert.Throws<InvalidDataException>(() => Read(key, Envelope(key, bad)));
        // A channel the shell doesn't know is refused even when the manifest names it.
        Assert.Throws<InvalidDataException>(() => Read(key, Envelope(key, release with { Channel = "nightly" }), channel: "nightly"));
        Assert.Throws<InvalidDataException>(() => Read(key, Envelope(key, release), new Uri("http://downloads.example/updates/stable.json")));
    }

    [Fact]
    public void OnlyPlainHttpsAddressesOffTheMachineAreAccepted()
    {
        AutomaticUpdateSecurity.RequireHttps(Feed);
        foreach (var refused in new[] { "http://downloads.example/updates/stable.json", "https://127.0.0.1/stable.json", "https://localhost/stable.json",
                     "https://user:pass@downloads.example/stable.json", "https://downloads.example/stable.json#latest",
                     "https://downloads.example/" + new string('a', 2048) })
            Assert.Throws<InvalidDataException>(() => AutomaticUpdateSecurity.RequireHttps(new Uri(refused)));
    }
}
