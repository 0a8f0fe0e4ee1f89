/*
 * Keeps the tab session in the profile file tabs.json as a JSON recovery generation of windows and
 * tabs, all guarded by SyncRoot. The file is read once and cached, and an older top-level-array
 * format is wrapped into a single window. Every generation passes through Normalize, which
 * enforces identities and limits. Saves go either through the queued Writer, which calls
 * WriteQueued later, or synchronously under the lock. The clearingGeneration counter fences off
 * queued writes captured before a durable save, clear or fence, and legacy or unreadable files are
 * copied aside before being overwritten.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Threading;

namespace Lorrolix.Shell;

public static class SessionSnapshotStore
{
    /// <summary>
    /// Limits enforced by Save, CreateGeneration and Normalize; Normalize's warning text spells out
    /// these same numbers.
    /// </summary>
    internal const int MaximumTabs = 100, MaximumWindows = 10;
    /// <summary>
    /// Size cap shared by reading, writing, preserving and fingerprinting.
    /// </summary>
    internal const long MaximumBytes = 5L * 1024 * 1024;
    private static string FilePath => ProfilePaths.FilePath("tabs.json");
    internal static object SyncRoot { get; } = new();
    /// <summary>
    /// SaveWindows enqueues snapshots here, and each write the writer delivers is performed by
    /// WriteQueued.
    /// </summary>
    private static readonly CoalescingSnapshotWriter<SnapshotWrite> Writer = new(
        WriteQueued, "Tab session");
    private static RecoveryCoordinator? recovery;
    /// <summary>
    /// Bumped by durable saves, clears, fences and invalidation; a queued write carries the value
    /// it saw and is dropped if the counter has moved since.
    /// </summary>
    private static long clearingGeneration;
    private static RecoveryGeneration? current;
    /// <summary>
    /// loaded becomes true after the first read attempt even when it fails, so a failed read is
    /// never retried; legacy marks an array-format file that must be preserved before its first
    /// overwrite.
    /// </summary>
    private static bool loaded, legacy;
    /// <summary>
    /// Set by read or write failures and cleared only by a successful write or clear.
    /// </summary>
    private static Exception? lastError;
    internal static Exception? LastError { get { lock (SyncRoot) { return lastError; } } }
    internal static long ClearingGeneration { get { lock (SyncRoot) { return clearingGeneration; } } }
    internal static void AttachRecovery(RecoveryCoordinator coordinator) { lock (SyncRoot) recovery = coordinator; }
    /// <summary>
    /// Flattens all windows in order and skips tabs that Normalize flagged with a Problem; with no
    /// generation the result is an empty array.
    /// </summary>
    public static IReadOnlyList<SavedTab> Read()
    {
        RecoveryGeneration? generation = ReadGeneration();
        return generation?.Windows.SelectMany(window => window.Tabs)
            .Where(tab => tab.Problem is null).Select(tab => tab.Tab).ToArray()
            ?? [];
    }
    internal static RecoveryGeneration? ReadGeneration()
    {
        lock (SyncRoot)
        {
            // Returns the cache even when it is null after a failed read.
            if (loaded) return current;
            loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return null;
                using JsonDocument document = ReadBoundedDocument(FilePath);
                JsonElement root = document.RootElement;
                // Legacy array: all tabs go into one window with Order 0 and fresh ids,
                // timestamped with the file's last write time.
                if (root.ValueKind == JsonValueKind.Array)
                {
                    legacy = true;
                    List<SavedTab> saved = JsonSerializer.Deserialize<List<SavedTab>>(document.RootElement)
                        ?? [];
                    current = Normalize(new RecoveryGeneration(1, NewId(), NewId(), File.GetLastWriteTimeUtc(FilePath),
                        [new RecoveryWindowSnapshot(NewId(), 0, [.. saved.Select(tab => new RecoveryTabSnapshot(
                            NewId(), tab, "", null))])]));
                }
                else current = Normalize(JsonSerializer.Deserialize<RecoveryGeneration>(document.RootElement)
                    ?? throw new JsonException("The tab snapshot is empty."));
            }
            catch (Exception ex) when (IsStorageError(ex))
            {
                // The file is left untouched here; WriteCurrent later copies it aside as corrupt
                // before overwriting.
                lastError = ex; CrashLog.Write("Tab snapshot could not be read; original retained", ex);
            }
            return current;
        }
    }
    /// <summary>
    /// Takes the first 100 tabs into one window, using each tab's SessionId as its entry id, and
    /// returns before anything reaches disk.
    /// </summary>
    public static void Save(IEnumerable<SavedTab> tabs)
    {
        ArgumentNullException.ThrowIfNull(tabs);
        SaveWindows([new RecoveryWindowSnapshot(NewId(), 0, [.. tabs.Take(MaximumTabs).Select(
            tab => new RecoveryTabSnapshot(tab.SessionId, tab, "", null))])]);
    }
    internal static void SaveWindows(IEnumerable<RecoveryWindowSnapshot> windows)
    {
        SnapshotWrite write;
        lock (SyncRoot)
        {
            // A paused coordinator makes this a silent no-op, unlike SaveWindowsDurably, which
            // throws.
            if (recovery is { CanSaveSnapshots: false }) return;
            // The counter and the normalized generation are captured together under the lock so a
            // later fence can tell that this write is stale.
            write = new SnapshotWrite(clearingGeneration, CreateGeneration(windows));
        }
        Writer.Enqueue(write);
    }
    internal static async Task FlushAsync()
    {
        await Writer.FlushAsync().ConfigureAwait(false);
        // Any recorded error counts, including a failed read that no write has since cleared.
        if (LastError is { } error) throw new IOException("The tab snapshot was not durably saved.", error);
    }
    internal static void SaveDurably(IEnumerable<SavedTab> tabs) =>
        SaveWindowsDurably([new RecoveryWindowSnapshot(NewId(), 0, [.. tabs.Take(MaximumTabs).Select(
            tab => new RecoveryTabSnapshot(tab.SessionId, tab, "", null))])]);
    /// <summary>
    /// Bumping the counter first discards every queued write captured earlier, so an older snapshot
    /// cannot overwrite this one. It writes synchronously, and failures propagate.
    /// </summary>
    internal static string SaveWindowsDurably(IEnumerable<RecoveryWindowSnapshot> windows)
    {
        lock (SyncRoot)
        {
            if (recovery is { CanSaveSnapshots: false }) throw new InvalidOperationException(
                "Session saving is paused while recovery or a data clear is running.");
            clearingGeneration++;
            RecoveryGeneration generation = CreateGeneration(windows);
            WriteCurrent(generation);
            return generation.GenerationId;
        }
    }
    public static void Clear()
    {
        // When a coordinator is attached, clearing is left to it; otherwise the core runs here
        // under the lock.
        if (recovery is { } coordinator) coordinator.Clear();
        else lock (SyncRoot) ClearCore();
    }
    /// <summary>
    /// Callers must hold SyncRoot. It fences queued writes and replaces the file with a generation
    /// that has no windows, without calling Normalize.
    /// </summary>
    internal static void ClearCore()
    {
        clearingGeneration++;
        ReadGeneration();
        RecoveryGeneration empty = new(1, NewId(), recovery?.RunId ?? NewId(), DateTimeOffset.UtcNow,
            [], null);
        WriteAtomic(FilePath, empty);
        current = empty; loaded = true; legacy = false; lastError = null;
    }
    internal static RecoveryGeneration? CurrentGeneration {
        get { lock (SyncRoot) return current; }
    }
    /// <summary>
    /// Drops pending queued writes without changing the file or the cache.
    /// </summary>
    internal static void FenceQueuedWrites() { lock (SyncRoot) clearingGeneration++; }
    /// <summary>
    /// Makes later reads return null without touching the file, because loaded stays true.
    /// </summary>
    internal static void InvalidateCurrentGeneration()
    {
        lock (SyncRoot)
        {
            clearingGeneration++; current = null; loaded = true; legacy = false;
        }
    }
    /// <summary>
    /// Hex SHA-256 of the current file, or null when it is missing or over the size cap.
    /// </summary>
    internal static string? CurrentFileFingerprint()
    {
        if (!File.Exists(FilePath)) return null;
        using FileStream stream = new(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumBytes) return null;
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    /// <summary>
    /// Keeps the first 10 windows and stamps the coordinator's run id when one is attached.
    /// </summary>
    private static RecoveryGeneration CreateGeneration(IEnumerable<RecoveryWindowSnapshot> windows) =>
        Normalize(new RecoveryGeneration(1, NewId(), recovery?.RunId ?? NewId(), DateTimeOffset.UtcNow, [.. windows.Take(MaximumWindows)]));
    private static void WriteQueued(SnapshotWrite write)
    {
        lock (SyncRoot)
        {
            // Runs after a delay, so both the fence and the pause state are rechecked under the
            // lock.
            if (write.ClearingGeneration != clearingGeneration || recovery is { CanSaveSnapshots: false }) return;
            WriteCurrent(write.Generation);
        }
    }
    /// <summary>
    /// Callers hold SyncRoot. Loading first establishes the legacy and unreadable state, so
    /// preservation happens before the overwrite. On failure the error is recorded, reported and
    /// rethrown.
    /// </summary>
    private static void WriteCurrent(RecoveryGeneration generation)
    {
        try
        {
            ReadGeneration();
            if (legacy && File.Exists(FilePath)) PreserveFile(FilePath, "legacy");
            PreserveUnreadableFile();
            WriteAtomic(FilePath, generation);
            // Clearing legacy here means the legacy copy is made only once.
            current = generation; loaded = true; legacy = false; lastError = null;
            recovery?.SnapshotWritten(generation);
        }
        catch (Exception ex)
        {
            lastError = ex; recovery?.ReportSaveFailure(ex); throw;
        }
    }
    private static void PreserveUnreadableFile()
    {
        // This combination means the last read failed, so the existing bytes are still unparsed
        // user data.
        if (loaded && current is null && lastError is not null && File.Exists(FilePath))
            PreserveFile(FilePath, "corrupt");
    }
    /// <summary>
    /// Rejects a bad header outright. Windows without a valid unique id are skipped. Tabs without a
    /// valid unique EntryId are dropped, while tabs with a bad session id or address are kept but
    /// flagged with a Problem, so Read hides them. Windows are visited in Order (null windows
    /// last), and surviving non-empty windows are renumbered from 0; Orders 5 and 2 become 0 and 1.
    /// </summary>
    internal static RecoveryGeneration Normalize(RecoveryGeneration generation)
    {
        if (generation.SchemaVersion != 1 || !ValidId(generation.GenerationId) || !ValidId(generation.RunId)
            || generation.Windows is null || generation.Timestamp == default)
            throw new JsonException("The recovery snapshot schema or identity is invalid.");
        List<RecoveryWindowSnapshot> windows = [];
        HashSet<string> windowIds = new(StringComparer.Ordinal), tabIds = new(StringComparer.Ordinal);
        HashSet<string> sessionIds = new(StringComparer.Ordinal);
        // Incoming warnings are filtered to 1–512 characters and capped at 20 before new warnings
        // are appended.
        List<string> warnings = [.. (generation.Warnings ?? [])
            .Where(text => text is { Length: > 0 and <= 512 }).Take(20)];
        int total = 0;
        foreach (RecoveryWindowSnapshot window in generation.Windows.OrderBy(window => window?.Order ?? int.MaxValue))
        {
            if (window is null || window.Tabs is null || !ValidId(window.WindowId) || !windowIds.Add(window.WindowId))
            {
                warnings.Add("A window with invalid or duplicate identity was omitted."); continue;
            }
            if (windows.Count == MaximumWindows || total == MaximumTabs)
            {
                warnings.Add("Recovery is limited to 100 tabs across 10 windows."); break;
            }
            List<RecoveryTabSnapshot> tabs = [];
            bool selectedAssigned = false;
            foreach (RecoveryTabSnapshot tab in window.Tabs)
            {
                if (total == MaximumTabs) { warnings.Add("Recovery is limited to 100 tabs across 10 windows."); break; }
                if (tab?.Tab is null || !ValidId(tab.EntryId) || !tabIds.Add(tab.EntryId))
                {
                    warnings.Add("A tab with invalid or duplicate identity was omitted."); continue;
                }
                SavedTab savedTab = tab.Tab;
                string? problem = tab.Problem is { Length: > 0 and <= 512 } ? tab.Problem : null;
                if (!ValidId(savedTab.SessionId) || !sessionIds.Add(savedTab.SessionId))
                    problem = "This tab has an invalid or duplicate session identity.";
                // Assigned after the session check, so when both checks fail the address message
                // wins.
                if (!TryNormalizeAddress(savedTab.Address, out string? address)) problem = "This destination is incompatible with recovery.";
                // A group survives only on an unpinned, horizontal tab with a valid id and a 1–40
                // character name without control characters; otherwise all group fields are reset.
                bool validGroup = !savedTab.IsPinned && !savedTab.IsVertical && ValidId(savedTab.GroupId)
                    && savedTab.GroupName is { Length: > 0 and <= 40 }
                    && !savedTab.GroupName.Any(char.IsControl);
                // Only the first selected tab in each window stays selected.
                bool selected = savedTab.IsSelected && !selectedAssigned;
                if (selected) selectedAssigned = true;
                tabs.Add(tab with
                {
                    Title = (tab.Title ?? "")[..Math.Min(tab.Title?.Length ?? 0, 512)], Problem = problem,
                    Tab = savedTab with
                    {
                        Address = address ?? "",
                        GroupId = validGroup ? savedTab.GroupId : null,
                        GroupName = validGroup ? savedTab.GroupName : null,
                        GroupCollapsed = validGroup && savedTab.GroupCollapsed,
                        IsSelected = selected
                    }
                });
                total++;
            }
            if (tabs.Count > 0) windows.Add(window with { Order = windows.Count, Tabs = [.. tabs] });
        }
        // Repeated limit warnings collapse under Distinct, and the final list is again capped at
        // 20.
        return generation with
        {
            Windows = [.. windows],
            Warnings = [.. warnings.Distinct().Take(20)]
        };
    }
    internal static bool TryNormalizeAddress(string? address, out string? normalized)
    {
        normalized = null;
        // Rejects null, over-8192-character, relative and credential-bearing addresses.
        if (address is null || address.Length > 8192 || !Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
            || !string.IsNullOrEmpty(uri.UserInfo)) return false;
        if (uri.Scheme is "http" or "https" && !string.IsNullOrEmpty(uri.Host))
            normalized = uri.AbsoluteUri;
        else if ((uri.Scheme == "lorrolix" && uri.Host is "start" or "settings") || uri.AbsoluteUri == "about:blank")
            normalized = uri.AbsoluteUri;
        else if (uri.IsFile)
        {
            string pages = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Pages"));
            // Only files directly inside the app's Pages folder match, because subfolders give a
            // different directory name; the comparison ignores case.
            if (string.Equals(Path.GetDirectoryName(uri.LocalPath), pages, StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(Path.GetFileName(uri.LocalPath), "start.html", StringComparison.OrdinalIgnoreCase))
                    normalized = "lorrolix://start";
                else if (string.Equals(Path.GetFileName(uri.LocalPath), "settings.html", StringComparison.OrdinalIgnoreCase))
                    normalized = "lorrolix://settings";
            }
        }
        // Any other scheme or file yields false.
        return normalized is not null;
    }
    internal static JsonDocument ReadBoundedDocument(string path)
    {
        ProfilePaths.AssertNoLinks(path);
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before parsing so an oversized file is never loaded; the depth is
        // capped at 32.
        if (stream.Length > MaximumBytes) throw new IOException("The recovery file exceeds 5 MiB.");
        return JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 32 });
    }
    internal static void WriteAtomic<T>(string path, T value)
    {
        ProfilePaths.AssertNoLinks(path);
        Directory.CreateDirectory(ProfilePaths.DataDirectory);
        // The whole payload is serialized and size-checked before anything on disk changes.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value, new JsonSerializerOptions { WriteIndented = true });
        if (payload.Length > MaximumBytes) throw new IOException("The recovery snapshot exceeds 5 MiB.");
        string temporary = ProfilePaths.FilePath(".recovery-" + NewId() + ".tmp");
        try
        {
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // CreateNew on a fresh id never reuses a file, and flushing to disk before the
                // move keeps a partially written file out of tabs.json.
                stream.Write(payload); stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; cleanup errors are
            // ignored so they cannot mask the real outcome.
            try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
    internal static void PreserveFile(string path, string label)
    {
        // The copy is named like tabs.corrupt-<id>.json next to the original.
        string destination = ProfilePaths.FilePath(Path.GetFileNameWithoutExtension(path) + "." + label
            + "-" + NewId() + ".json");
        ProfilePaths.AssertNoLinks(path);
        // An oversized file is moved rather than copied, so the original disappears.
        if (new FileInfo(path).Length > MaximumBytes) { File.Move(path, destination); return; }
        using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
        output.Flush(flushToDisk: true);
    }
    /// <summary>
    /// Requires 32 hex digits with no hyphens and rejects the all-zero guid.
    /// </summary>
    internal static bool ValidId(string? id) => Guid.TryParseExact(id, "N", out Guid value) && value != Guid.Empty;
    internal static string NewId() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// JsonException also covers Normalize's rejections, so an invalid snapshot is handled like
    /// unreadable storage.
    /// </summary>
    internal static bool IsStorageError(Exception error) => error is IOException or InvalidDataException or
        UnauthorizedAccessException or JsonException or ArgumentException;
    private sealed record SnapshotWrite(long ClearingGeneration, RecoveryGeneration Generation);
}
