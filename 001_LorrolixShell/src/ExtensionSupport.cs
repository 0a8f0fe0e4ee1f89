/*
 * Lists the Chromium extensions installed in a tab's profile and checks addresses of the extension
 * manager and extension pages. ReadInstalledAsync reads the extensions.settings preference on the
 * CEF UI thread and filters it into ExtensionRecord snapshots. A thread-pool task then passes each
 * snapshot to ReadManifest, which builds an InstalledExtension from the manifest held in the
 * preference or from manifest.json in the directory InstallationDirectory resolves. Icon files
 * must stay inside that directory, and options and popup pages inside the extension's own origin.
 * Each stage, like EnableDeveloperModeAsync, is awaited with a three-second limit.
 */
namespace Lorrolix.Shell;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using CefSharp;

internal static class ExtensionSupport
{
    internal const string ManagerAddress = "chrome://extensions/";
    internal const string StoreAddress = "https://chromewebstore.google.com/category/extensions";
    /// <summary>
    /// Caps on kept catalogue entries and on manifest.json size (512 * 1024 = 524288 bytes) before
    /// the file is read into memory.
    /// </summary>
    private const int MaximumEntries = 256,
        MaximumManifestBytes = 512 * 1024;
    internal static bool IsManagerPage(string address) => Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == "chrome" && uri.Host == "extensions" && uri.Port == -1 && uri.UserInfo.Length == 0 && uri.AbsolutePath == "/";
    /// <summary>
    /// A null id yields a null Length, so the comparison is false; otherwise exactly 32 characters,
    /// each from 'a' to 'p'.
    /// </summary>
    internal static bool IsExtensionId(string id) => id?.Length == 32 && id.All(character => character is >= 'a' and <= 'p');
    /// <summary>
    /// The host must be a valid extension id; the path is not checked.
    /// </summary>
    internal static bool IsExtensionPage(string address) => Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == "chrome-extension" && IsExtensionId(uri.Host) && uri.Port == -1 && uri.UserInfo.Length == 0;

