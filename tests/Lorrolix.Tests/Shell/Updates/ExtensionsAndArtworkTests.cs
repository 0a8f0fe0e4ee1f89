using System.Net;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Updates;

/// <summary>
/// ExtensionSupport.ReadInstalledAsync reads Chromium's preferences on the CEF UI thread, and
/// MemoryMusicArtwork's constructor reads the WPF App's version, so only the address rules they
/// rest on run here.
/// </summary>
public class ExtensionsAndArtworkTests
{
    private const string Id = "abcdefghijklmnopabcdefghijklmnop";

    [Fact]
    public void ExtensionPagesNeedAValidIdAndTheManagerOnlyItsOwnAddress()
    {
        Assert.True(ExtensionSupport.IsManagerPage(ExtensionSupport.ManagerAddress) && ExtensionSupport.IsManagerPage("chrome://extensions/?id=" + Id));
        foreach (var other in new[] { "chrome://extensions/shortcuts", "chrome://extensions:9222/", "chrome://me@extensions/", "chrome://settings/", "lorrolix://extensions" })
            Assert.False(ExtensionSupport.IsManagerPage(other));
        Assert.True(ExtensionSupport.IsExtensionId(Id) && ExtensionSupport.IsExtensionPage($"chrome-extension://{Id}/options.html"));
        foreach (var id in new[] { Id[..31], Id[..31] + "q", Id[..31] + "A", null! })
            Assert.False(ExtensionSupport.IsExtensionId(id));
        foreach (var page in new[] { $"chrome-extension://{Id[..31]}/popup.html", $"chrome-extension://{Id}:80/popup.html", $"chrome-extension://me@{Id}/", $"https://{Id}/" })
            Assert.False(ExtensionSupport.IsExtensionPage(page));
    }

    [Fact]
    public void CoverArtAddressesMustNameAPublicHttpsSite()
    {
        Assert.True(MemoryMusicArtwork.TryRemoteAddress("https://covers.example/album/cover.png", out var cover));
        Assert.Equal("covers.example", cover.Host);
        foreach (var refused in new[] { "https://127.0.0.1/cover.png", "https://[::1]/cover.png", "https://192.168.1.20/cover.png", "https://169.254.169.254/latest",
                     "https://localhost/cover.png", "https://nas.local/cover.png", "https://router/cover.png", "http://covers.example/cover.png",
                     "https://me@covers.example/cover.png", "https://covers.example/" + new string('a', 4096), "" })
            Assert.False(MemoryMusicArtwork.TryRemoteAddress(refused, out _));
    }

    [Fact]
    public void ResolvedAddressesInsideAnyPrivateOrSpecialRangeAreRefused()
    {
        foreach (var inside in new[] { "0.0.0.0", "10.1.2.3", "100.64.0.1", "172.16.0.1", "172.31.255.255", "224.0.0.1", "::", "::ffff:10.0.0.1", "fd00::1", "fe80::1", "fec0::1", "ff02::1" })
            Assert.False(MemoryMusicArtwork.IsPublicAddress(IPAddress.Parse(inside)));
        foreach (var outside in new[] { "8.8.8.8", "100.128.0.1", "172.32.0.1", "2606:4700::1111" })
            Assert.True(MemoryMusicArtwork.IsPublicAddress(IPAddress.Parse(outside)));
    }
}
