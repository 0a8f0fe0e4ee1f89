using System.IO;
using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>The parts of Chromium's own profile state that the shell reads.</summary>
internal enum BrowserSessionPart { StartupLinks }

/// <summary>
/// What Chromium keeps in a session's profile folder (its Preferences file): the pages set to open
/// at start-up. A private session has no folder and so no state.
/// </summary>
internal sealed record BrowserSessionState(IReadOnlyList<string> StartupLinks)
{
    internal static Task<BrowserSessionState?> ReadAsync(TabSession session, BrowserSessionPart[] parts) => Task.Run(() =>
    {
        var file = session.CachePath is { } folder ? Path.Combine(folder, "Preferences") : null;
        if (file is null || !File.Exists(file) || new FileInfo(file).Length > 16 * 1024 * 1024) return null;
        using var document = JsonDocument.Parse(File.ReadAllBytes(file));
        var links = new List<string>();
        if (parts.Contains(BrowserSessionPart.StartupLinks) && document.RootElement.TryGetProperty("session", out var state)
            && state.TryGetProperty("startup_urls", out var urls) && urls.ValueKind == JsonValueKind.Array)
            links.AddRange(urls.EnumerateArray().Where(url => url.ValueKind == JsonValueKind.String).Select(url => url.GetString()!).Take(100));
        return (BrowserSessionState?)new BrowserSessionState(links);
    });
}

/// <summary>The bookmarks Chromium itself keeps in a profile folder (its Bookmarks file), as addresses.</summary>
internal static class Bookmarks
{
    /// <summary>Every bookmarked address in the folder's Bookmarks file; none when there is no such file.</summary>
    internal static string[] Load(string profileFolder)
    {
        var file = profileFolder.Length == 0 ? null : Path.Combine(profileFolder, "Bookmarks");
        if (file is null || !File.Exists(file) || new FileInfo(file).Length > 16 * 1024 * 1024) return [];
        using var document = JsonDocument.Parse(File.ReadAllBytes(file));
        var found = new List<string>();
        void Walk(JsonElement node)
        {
            if (node.ValueKind != JsonValueKind.Object || found.Count >= 10_000) return;
            if (node.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String) found.Add(url.GetString()!);
            if (node.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
                foreach (var child in children.EnumerateArray()) Walk(child);
        }
        if (document.RootElement.TryGetProperty("roots", out var roots) && roots.ValueKind == JsonValueKind.Object)
            foreach (var root in roots.EnumerateObject()) Walk(root.Value);
        return found.ToArray();
    }
}

/// <summary>Addresses as the history and suggestion lists compare them.</summary>
internal static class BrowsingHistory
{
    /// <summary>An http or https address without its fragment; anything else gives an empty string.</summary>
    internal static string Normalize(string? address) =>
        Uri.TryCreate(address?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0
            ? uri.GetLeftPart(UriPartial.Query) : "";
}
