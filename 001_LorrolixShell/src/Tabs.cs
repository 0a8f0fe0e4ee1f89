/*
 * Hands out CEF request contexts for browser tabs: each private tab gets its own in-memory
 * context, while normal tabs lease one shared on-disk context that is built lazily and counted, so
 * it can be reset or disposed only when no tab holds it. Session IDs are N-format GUIDs tracked in
 * static sets shared by every factory instance: an ID can be claimed once per process, is marked
 * active while a tab owns it, and is marked deleting while its retained folder is removed. The
 * password-saving flag lives under the instance lock and is pushed to every live context on the
 * CEF UI thread. Directory removal rechecks the expected path, refuses reparse points along the
 * path and inside the tree, and retries with backoff. A marker file records an unfinished reset of
 * the normal profile, which blocks normal tabs until a reset or engine startup completes it. A
 * small store at the end imports tab skin images and MP4 clips through a staging folder.
 */
using System.IO;
using System.Text.Json;
using CefSharp;

namespace Lorrolix.Shell;

/// <summary>Creates isolated browser sessions. Normal tabs share one CEF profile; private tabs use an in-memory cache with no cookie persistence.</summary>
public sealed class TabSessionFactory : IDisposable
{
    /// <summary>
    /// Retained per-tab folders are named this prefix plus the 32-digit ID directly under TabsRoot;
    /// the legacy layout keeps bare IDs under TabsRoot/Tabs.
    /// </summary>
    private const string TabProfilePrefix = "Tab_";
    /// <summary>
    /// Marker file name in the CEF root; ResetNormalProfileAsync writes it when a reset fails, and
    /// PrepareEngineStartup or a later successful reset deletes it.
    /// </summary>
    private const string PendingResetMarker = "normal-reset-pending";

    public string TabsRoot { get; } = Path.GetFullPath(ProfilePaths.FilePath("CEF"));
    /// <summary>
    /// Guards normalContext, normalLeases, both reset flags, disposed, privateContexts and
    /// chromiumPasswordSaving.
    /// </summary>
    private readonly object normalContextGate = new();
    private IRequestContext? normalContext;
    /// <summary>
    /// Number of TabSessions currently handed out on the shared context; it must be zero before
    /// ResetNormalProfileAsync or Dispose will proceed.
    /// </summary>
    private int normalLeases;
    private bool resettingNormalProfile;
    private bool disposed;
    /// <summary>
    /// Weak references let private contexts be collected once their tabs drop them;
    /// LiveContextsLocked prunes the dead entries.
    /// </summary>
    private readonly List<WeakReference<IRequestContext>> privateContexts = new();
    private bool chromiumPasswordSaving = true;
    /// <summary>
    /// Read once at construction, so a reset that failed before this factory existed still blocks
    /// normal tabs until a reset succeeds.
    /// </summary>
    private bool normalProfileNeedsReset = File.Exists(Path.Combine(Path.GetFullPath(ProfilePaths.FilePath("CEF")), PendingResetMarker));
    private static readonly object ownershipGate = new();
    /// <summary>
    /// Only ever grows, so an ID can be handed to Create at most once in a process, even after its
    /// tab is released.
    /// </summary>
    private static readonly HashSet<string> usedSessionIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> activeSessionIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> deletingSessionIds = new(StringComparer.Ordinal);

    public bool ChromiumPasswordSaving
    {
        get { lock (normalContextGate) return chromiumPasswordSaving; }
        // Contexts are gathered under the lock but updated outside it, because
        // ApplyPasswordPreference only queues work on the UI thread; an unchanged value does
        // nothing.
        set
        {
            List<IRequestContext> contexts;
            lock (normalContextGate)
            {
                if (chromiumPasswordSaving == value) return;
                chromiumPasswordSaving = value;
                contexts = LiveContextsLocked();
            }
            foreach (var context in contexts) ApplyPasswordPreference(context, value);
        }
    }