    internal static async Task<IReadOnlyList<InstalledExtension>> ReadInstalledAsync(TabSession session)
    {
        if (session.IsPrivate) throw new InvalidOperationException("Private tabs do not expose normal extensions.");
        // Preferences are read on the CEF UI thread; the lambda copies them into plain records so
        // manifest and file work can run off that thread.
        var snapshot = await ObservedTasks.WaitObservedAsync(Cef.UIThreadTaskFactory.StartNew(() =>
        {
            // The session can be disposed between scheduling and running this lambda.
            if (session.IsDisposed) throw new ObjectDisposedException(nameof(TabSession));
            var context = session.Context;
            if (!context.HasPreference("extensions.settings")) throw new InvalidOperationException("Chromium's extension catalogue is not available in this profile.");
            if (context.GetPreference("extensions.settings") is not IDictionary<string, object> preferences) throw new InvalidOperationException("Chromium returned an unreadable extension catalogue.");
            var records = new List<ExtensionRecord>();
            foreach (var (id, value) in preferences)
            {
                // After 256 records any later entries are dropped without notice.
                if (records.Count >= MaximumEntries) break;
                if (!IsExtensionId(id) || value is not IDictionary<string, object> entry) continue;
                var location = Number(entry, "location");
                // Number returns -1 when location is absent or not an integer, so such entries are
                // kept.
                if (location is 5 or 10) continue;
                // Themes and apps are excluded here when the preference holds a manifest;
                // ReadManifest repeats the check for manifests read from disk.
                if (entry.TryGetValue("manifest", out var manifestValue) && manifestValue is IDictionary<string, object> manifest && (manifest.ContainsKey("theme") || manifest.ContainsKey("app"))) continue;
                // A missing or non-dictionary manifest becomes null through the as cast, which
                // makes ReadManifest read manifest.json instead.
                records.Add(new ExtensionRecord(id, IsDisabled(entry), (manifestValue as IDictionary<string, object>), Text(entry, "path", 32767), session.CacheDirectory));
            }
            return records;
        }), TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        // Nulls from ReadManifest (themes and apps) are removed, then entries are sorted by name,
        // case-insensitive in the current culture.
        return await ObservedTasks.WaitObservedAsync(Task.Run(() => snapshot.Select(ReadManifest).Where(static extension => extension is not null).Cast<InstalledExtension>().OrderBy(static extension => extension.Name, StringComparer.CurrentCultureIgnoreCase).ToArray()), TimeSpan.FromSeconds(3)).ConfigureAwait(false);
    }

    /// <summary>
    /// Every field starts empty or -1, so a manifest that cannot be read still yields an entry
    /// named by its id; null is returned only for themes and apps.
    /// </summary>
    private static InstalledExtension ReadManifest(ExtensionRecord record)
    {
        var name = string.Empty;
        var version = string.Empty;
        var options = string.Empty;
        var popup = string.Empty;
        var icon = string.Empty;
        var permissions = string.Empty;
        var manifestVersion = -1;
        var directory = InstallationDirectory(record);
        try
        {
            JsonElement root;
            // The preference dictionary is turned into a JsonElement so both sources go through
            // the same parsing code below.
            if (record.Manifest is not null) root = JsonSerializer.SerializeToElement(record.Manifest);
            else
            {
                if (directory is null) throw new IOException("The extension directory is unavailable.");
                using var stream = File.Open(Path.Combine(directory, "manifest.json"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Rejecting empty and oversized files also keeps the int cast below in range.
                if (stream.Length is <= 0 or > MaximumManifestBytes) throw new IOException("Manifest size is invalid.");
                var bytes = new byte[(int)stream.Length];
                stream.ReadExactly(bytes);
                // Skips a three-byte UTF-8 byte order mark if present.
                var offset = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
                using var document = JsonDocument.Parse(bytes.AsMemory(offset), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 64 });
                // Clone is needed because the document is disposed when this block ends.
                root = document.RootElement.Clone();
            }
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("theme", out _) || root.TryGetProperty("app", out _)) return null;
                name = JsonText(root, "name", 180);
                version = JsonText(root, "version", 80);
                options = JsonText(root, "options_page", 2048);
                // An object options_ui overrides options_page even without a page key:
                // options_page "a.html" with options_ui {} leaves options empty.
                if (root.TryGetProperty("options_ui", out var optionsUi) && optionsUi.ValueKind == JsonValueKind.Object) options = JsonText(optionsUi, "page", 2048);
                // The first of these keys holding an object wins; later ones are not read.
                foreach (var key in new[] { "action", "browser_action", "page_action" })
                    if (root.TryGetProperty(key, out var action) && action.ValueKind == JsonValueKind.Object)
                    {
                        popup = JsonText(action, "default_popup", 2048);
                        icon = IconPath(action, "default_icon");
                        break;
                    }
                // Falls back to the top-level icons when the action gave none.
                if (icon.Length == 0) icon = IconPath(root, "icons");
                if (root.TryGetProperty("manifest_version", out var manifestVersionValue) && manifestVersionValue.TryGetInt32(out var parsedManifestVersion)) manifestVersion = parsedManifestVersion;
                // At most 12 string permissions, each cut to 100 characters and stripped of
                // control characters, joined with ", ".
                if (root.TryGetProperty("permissions", out var permissionValues) && permissionValues.ValueKind == JsonValueKind.Array) permissions = string.Join(", ", permissionValues.EnumerateArray().Where(static permission => permission.ValueKind == JsonValueKind.String).Take(12).Select(static permission => new string(permission.GetString()!.Take(100).Where(static character => !char.IsControl(character)).ToArray())));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException or InvalidOperationException) { }
        // Reached with the defaults after any listed exception; an empty name, or one starting
        // with __MSG_, is replaced by the id.
        if (name.Length == 0 || name.StartsWith("__MSG_", StringComparison.Ordinal)) name = record.Id;
        return new InstalledExtension(record.Id, name, version, record.IsDisabled, manifestVersion, OptionsAddress(record.Id, options), OptionsAddress(record.Id, popup), permissions, ReadIcon(directory, icon));
    }

    /// <summary>
    /// A string value is used as is; for an object the first non-empty size in the order 32, 16,
    /// 48, 64, 128 wins, so {"16":"a.png","128":"b.png"} gives "a.png".
    /// </summary>
    private static string IconPath(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var icon)) return string.Empty;
        if (icon.ValueKind == JsonValueKind.String) return JsonText(root, key, 2048);
        if (icon.ValueKind != JsonValueKind.Object) return string.Empty;
        foreach (var size in new[] { "32", "16", "48", "64", "128" })
        {
            var value = JsonText(icon, size, 2048);
            if (value?.Length > 0) return value;
        }
        return string.Empty;
    }

    private static string InstallationDirectory(ExtensionRecord record)
    {
        try
        {
            // An absolute path is only normalised; it is not checked for existence or confined to
            // the cache directory.
            if (Path.IsPathFullyQualified(record.InstallationPath)) return Path.GetFullPath(record.InstallationPath);
            if (record.InstallationPath.Length == 0 || record.CacheDirectory is null) return null;
            // A relative path is tried under Extensions and then Default\Extensions of the cache
            // directory; the first existing match wins.
            foreach (var extensionRoot in new[] { Path.Combine(record.CacheDirectory, "Extensions"), Path.Combine(record.CacheDirectory, "Default", "Extensions") })
            {
                var candidate = Path.GetFullPath(Path.Combine(extensionRoot, record.InstallationPath));
                // Appending the separator makes the prefix check reject ".." escapes and sibling
                // folders such as "Extensions2".
                if (candidate.StartsWith(Path.GetFullPath(extensionRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Directory.Exists(candidate)) return candidate;
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException) { }
        return null;
    }

    private static System.Windows.Media.ImageSource ReadIcon(string directory, string icon)
    {
        // Rooted icon paths and any colon are refused before touching the file system.
        if (directory is null || icon.Length == 0 || Path.IsPathRooted(icon) || icon.Contains(':')) return null;
        try
        {
            // Manifest paths use forward slashes, converted here to the platform separator.
            var path = Path.GetFullPath(Path.Combine(directory, icon.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            // Walks from the icon file up to the drive root; a reparse point anywhere refuses the
            // icon, and a missing path throws IOException, which gives null.
            for (var parent = path; parent is not null; parent = Path.GetDirectoryName(parent))
                if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) return null;
            using var source = File.OpenRead(path);
            // Icons over 256 KiB are refused.
            if (source.Length is <= 0 or > 256 * 1024) return null;
            // The file is copied into memory so its handle closes on return; OnLoad decodes from
            // the copy during EndInit.
            using var copy = new MemoryStream();
            source.CopyTo(copy); copy.Position = 0;
            // DelayCreation reads the first frame's header, so images larger than 1024 pixels on a
            // side are refused before a full decode.
            var decoder = BitmapDecoder.Create(copy, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            if (decoder.Frames[0].PixelWidth > 1024 || decoder.Frames[0].PixelHeight > 1024) return null;
            copy.Position = 0;
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = copy;
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Only the width is set, so WPF scales the height to keep the aspect ratio.
            image.DecodePixelWidth = 32;
            image.EndInit();
            // Freezing lets the image, built on a thread-pool task, be used on the WPF UI thread.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or FileFormatException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Truncation happens before control characters are removed, so the result can be shorter than
    /// the limit; a missing or non-string value gives an empty string.
    /// </summary>
    private static string JsonText(JsonElement source, string key, int limit) => source.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
        ? new string(value.GetString()!.Take(limit).Where(static character => !char.IsControl(character)).ToArray()) : string.Empty;

    internal static async Task EnableDeveloperModeAsync(TabSession session)
    {
        if (session.IsPrivate) throw new InvalidOperationException("Install extensions in a normal window.");
        await ObservedTasks.WaitObservedAsync(Cef.UIThreadTaskFactory.StartNew(() =>
        {
            if (session.IsDisposed) throw new ObjectDisposedException(nameof(TabSession));
            // CEF's error text is added to the exception message.
            if (!session.Context.SetPreference("extensions.ui.developer_mode", true, out var error)) throw new InvalidOperationException("Developer mode could not be enabled: " + error);
        }), TimeSpan.FromSeconds(3)).ConfigureAwait(false);
    }

    private static string OptionsAddress(string id, string path) => path.Length > 0 && Uri.TryCreate(new Uri("chrome-extension://" + id + "/"), path, out var uri) && IsExtensionPage(uri.AbsoluteUri) && uri.Host == id ? uri.AbsoluteUri : null;
    private static string Text(IDictionary<string, object> source, string key, int limit) => source.TryGetValue(key, out var value) && value is string text ? new string(text.Take(limit).Where(character => !char.IsControl(character)).ToArray()) : string.Empty;
    /// <summary>
    /// A non-empty collection or a positive integer under disable_reasons marks the extension
    /// disabled.
    /// </summary>
    private static bool IsDisabled(IDictionary<string, object> entry) => entry.TryGetValue("disable_reasons", out var value) && (value is System.Collections.ICollection collection ? collection.Count > 0 : value is int count ? count > 0 : value is long longCount && longCount > 0);
    /// <summary>
    /// Accepts an int or a long that fits in an int; anything else, including absence, gives -1.
    /// </summary>
    private static int Number(IDictionary<string, object> source, string key) => source.TryGetValue(key, out var value) && value is int number ? number : source.TryGetValue(key, out value) && value is long longValue && longValue is >= int.MinValue and <= int.MaxValue ? (int)longValue : -1;
    /// <summary>
    /// Snapshot of one catalogue entry, taken on the UI thread and passed to the thread-pool stage.
    /// </summary>
    private sealed record ExtensionRecord(string Id, bool IsDisabled, IDictionary<string, object> Manifest, string InstallationPath, string CacheDirectory);
}
