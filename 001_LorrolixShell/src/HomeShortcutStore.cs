/*
 * Keeps a per-profile JSON document of home shortcuts, folders and decks, caching the last
 * validated copy and writing each change through an atomic temp-file replace. Read loads and
 * validates the file, upgrading schema 1 to schema 2 in memory and holding the original bytes
 * until the next Save or Reset backs them up. Migrate seeds the store once from a legacy snapshot
 * or the defaults, Save enforces optimistic concurrency on Revision, and Reset restores the
 * defaults after copying the current file aside. The public mutators hold Gate while touching the
 * file and cache, then raise Changed after releasing it, and callers receive copies of the arrays
 * rather than the cached ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorrolix.Shell;

internal sealed record ShortcutImportOptions(double Start = 0, double Duration = 10, double Poster = 0);

internal sealed class HomeShortcutStore
{
    /// <summary>
    /// One mebibyte; it caps file reads, legacy input, validated documents and every AtomicWrite
    /// payload.
    /// </summary>
    internal const int MaximumBytes = 1048576;
    /// <summary>
    /// MaxDepth 16 bounds nesting when store files are deserialized.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        MaxDepth = 16
    };
    /// <summary>
    /// Monitor locks are reentrant, so Migrate and Save can call Read while already holding Gate.
    /// </summary>
    internal object Gate { get; } = new();
    /// <summary>
    /// Once set, Read serves this instead of the disk, so edits made to the file by other processes
    /// are not seen.
    /// </summary>
    private HomeShortcutDocument? cached;
    /// <summary>
    /// Raw bytes of a schema-1 file, kept until the next Save or Reset writes them to a backup and
    /// clears them.
    /// </summary>
    private byte[]? pendingV1Backup;
    /// <summary>
    /// Consulted only when Save validates with requireAssets; if it is unset, any appearance with
    /// an asset ID is rejected.
    /// </summary>
    internal Func<string, ShortcutAsset?>? AssetResolver { get; set; }
    private string PathName => ProfilePaths.FilePath("home-shortcuts.json");

    public event Action? Changed;

    /// <summary>
    /// Returns null when no file exists, and throws on an empty, oversized or invalid file instead
    /// of replacing it.
    /// </summary>
    public HomeShortcutDocument? Read()
    {
        lock (Gate)
        {
            if (cached is not null) return Clone(cached);
            if (!File.Exists(PathName)) return null;
            var info = new FileInfo(PathName);
            if (info.Length == 0 || info.Length > MaximumBytes) throw new IOException("The shortcut store is too large or empty. Your existing file has been preserved.");
            var bytes = File.ReadAllBytes(PathName);
            // The size is checked again after reading because the file can change between the
            // metadata check and the read.
            if (bytes.Length is 0 or > MaximumBytes) throw new IOException("The shortcut store is too large or empty. Your existing file has been preserved.");
            var document = JsonSerializer.Deserialize<HomeShortcutDocument>(bytes, Json) ??
                           throw new IOException("The shortcut store is invalid.");
            // A schema-1 file is accepted only with an empty folder array and no link assigned to
            // a folder; it is relabeled as version 2 but not rewritten here.
            if (document.SchemaVersion == 1)
            {
                if (document.Folders is null || document.Folders.Length != 0 ||
                    document.Links is null || document.Links.Any(link => link is null || link.FolderId is not null))
                    throw new ArgumentException("The old shortcut file contains invalid folder data. It has been preserved.");
                document = Validate(document with
                {
                    SchemaVersion = 2,
                    Folders = Array.Empty<HomeShortcutFolder>()
                }, requireAssets: false);
                // Recorded only after validation succeeds, so a rejected file never queues a
                // backup.
                pendingV1Backup = bytes;
            }
            else document = Validate(document, requireAssets: false);
            cached = document;
            return Clone(cached);
        }
    }

    /// <summary>
    /// If a store already exists it is returned unchanged and Changed is not raised; otherwise a
    /// null legacy string yields the defaults.
    /// </summary>
    public HomeShortcutDocument Migrate(string? legacy)
    {
        HomeShortcutDocument result;
        lock (Gate)
        {
            var existing = Read();
            if (existing is not null) return existing;
            HomeShortcutDocument candidate;
            if (legacy is null)
            {
                candidate = Defaults();
            }
            else
            {
                if (Encoding.UTF8.GetByteCount(legacy) > MaximumBytes)
                    throw new ArgumentException("The old shortcuts exceed the migration limit. They have been preserved.");
                // The raw legacy text is saved before parsing, so it survives a parse or
                // validation failure below.
                AtomicWrite(ProfilePaths.FilePath("home-shortcuts.legacy-backup.json"), Encoding.UTF8.GetBytes(legacy));
                using var document = JsonDocument.Parse(legacy, new JsonDocumentOptions { MaxDepth = 16 });
                var root = document.RootElement;
                // The snapshot must be an object whose shortcutVersion is the integer 2 and whose
                // links is an array; other properties are ignored.
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("shortcutVersion", out var version)
                    || !version.TryGetInt32(out var parsedVersion) || parsedVersion != 2
                    || !root.TryGetProperty("links", out var links) || links.ValueKind != JsonValueKind.Array)
                    throw new ArgumentException("The old shortcut snapshot is invalid. Export or recover it before choosing Reset shortcuts.");
                var linksValue = JsonSerializer.Deserialize<HomeShortcut[]>(links.GetRawText(), Json)
                                 ?? throw new ArgumentException("The old shortcuts are invalid.");
                // Only the links come from the snapshot; every other field takes the new
                // document's initial values.
                candidate = Validate(new HomeShortcutDocument { Links = linksValue }, requireAssets: false);
            }
            result = candidate with { Revision = 1 };
            AtomicWrite(PathName, JsonSerializer.SerializeToUtf8Bytes(result, Json));
            cached = result;
        }
        Changed?.Invoke();
        return Clone(result);
    }

    /// <summary>
    /// Callers pass the revision they last read: if they read 4 and another window has since saved
    /// 5, this call throws; otherwise the new document gets revision 5.
    /// </summary>
    public HomeShortcutDocument Save(HomeShortcutDocument candidate, long expectedRevision)
    {
        HomeShortcutDocument result;
        lock (Gate)
        {
            var current = Read() ?? throw new InvalidOperationException("Load or migrate your shortcuts first.");
            if (current.Revision != expectedRevision)
                throw new InvalidOperationException("Shortcuts changed in another window. Review the latest state and try again.");
            // Validate allows revisions up to 2^53 − 1, the largest integer a double holds
            // exactly; stopping here keeps current + 1 within that bound.
            if (current.Revision >= 9007199254740990L) throw new IOException("The shortcut revision limit has been reached.");
            // The candidate's own Revision must pass validation before it is replaced with the
            // next number.
            result = Validate(candidate, requireAssets: true) with { Revision = current.Revision + 1 };
            // The schema-1 bytes are backed up before the file holding them is overwritten.
            BackupV1BeforeSave();
            AtomicWrite(PathName, JsonSerializer.SerializeToUtf8Bytes(result, Json));
            cached = result;
            pendingV1Backup = null;
        }
        Changed?.Invoke();
        return Clone(result);
    }

    /// <summary>
    /// Does not call Read, so it works even when the file fails validation; with nothing cached the
    /// new revision is 1.
    /// </summary>
    public HomeShortcutDocument Reset()
    {
        HomeShortcutDocument result;
        lock (Gate)
        {
            var current = cached?.Revision ?? 0;
            if (File.Exists(PathName))
            {
                if (new FileInfo(PathName).Length > MaximumBytes)
                    throw new IOException("The existing shortcut file exceeds 1 MB and has been preserved. Recover that file before resetting shortcuts.");
                // Overwrites any earlier reset backup, so only the file from the latest reset is
                // kept.
                File.Copy(PathName, ProfilePaths.FilePath("home-shortcuts.reset-backup.json"), true);
            }
            BackupV1BeforeSave();
            result = Defaults() with { Revision = current + 1 };
            AtomicWrite(PathName, JsonSerializer.SerializeToUtf8Bytes(result, Json));
            cached = result;
            pendingV1Backup = null;
        }
        Changed?.Invoke();
        return Clone(result);
    }

    internal bool IsReferenced(string id)
    {
        return UseCount(id) > 0;
    }

    /// <summary>
    /// Counts folders and links whose appearance references the asset; with no store the answer is
    /// 0.
    /// </summary>
    internal int UseCount(string id)
    {
        var document = Read();
        if (document is null) return 0;
        return document.Links.Count(link => link.Appearance.AssetId == id) +
               document.Folders.Count(folder => folder.Appearance.AssetId == id);
    }

    /// <summary>
    /// Skips the write when an identical backup already exists, and picks a unique name when a
    /// different one is there, so no earlier backup is overwritten.
    /// </summary>
    private void BackupV1BeforeSave()
    {
        if (pendingV1Backup is null) return;
        var path = ProfilePaths.FilePath("home-shortcuts.v1-backup.json");
        if (File.Exists(path))
        {
            if (new FileInfo(path).Length <= MaximumBytes && File.ReadAllBytes(path).SequenceEqual(pendingV1Backup))
                return;
            path = ProfilePaths.FilePath("home-shortcuts.v1-backup-" + Guid.NewGuid().ToString("N") + ".json");
        }
        AtomicWrite(path, pendingV1Backup);
    }

    /// <summary>
    /// Returns the same instance when it passes. Folders are checked first so links can be matched
    /// to them, and folders and links share one ID namespace through the ids set.
    /// </summary>
    private HomeShortcutDocument Validate(HomeShortcutDocument value, bool requireAssets)
    {
        if (value.SchemaVersion != 2 || value.Revision is < 0 or > 9007199254740991 ||
            value.Links is null || value.Links.Length > 28 || value.Folders is null || value.Folders.Length > 12 ||
            value.Decks is null || value.Decks.Length is < 1 or > 6 ||
            value.Decks.Any(deck => deck is null || !ValidId(deck.Id) || !ValidName(deck.Name)) ||
            value.Decks.Select(deck => deck.Id).Distinct(StringComparer.Ordinal).Count() != value.Decks.Length ||
            !value.Decks.Any(deck => deck.Id == value.SelectedDeck) ||
            value.Size is not ("small" or "regular" or "large") ||
            value.Shape is not ("square" or "soft" or "circle") ||
            value.Spacing is not ("compact" or "regular" or "roomy") ||
            value.Labels is not ("below" or "overlay" or "hidden") ||
            value.Playback is not ("automatic" or "hover" or "still") ||
            value.BatteryPlayback is not ("hover" or "still") ||
            value.Concurrency is < 0 or > 28)
            throw new ArgumentException("The shortcut layout is invalid or exceeds its limits.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var folders = new Dictionary<string, HomeShortcutFolder>(StringComparer.Ordinal);
        foreach (var folder in value.Folders)
        {
            if (folder is null || !ValidId(folder.Id) || !ids.Add(folder.Id) ||
                !ValidName(folder.Name) || !value.Decks.Any(deck => deck.Id == folder.DeckId))
                throw new ArgumentException("Each folder needs a unique ID, name and existing deck.");
            ValidateAppearance(folder.Appearance, requireAssets);
            folders.Add(folder.Id, folder);
        }

        foreach (var link in value.Links)
        {
            // Addresses must be absolute http or https URLs of at most 2048 characters with a
            // host, no user info, no backslashes and no control characters.
            if (link is null || !ValidId(link.Id) || !ids.Add(link.Id) || !ValidName(link.Name) ||
                link.Url is null || link.Url.Length > 2048 || link.Url.Contains('\\') ||
                link.Url.Any(char.IsControl) || !Uri.TryCreate(link.Url, UriKind.Absolute, out var uri) ||
                uri.Scheme is not ("https" or "http") || uri.Host.Length == 0 || uri.UserInfo.Length != 0 ||
                !value.Decks.Any(deck => deck.Id == link.DeckId))
                throw new ArgumentException("Each shortcut needs a unique ID, name and HTTP(S) website address.");
            if (link.FolderId is not null)
            {
                if (!folders.TryGetValue(link.FolderId, out var folder) || folder.DeckId != link.DeckId)
                    throw new ArgumentException("A shortcut's folder must exist in the same deck.");
            }
            if (link.Icon is not null &&
                (link.Icon is not ("youtube" or "discord" or "github" or "reddit") ||
                 uri.Host.Replace("www.", "", StringComparison.OrdinalIgnoreCase) != link.Icon + ".com"))
                throw new ArgumentException("The shortcut's bundled website icon does not match its address.");
            if (link.IconData is not null &&
                (link.IconData.Length > 32768 ||
                 !Regex.IsMatch(link.IconData, "^data:image/png;base64,[A-Za-z0-9+/]+={0,2}$",
                     RegexOptions.CultureInvariant) || link.IconOrigin != uri.GetLeftPart(UriPartial.Authority)))
                throw new ArgumentException("The website icon is invalid.");
            ValidateAppearance(link.Appearance, requireAssets);
        }
        // The whole document is serialized once more to enforce the 1 MB limit on its stored form.
        if (JsonSerializer.SerializeToUtf8Bytes(value, Json).Length > MaximumBytes)
            throw new ArgumentException("Shortcut metadata exceeds 1 MB.");
        return value;
    }

    private void ValidateAppearance(ShortcutAppearance? appearance, bool requireAssets)
    {
        // Focal points lie in 0–1 and zoom in 1–3; "icon" appearances carry no asset, while
        // "image" and "animation" need a valid asset ID.
        if (appearance is null ||
            appearance.Kind is not ("icon" or "image" or "animation") ||
            !double.IsFinite(appearance.FocalX) || appearance.FocalX is < 0 or > 1 ||
            !double.IsFinite(appearance.FocalY) || appearance.FocalY is < 0 or > 1 ||
            !double.IsFinite(appearance.Zoom) || appearance.Zoom is < 1 or > 3 ||
            appearance.Playback is not ("automatic" or "hover" or "still") ||
            (appearance.Kind == "icon" && appearance.AssetId is not null) ||
            (appearance.Kind != "icon" && !ShortcutMediaStore.ValidAssetId(appearance.AssetId)))
            throw new ArgumentException("The shortcut artwork or crop is invalid.");
        // The resolved asset must exist and have the same kind as the appearance.
        if (requireAssets && appearance.AssetId is not null)
        {
            var asset = AssetResolver?.Invoke(appearance.AssetId);
            if (asset is null || asset.Kind != appearance.Kind)
                throw new IOException("The chosen artwork is missing or damaged. Choose another cover or reset artwork.");
        }
    }

    private static bool ValidId(string? id)
    {
        // IDs are 1 to 80 ASCII letters, digits or hyphens.
        return id is not null && Regex.IsMatch(id, "^[A-Za-z0-9-]{1,80}$", RegexOptions.CultureInvariant);
    }

    private static bool ValidName(string? name)
    {
        // Names are 1 to 40 characters with no leading or trailing whitespace and no control
        // characters.
        return name is { Length: > 0 and <= 40 } && name.Trim() == name && !name.Any(char.IsControl);
    }

    /// <summary>
    /// Copies the three arrays so callers cannot change the cached ones; the elements themselves
    /// are shared.
    /// </summary>
    private static HomeShortcutDocument Clone(HomeShortcutDocument value)
    {
        return value with
        {
            Links = value.Links.ToArray(),
            Folders = value.Folders.ToArray(),
            Decks = value.Decks.ToArray()
        };
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the target, flushes it to disk, then moves it
    /// over the target, so readers see either the old or the new file.
    /// </summary>
    internal static void AtomicWrite(string target, byte[] bytes)
    {
        if (bytes.Length > MaximumBytes) throw new IOException("The shortcut document exceeds 1 MB.");
        ProfilePaths.AssertNoLinks(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // Link checking is repeated just before the move because the path may have changed
            // while the temp file was written.
            ProfilePaths.AssertNoLinks(target);
            File.Move(temp, target, true);
        }
        finally
        {
            // Removes the temp file when the write or move failed; after a successful move it no
            // longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Each built-in link's Icon matches its host, so these entries pass Validate's bundled-icon
    /// check.
    /// </summary>
    internal static HomeShortcutDocument Defaults()
    {
        return new HomeShortcutDocument
        {
            Links =
            [
                new HomeShortcut { Id = "builtin-youtube", Name = "YouTube", Url = "https://www.youtube.com/", Icon = "youtube" },
                new HomeShortcut { Id = "builtin-discord", Name = "Discord", Url = "https://discord.com/app", Icon = "discord" },
                new HomeShortcut { Id = "builtin-github", Name = "GitHub", Url = "https://github.com/", Icon = "github" },
                new HomeShortcut { Id = "builtin-reddit", Name = "Reddit", Url = "https://www.reddit.com/", Icon = "reddit" }
            ]
        };
    }
}