    /// <summary>
    /// Caller must hold normalContextGate; returns the shared context, if any, plus every private
    /// context still alive.
    /// </summary>
    private List<IRequestContext> LiveContextsLocked()
    {
        var contexts = new List<IRequestContext>();
        if (normalContext != null) contexts.Add(normalContext);
        privateContexts.RemoveAll(reference => !reference.TryGetTarget(out _));
        foreach (var reference in privateContexts) if (reference.TryGetTarget(out var context)) contexts.Add(context);
        return contexts;
    }

    /// <summary>
    /// Fire-and-forget on the CEF UI thread with logging off; a context disposed between queueing
    /// and running is skipped, or its dispose-related exception is swallowed.
    /// </summary>
    private static void ApplyPasswordPreference(IRequestContext context, bool enabled)
    {
        Cef.UIThreadTaskFactory.StartNew(() =>
        {
            try { if (!context.IsDisposed) SetChromiumPreferences(context, enabled, false); }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException) { }
        });
    }

    /// <summary>
    /// Both password-manager preferences follow the flag, while card autofill is always turned off.
    /// If CanSetPreference is false, SetPreference is never called and "not settable" is what gets
    /// logged.
    /// </summary>
    private static void SetChromiumPreferences(IRequestContext context, bool passwords, bool log = true)
    {
        void Set(string name, bool value)
        {
            var result = "not settable";
            if ((!context.CanSetPreference(name) || !context.SetPreference(name, value, out result)) && log)
                CrashLog.Write("Chromium preference could not be set", detail: name + ": " + result);
        }
        Set("credentials_enable_service", passwords);
        Set("profile.password_manager_enabled", passwords);
        Set("autofill.credit_card_enabled", false);
    }

    /// <summary>Returns either a volatile private session or the single persistent normal session.</summary>
    public TabSession Create(bool isPrivate, string? sessionId = null)
    {
        if (isPrivate && sessionId != null)
            throw new ArgumentException("A private tab cannot restore a saved session.", nameof(sessionId));
        string id = sessionId == null
            ? Guid.NewGuid().ToString("N")
            : NormalizeSessionId(sessionId);
        // Add runs before the deleting check, so an ID rejected because it is being deleted is
        // still recorded as used for this process.
        lock (ownershipGate)
        {
            if (!usedSessionIds.Add(id) || deletingSessionIds.Contains(id))
                throw new InvalidOperationException("This tab session already has an owner in this application run.");
            // From here on, any exception reaches the catch below, which drops the active mark
            // again.
            activeSessionIds.Add(id);
        }
        try
        {
        if (isPrivate)
        {
            lock (normalContextGate) ObjectDisposedException.ThrowIf(disposed, this);
            // An empty CachePath gives an in-memory context. The handler reads the flag with
            // Volatile.Read because it runs on CEF's callback outside normalContextGate.
            var privateContext = new RequestContext(new RequestContextSettings
                {
                    CachePath = string.Empty,
                    PersistSessionCookies = false
                }, new PreferencesHandler(() => Volatile.Read(ref chromiumPasswordSaving)));
            bool passwords;
            // Registering the context and reading the flag under the same lock means a concurrent
            // setter either finds this context in its list or has already stored the value read
            // here.
            lock (normalContextGate)
            {
                privateContexts.Add(new WeakReference<IRequestContext>(privateContext));
                passwords = chromiumPasswordSaving;
            }
            ApplyPasswordPreference(privateContext, passwords);
            // Nothing is written to disk, so the delete callback has nothing to do and release
            // only drops ownership.
            return new TabSession(id, true, false, null, privateContext, () => ReleaseOwnership(id),
                static () => Task.CompletedTask);
        }
        lock (normalContextGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Normal tabs are refused while a reset runs and while a failed reset is still
            // pending.
            if (resettingNormalProfile || normalProfileNeedsReset)
                throw new InvalidOperationException("The normal browsing profile is being cleared.");
            string directory = GetNormalDirectory();
            if (normalContext == null)
            {
                // Links are checked before and after creation, so one placed along the path while
                // the directory is being created is still refused.
                RejectReparseAncestors(directory);
                Directory.CreateDirectory(directory);
                RejectReparseAncestors(directory);
                normalContext = new RequestContext(new RequestContextSettings
                    {
                        CachePath = directory,
                        PersistSessionCookies = true
                    }, new PreferencesHandler(() => Volatile.Read(ref chromiumPasswordSaving), AmbientBackgroundResources.NormalContextHandler.Initialize));
                ApplyPasswordPreference(normalContext, chromiumPasswordSaving);
            }
            // Every normal tab gets the same context; its delete callback throws because removing
            // shared data from one tab would affect the others.
            normalLeases++;
            return new TabSession(id, false, true, directory, normalContext,
                () => ReleaseNormalLease(id),
                static () => throw new InvalidOperationException("A shared normal profile cannot be deleted by one tab."));
        }
        }
        catch
        {
            // Ownership is released on any failure, such as disposal or a pending reset; the ID
            // stays in usedSessionIds.
            ReleaseOwnership(id);
            throw;
        }
    }

    private void ReleaseNormalLease(string id)
    {
        lock (normalContextGate)
        {
            if (normalLeases <= 0) throw new InvalidOperationException("The normal profile lease count is invalid.");
            normalLeases--;
        }
        ReleaseOwnership(id);
    }

    public async Task FlushNormalCookiesAsync(CancellationToken cancellationToken = default)
    {
        IRequestContext? context;
        lock (normalContextGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // During a reset the context is being disposed, so flushing is skipped rather than
            // reported as an error.
            if (resettingNormalProfile) return;
            context = normalContext;
        }
        if (context != null) await TabSession.FlushContextCookiesAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Detaches the context under the lock so Create refuses normal tabs, disposes it and deletes
    /// the folder on a worker thread, then records the outcome. Example: if all twelve deletion
    /// attempts fail, completed stays false, normalProfileNeedsReset becomes true and the marker is
    /// written with a UTC timestamp.
    /// </summary>
    public async Task ResetNormalProfileAsync()
    {
        IRequestContext? context;
        lock (normalContextGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (normalLeases != 0) throw new InvalidOperationException("Normal tabs still own the browsing profile.");
            if (resettingNormalProfile) throw new InvalidOperationException("The normal browsing profile is already being cleared.");
            resettingNormalProfile = true;
            context = normalContext;
            normalContext = null;
        }

        bool completed = false;
        try
        {
            context?.Dispose();
            // GetNormalDirectory is also the recheck delegate, so every attempt verifies the path
            // before deleting.
            await Task.Run(() => DeleteDirectoryWithRetriesAsync(GetNormalDirectory(), GetNormalDirectory)).ConfigureAwait(false);
            completed = true;
        }
        finally
        {
            lock (normalContextGate)
            {
                resettingNormalProfile = false;
                normalProfileNeedsReset = !completed;
            }
            string marker = Path.Combine(TabsRoot, PendingResetMarker);
            try
            {
                if (completed) File.Delete(marker);
                else File.WriteAllText(marker, DateTimeOffset.UtcNow.ToString("O"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { CrashLog.Write("Clear browsing data marker could not be updated", ex); }
        }
    }

    public void Dispose()
    {
        lock (normalContextGate)
        {
            if (disposed) return;
            // Throws while normal leases remain; private contexts are not disposed here.
            if (normalLeases != 0) throw new InvalidOperationException("Normal tabs still own the browsing profile.");
            normalContext?.Dispose();
            normalContext = null;
            disposed = true;
        }
    }

    private void ReleaseOwnership(string id)
    {
        lock (ownershipGate) activeSessionIds.Remove(id);
    }

    /// <summary>
    /// Scans both folder layouts and returns sorted, distinct IDs that are neither active nor being
    /// deleted. Example: "Tab_" plus 32 hex digits yields those digits in lowercase, while "Normal"
    /// and the legacy "Tabs" folder are skipped by the prefix test.
    /// </summary>
    public IReadOnlyList<string> ListRetainedSessionIds()
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        (string Root, bool Legacy)[] roots =
        [
            (TabsRoot, false),
            (Path.Combine(TabsRoot, "Tabs"), true)
        ];
        foreach (var (root, legacy) in roots)
        {
            RejectReparseAncestors(root);
            if (!Directory.Exists(root)) continue;
            foreach (string directory in Directory.EnumerateDirectories(root))
            {
                string name = Path.GetFileName(directory);
                if (!legacy)
                {
                    if (!name.StartsWith(TabProfilePrefix, StringComparison.Ordinal)) continue;
                    name = name[TabProfilePrefix.Length..];
                }
                if (!Guid.TryParseExact(name, "N", out var id)) continue;
                string normalized = id.ToString("N");
                lock (ownershipGate)
                {
                    // An early check skips owned IDs before the path and tree walk; the same test
                    // is repeated before adding, because ownership can change during that walk.
                    if (activeSessionIds.Contains(normalized) || deletingSessionIds.Contains(normalized)) continue;
                }
                // Any folder that does not resolve to the computed owned path aborts the whole
                // listing instead of being skipped.
                if (!string.Equals(Path.GetFullPath(directory), GetOwnedDirectory(normalized, legacy), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("A retained tab profile is outside the owned session directory.");
                RejectReparseAncestors(directory);
                RejectReparseTree(directory);
                lock (ownershipGate)
                    if (!activeSessionIds.Contains(normalized) && !deletingSessionIds.Contains(normalized)) result.Add(normalized);
            }
        }
        var ordered = result.ToList();
        ordered.Sort(StringComparer.Ordinal);
        return ordered;
    }

    /// <summary>
    /// Claims the ID as deleting, so Create and the listing ignore it, then removes both the
    /// prefixed and the legacy folder; the claim is released even when deletion fails.
    /// </summary>
    public async Task DeleteRetainedSessionAsync(string sessionId)
    {
        string id = NormalizeSessionId(sessionId);
        lock (ownershipGate)
        {
            if (activeSessionIds.Contains(id)) throw new InvalidOperationException("A live tab still owns this session.");
            if (!deletingSessionIds.Add(id)) throw new InvalidOperationException("This tab session is already being deleted.");
        }
        try
        {
            await Task.Run(async () =>
            {
                await DeleteWithRetriesAsync(id, false).ConfigureAwait(false);
                await DeleteWithRetriesAsync(id, true).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
        finally { lock (ownershipGate) deletingSessionIds.Remove(id); }
    }

    /// <summary>
    /// Accepts only 32 hex digits without separators and returns Guid's lowercase N form, so IDs
    /// that differ only in case map to one key.
    /// </summary>
    internal static string NormalizeSessionId(string sessionId)
    {
        if (!Guid.TryParseExact(sessionId, "N", out var id))
            throw new ArgumentException("A session ID must be a GUID in N format.", nameof(sessionId));
        return id.ToString("N");
    }

    /// <summary>
    /// Verifies that the result is a direct child of the chosen root with exactly the expected name
    /// before anyone deletes it.
    /// </summary>
    private string GetOwnedDirectory(string id, bool legacy = false)
    {
        string normalized = NormalizeSessionId(id);
        string root = legacy ? Path.Combine(TabsRoot, "Tabs") : TabsRoot;
        string name = legacy ? normalized : TabProfilePrefix + normalized;
        string path = Path.GetFullPath(Path.Combine(root, name));
        string expectedPrefix = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetDirectoryName(path), root, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(path), name, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The tab profile is outside the owned session directory.");
        }
        return path;
    }

    private string GetNormalDirectory()
    {
        string normal = Path.GetFullPath(Path.Combine(TabsRoot, "Normal"));
        if (!string.Equals(Path.GetDirectoryName(normal), TabsRoot, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(normal), "Normal", StringComparison.Ordinal))
            throw new InvalidOperationException("The normal profile is outside the owned CEF directory.");
        return normal;
    }

    private Task DeleteWithRetriesAsync(string id, bool legacy = false)
        => DeleteDirectoryWithRetriesAsync(GetOwnedDirectory(id, legacy), () => GetOwnedDirectory(id, legacy));

    internal static void PrepareEngineStartup(string cefRoot)
    {
        // Every app-launched profile starts fresh: the last used profile is
        // reset to Default and saved Chromium sessions are removed.
        string localState = Path.Combine(cefRoot, "Local State");
        try
        {
            if (File.Exists(localState) &&
                System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(localState))
                    is System.Text.Json.Nodes.JsonObject state &&
                state["profile"] is System.Text.Json.Nodes.JsonObject profile)
            {
                bool changed = false;
                // Only a string value other than "Default" is rewritten; other kinds of value are
                // left untouched.
                if (profile["last_used"] is System.Text.Json.Nodes.JsonValue last &&
                    last.GetValueKind() == JsonValueKind.String && (string?)last != "Default")
                { profile["last_used"] = "Default"; changed = true; }
                if (profile["last_active_profiles"] is System.Text.Json.Nodes.JsonArray active &&
                    active.Count > 0) { active.Clear(); changed = true; }
                if (changed)
                {
                    // The new JSON is written to a side file and then moved over Local State, so
                    // the file is replaced as a whole.
                    string next = localState + ".lorrolix-tmp";
                    File.WriteAllText(next, state.ToJsonString());
                    File.Move(next, localState, overwrite: true);
                }
            }
        }
        catch (Exception ex) { CrashLog.Write("Chromium startup profile could not be reset", ex); }
        foreach (string profileName in new[] { "Default", "Normal" })
        {
            string profile = Path.Combine(cefRoot, profileName, "Sessions");
            try { if (Directory.Exists(profile)) Directory.Delete(profile, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { CrashLog.Write("Chromium session files could not be removed", ex); }
        }
        // Finishes an interrupted reset synchronously. The marker is deleted only after deletion
        // succeeds; otherwise it stays and the factory keeps normal tabs blocked.
        string markerPath = Path.Combine(cefRoot, PendingResetMarker);
        if (!File.Exists(markerPath)) return;
        string normal = Path.GetFullPath(Path.Combine(cefRoot, "Normal"));
        try
        {
            DeleteDirectoryWithRetriesAsync(normal, () => normal).GetAwaiter().GetResult();
            File.Delete(markerPath);
            CrashLog.Write("Clear browsing data finished at start");
        }
        catch (Exception ex) { CrashLog.Write("Clear browsing data could not finish at start", ex); }
    }

    /// <summary>
    /// Makes up to 12 attempts. A changed path or a reparse point throws InvalidOperationException,
    /// which is not retried; I/O and access errors are. Waits double from 100 ms up to a cap of
    /// 1000 ms (100, 200, 400, 800, then 1000), which totals 8.5 s before the final IOException.
    /// </summary>
    private static async Task DeleteDirectoryWithRetriesAsync(string directory, Func<string> checkedDirectory)
    {
        for (int attempt = 0; attempt < 12; attempt++)
        {
            try
            {
                if (!string.Equals(directory, checkedDirectory(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The tab profile path changed before deletion.");
                RejectReparseAncestors(directory);
                // A missing directory counts as done; a plain file at that path is an error and is
                // retried.
                if (!Directory.Exists(directory))
                {
                    if (File.Exists(directory)) throw new IOException("The owned tab profile path is no longer a directory.");
                    break;
                }
                RejectReparseTree(directory);
                DeleteTree(directory);
                // A directory that reappears after DeleteTree is treated as a retryable I/O
                // failure.
                if (Directory.Exists(directory))
                    throw new IOException("Chromium recreated the tab profile while it was being removed.");
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt == 11) throw new IOException("The tab's data could not be completely removed. Retry after Chromium releases its files.", ex);
                await Task.Delay(Math.Min(1000, 100 * (1 << Math.Min(attempt, 4)))).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Walks from the path up to the drive root; components that do not exist yet are skipped, so
    /// it also works before creation.
    /// </summary>
    private static void RejectReparseAncestors(string path)
    {
        for (var current = new DirectoryInfo(path); current != null; current = current.Parent)
        {
            try { RejectReparsePoint(current.FullName, File.GetAttributes(current.FullName)); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Checks the whole tree before deleting; the check throws at a link before it can descend into
    /// it.
    /// </summary>
    private static void RejectReparseTree(string directory)
    {
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(entry);
            RejectReparsePoint(entry, attributes);
            if ((attributes & FileAttributes.Directory) != 0) RejectReparseTree(entry);
        }
    }

    /// <summary>
    /// Deletes bottom-up and rechecks every entry, so a link swapped in after RejectReparseTree is
    /// refused, never followed. The final non-recursive delete fails if anything was added
    /// meanwhile.
    /// </summary>
    private static void DeleteTree(string directory)
    {
        RejectReparsePoint(directory, File.GetAttributes(directory));
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(entry);
            RejectReparsePoint(entry, attributes);
            if ((attributes & FileAttributes.Directory) != 0) DeleteTree(entry);
            else File.Delete(entry);
        }
        Directory.Delete(directory, false);
    }

    private static void RejectReparsePoint(string path, FileAttributes attributes)
    {
        if ((attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Refusing to use a linked tab profile path: " + path);
    }
    internal sealed class PreferencesHandler(Func<bool> passwords, Action<IRequestContext>? initialized = null)
        : CefSharp.Handler.RequestContextHandler
    {
        /// <summary>
        /// The optional callback runs first, then preferences are applied with the current flag and
        /// logging on; any exception is logged instead of being thrown into CEF.
        /// </summary>
        protected override void OnRequestContextInitialized(IRequestContext requestContext)
        {
            initialized?.Invoke(requestContext);
            try { SetChromiumPreferences(requestContext, passwords(), true); }
            catch (Exception ex) { CrashLog.Write("Chromium preferences could not be set", ex); }
        }
    }
}

/// <summary>
/// Stores tab skin media under Mods/TabSkins, reusing ToolbarIconStore for saving and resolving
/// files.
/// </summary>
internal static class TabSkinStore
{
    internal static string DirectoryPath => ProfilePaths.FilePath("Mods", "TabSkins");

    internal static string ImportImage(string source)
        => ToolbarIconStore.ImportImage(source, DirectoryPath);

    internal static Uri? ResolveImage(string? name) => ToolbarIconStore.ResolveIn(DirectoryPath, name, "png");
    internal static Uri? ResolveVideo(string? name) => ToolbarIconStore.ResolveIn(DirectoryPath, name, "mp4");

    internal static async Task<TabSkinOptions> ImportVideoAsync(
        string source, IProgress<string> progress, CancellationToken cancellation)
    {
        var file = new FileInfo(source);
        // 20 MiB, which is 20,971,520 bytes; an empty file, a larger file, a link or a non-.mp4
        // extension is rejected.
        const long limit = 20L * 1024 * 1024;
        if (!file.Exists || file.Length <= 0 || file.Length > limit
            || (file.Attributes & FileAttributes.ReparsePoint) != 0
            || !Path.GetExtension(source).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Choose a regular local MP4 up to 20 MiB and 10 seconds.");
        }
        ModsMediaStore.RejectLinkedAncestors(file.DirectoryName);
        // Each import gets its own staging folder named by a new GUID, so concurrent imports do
        // not share files.
        string staging = ProfilePaths.FilePath("Mods", "TabImport", Guid.NewGuid().ToString("N"));
        ProfilePaths.AssertNoLinks(staging);
        Directory.CreateDirectory(staging);
        string video = Path.Combine(staging, "clip.mp4");
        string poster = Path.Combine(staging, "poster.png");
        try
        {
            await ModsVideoConverter.ConvertTabSkinAsync(source, video, poster, progress, cancellation);
            // Cancellation is checked once more before anything is saved into the skin folder.
            cancellation.ThrowIfCancellationRequested();
            string videoName = ToolbarIconStore.Save(DirectoryPath,
                await File.ReadAllBytesAsync(video, cancellation), ".mp4");
            string posterName = ToolbarIconStore.Save(DirectoryPath,
                await File.ReadAllBytesAsync(poster, cancellation), ".png");
            return new TabSkinOptions(posterName, videoName, 0.65);
        }
        finally
        {
            // Only the two expected files are removed, then the folder with a non-recursive
            // delete, which fails if anything else was left inside.
            foreach (string file2 in new[] { video, poster })
                if (File.Exists(file2)) File.Delete(file2);
            Directory.Delete(staging);
        }
    }
}
