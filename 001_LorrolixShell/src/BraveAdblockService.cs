/*
 * Loads a manifest of filter lists and a scriptlet resource file from the application's asset
 * folder and checks each one against its SHA-256 checksum. It uses a verified per-list cache from
 * the profile instead of the bundled lists when that cache matches the manifest, then builds a
 * native matching engine. A background loop waits for initialization and keeps trying automatic
 * refreshes. Each refresh downloads every list over HTTPS from approved hosts, preprocesses it,
 * builds a new engine, persists the cache and swaps the engine in. One lock guards the engine,
 * status and timestamps, a semaphore allows one refresh at a time, and queries fail open to empty
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Lorrolix.Shell;

internal sealed class BraveAdblockService : IDisposable
{
    /// <summary>
    /// Byte limit for one list: 16 * 1024 * 1024 = 16,777,216. It is checked against the file size,
    /// the download stream and the cached text.
    /// </summary>
    private const int MaximumListBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Limit for the manifest, the resources file and the legacy cache file, and for the summed
    /// UTF-8 size of a refreshed bundle.
    /// </summary>
    private const int MaximumBundleBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Guards native, status, lastUpdated, lastAutomaticAttempt and disposed. Native calls are made
    /// while holding it, so Replace and Dispose cannot release an engine in the middle of a query.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Lets only one refresh run at a time, so manual and automatic runs never download or write
    /// the cache together.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    /// <summary>
    /// Cancelled only in Dispose. It is linked into every refresh timeout and into the monitor's
    /// delay.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    private readonly string bundleDirectory = Path.Combine(AppContext.BaseDirectory, "assets", "adblock");
    /// <summary>
    /// Legacy single-file cache path. Its directory also holds the per-list "filter-cache" folder.
    /// </summary>
    private readonly string cachePath = ProfilePaths.FilePath("Shield", "filter-cache.json");
    private readonly HttpClient http;
    /// <summary>
    /// Null until the first successful Replace and again after Dispose. Every query treats null as
    /// having no engine.
    /// </summary>
    private BraveNativeEngine? native;
    private BundleManifest? manifest;
    /// <summary>
    /// Cloned resource array from startup, reused as raw text by every engine rebuild.
    /// </summary>
    private JsonElement resources;
    private bool disposed;
    private string status = "Loading Brave filter engine…";
    private DateTimeOffset? lastUpdated;
    /// <summary>
    /// Stopwatch timestamp, so changes to the wall clock do not affect the 15-minute spacing
    /// between automatic attempts.
    /// </summary>
    private long? lastAutomaticAttempt;
    /// <summary>
    /// The same options serialize the manifest for Fingerprint, so changing them changes every
    /// fingerprint and makes existing caches stop matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    internal BraveAdblockService()
    {
        // AllowAutoRedirect is disabled below: every redirect and source is checked here.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            // Per-request cap. A refresh also applies its own 30-second token for each list and a
            // 3-minute limit for the whole run.
            Timeout = TimeSpan.FromSeconds(30)
        };
        // Unsubscribed in Dispose.
        SystemEvents.TimeChanged += SystemClockChanged;
        // Runs on the thread pool. Refreshes and the monitor await this task before they read
        // manifest.
        Initialization = Task.Run(Initialize);
        // Not awaited; the monitor catches and logs its own exceptions.
        _ = MonitorRulesAsync();
    }

    internal Task Initialization { get; }
    internal bool IsReady { get { lock (gate) return native is not null && !disposed; } }
    internal string StatusText { get { lock (gate) return status; } }
    internal DateTimeOffset? LastUpdatedUtc { get { lock (gate) return lastUpdated; } }
    internal event Action? StatusChanged;

    private static void SystemClockChanged(object? sender, EventArgs e)
    {
        // Schedule checks compare against the local-calendar day. Cached schedule data must not leak across host clock changes.
        TimeZoneInfo.ClearCachedData();
    }

    /// <summary>
    /// Any exception leaves native null and puts the error into the status, so queries keep
    /// returning empty results.
    /// </summary>
    private void Initialize()
    {
        StartupTrace.Mark("shield: init start");
        try
        {
            var bundle = JsonSerializer.Deserialize<BundleManifest>(
                ReadBounded(Path.Combine(bundleDirectory, "manifest.json"), MaximumBundleBytes), Json)
                ?? throw new InvalidDataException("Missing filter manifest.");
            // Accepts only schema 1 with between 1 and 80 lists.
            if (bundle.SchemaVersion != 1 || bundle.Lists.Length is 0 or > 80) throw new InvalidDataException("Unsupported filter manifest.");
            var texts = bundle.Lists.Select(list =>
            {
                if (list.PermissionMask > 3) throw new InvalidDataException("Unsupported trusted-list permission.");
                var text = ReadBounded(BundledFile(list.FileName), MaximumListBytes);
                VerifyHash(text, list.Sha256);
                // Once VerifyHash has passed, this recomputed hash equals the expected one, stored
                // in lowercase.
                return new CachedList { Id = list.Id, Text = text, Sha256 = Hash(text) };
            }).ToArray();
            var resourceText = ReadBounded(BundledFile(bundle.Resources.FileName), MaximumBundleBytes);
            VerifyHash(resourceText, bundle.Resources.Sha256);
            using var document = JsonDocument.Parse(resourceText);
            if (document.RootElement.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Invalid scriptlet resources.");
            // Clone detaches the element from the document, which is disposed when the try block
            // ends.
            resources = document.RootElement.Clone();

            manifest = bundle;
            // If BundledAtUtc cannot be parsed, the current time is used instead, so the bundled
            // lists count as freshly updated for scheduling.
            var updated = DateTimeOffset.TryParse(bundle.BundledAtUtc, out var parsed) ? parsed : DateTimeOffset.UtcNow;
            // A verified user update is allowed to replace the bundled seed for the same list URLs.
            try
            {
                // Returns null when there is no cache or it belongs to another manifest. A
                // checksum or size failure throws, which is logged here, and the bundled lists are
                // kept.
                var cache = ReadCache(bundle);
                if (cache is not null)
                {
                    texts = cache.Lists;
                    updated = cache.UpdatedAtUtc;
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write("Shield filter cache ignored; using bundled rules", ex);
            }
            StartupTrace.Mark("shield: engine build start");
            // The engine is built outside the lock, so queries keep running on the old engine
            // during construction.
            var engine = Build(bundle, texts);
            StartupTrace.Mark("shield: engine build done");
            // False means Dispose happened first. Replace has then already disposed the new
            // engine.
            if (Replace(engine, updated))
            {
                // Opaque text/cache reference can reside in the managed large-object heap for the shell's process lifetime.
                // Dropping them after successful activation creates a one-time privacy/resource win without weakening the active engine.
                texts = [];
                ReleaseStartupMemory();
            }
        }
        catch (Exception ex)
        {
            SetStatus("Brave engine unavailable; limited host protection only. " + ex.Message);
            CrashLog.Write("Brave engine initialization failed", ex);
        }
    }

    private async Task MonitorRulesAsync()
    {
        // Prebuilt filter data must not outlive its replacement threshold. This loop makes the threshold apply while open,
        // including carrying forward a slot missed during sleep, without requiring a launch or user poll.
        try
        {
            await Initialization.ConfigureAwait(false);
            do
            {
                // The first pass runs right after initialization, but AutomaticRefreshDue may skip
                // it.
                try { await RefreshCoreAsync(automatic: true).ConfigureAwait(false); }
                catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { return; }
                catch (Exception) { /* RefreshCoreAsync retains the old engine and logs its status. */ }

                // A cancelled delay throws OperationCanceledException, which the outer catch turns
                // into a quiet exit.
                var delay = ShieldUpdateSchedule.NextCheckDelay(DateTimeOffset.UtcNow, TimeZoneInfo.Local);
                await Task.Delay(delay, shutdown.Token).ConfigureAwait(false);
            } while (!shutdown.IsCancellationRequested);
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
        catch (Exception ex)
        {
            CrashLog.Write("Automatic Shield update monitor failed", ex);
        }
    }

    internal Task RefreshAsync() => RefreshCoreAsync(automatic: false);

    private async Task RefreshCoreAsync(bool automatic)
    {
        await Initialization.ConfigureAwait(false);
        // Cheap check before queuing on the semaphore. It is repeated inside because a refresh
        // that just finished may have made this one unnecessary.
        if (automatic && !AutomaticRefreshDue()) return;
        // If shutdown cancels the wait, the exception is raised before the try block, so the
        // semaphore that was never taken is not released.
        await refreshGate.WaitAsync(shutdown.Token).ConfigureAwait(false);
        try
        {
            if (automatic)
            {
                if (!AutomaticRefreshDue()) return;
                // Record attempts even when the source is unavailable. Shield must not retry tens of megabytes of
                // lists every monitor interval during an outage; the normal daily threshold provides the cadence.
                lock (gate) lastAutomaticAttempt = Stopwatch.GetTimestamp();
            }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
            timeout.CancelAfter(TimeSpan.FromMinutes(3));
            var token = timeout.Token;
            // Null only when Initialize failed before it could assign the manifest.
            var current = manifest ?? throw new InvalidOperationException("Bundled filters could not be loaded. Rebuild Lorrolix.");
            SetStatus("Updating Brave filter lists…");
            var texts = new List<CachedList>();
            foreach (var source in current.Lists)
            {
                using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                requestTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                var requestToken = requestTimeout.Token;
                // The same check is passed as a callback to TrustedFilterDownload together with
                // the first URL.
                var url = TrustedSource(source.Url);
                using var response = await TrustedFilterDownload.SendAsync(http, url, TrustedSource, requestToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // Checks the final request URI again, after any redirects.
                TrustedSource(response.RequestMessage?.RequestUri?.AbsoluteUri ?? source.Url);
                // Header check for an early rejection only. The streamed byte count below enforces
                // the limit when the header is missing or wrong.
                if (response.Content.Headers.ContentLength is > MaximumListBytes) throw new InvalidDataException("Oversized filter download.");
                await using var input = await response.Content.ReadAsStreamAsync(requestToken).ConfigureAwait(false);
                using var output = new MemoryStream();
                var buffer = new byte[32 * 1024];
                int read;
                while ((read = await input.ReadAsync(buffer, requestToken).ConfigureAwait(false)) != 0)
                {
                    // Example: 16,760,000 bytes buffered plus a 32,768-byte read makes 16,792,768,
                    // which is above 16,777,216, so the download is rejected.
                    if (output.Length + read > MaximumListBytes) throw new InvalidDataException("Oversized filter download.");
                    output.Write(buffer, 0, read);
                }
                // A strict decoder throws on invalid UTF-8, and a leading byte-order mark is
                // removed.
                var downloaded = new UTF8Encoding(false, true).GetString(output.ToArray()).TrimStart('\uFEFF');
                // Only the first 300 characters are searched for HTML markers.
                if (string.IsNullOrWhiteSpace(downloaded) || downloaded.AsSpan(0, Math.Min(300, downloaded.Length))
                    .Contains("<html".AsSpan(), StringComparison.OrdinalIgnoreCase)
                    || downloaded.AsSpan(0, Math.Min(300, downloaded.Length)).Contains("<!doctype".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The source returned a page instead of a filter list.");
                // The hash is taken after preprocessing. That hash goes into the cache index and
                // is verified on the next startup.
                downloaded = FilterPreprocessor.Apply(downloaded, current.EnabledConditions, current.DisabledConditions);
                texts.Add(new CachedList { Id = source.Id, Text = downloaded, Sha256 = Hash(downloaded) });
            }
            var cache = new CachedBundle
            {
                BundleFingerprint = Fingerprint(current),
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                Lists = texts.ToArray()
            };
            // Cancellation at shutdown stops the build from starting.
            var engine = await Task.Run(() => Build(current, cache.Lists), shutdown.Token).ConfigureAwait(false);
            try
            {
                // Checked after the build and before writing. If it throws, the finally block
                // disposes the unused engine.
                if (cache.Lists.Sum(list => (long)Encoding.UTF8.GetByteCount(list.Text)) > MaximumBundleBytes)
                    throw new InvalidDataException("Oversized filter bundle.");
                shutdown.Token.ThrowIfCancellationRequested();
                WriteCache(cache);
                // Setting engine to null once the service owns it keeps the finally block from
                // disposing the active engine.
                if (Replace(engine, cache.UpdatedAtUtc)) engine = null;
            }
            finally { engine?.Dispose(); }
            ReleaseStartupMemory();
        }
        catch (Exception ex)
        {
            // During shutdown no status or log is written. The exception is always rethrown, so
            // manual callers see it and the monitor swallows it.
            if (!shutdown.IsCancellationRequested)
            {
                SetStatus((IsReady ? "Brave engine active; update failed. Previous filters kept. " : "Brave engine unavailable. ") + ex.Message);
                CrashLog.Write("Shield rule refresh failed", ex);
            }
            throw;
        }
        finally { refreshGate.Release(); }
    }

    /// <summary>
    /// Example: an attempt 10 minutes ago blocks another one even when the schedule is due and the
    /// network is up.
    /// </summary>
    private bool AutomaticRefreshDue()
    {
        lock (gate) return !disposed && native is not null && NetworkInterface.GetIsNetworkAvailable() &&
            ShieldUpdateSchedule.IsDue(lastUpdated, DateTimeOffset.UtcNow, TimeZoneInfo.Local) &&
            (lastAutomaticAttempt is null || Stopwatch.GetElapsedTime(lastAutomaticAttempt.Value) >= TimeSpan.FromMinutes(15));
    }

    /// <summary>
    /// Engine inputs follow the manifest's list order. Single throws if a list id is missing from
    /// texts or appears twice.
    /// </summary>
    private BraveNativeEngine Build(BundleManifest bundle, CachedList[] texts) =>
        BraveNativeEngine.Create(bundle.Lists.Select(list => (
            texts.Single(item => item.Id == list.Id).Text,
            list.PermissionMask)).ToArray(), resources.GetRawText());

    private bool Replace(BraveNativeEngine engine, DateTimeOffset updated)
    {
        // The previous engine is disposed after the lock is released. No query can still be using
        // it, because queries call the engine only while holding the lock.
        BraveNativeEngine? previous;
        lock (gate)
        {
            if (disposed) { engine.Dispose(); return false; }
            previous = native;
            native = engine;
            lastUpdated = updated;
            // Falls back to the built-in version text if the manifest is null.
            status = $"Brave adblock-rust {manifest?.EngineVersion ?? "0.13.3"} · {manifest?.Lists.Length} filter sources · " +
                $"{updated.ToLocalTime():g}";
        }
        previous?.Dispose();
        Notify();
        return true;
    }

    /// <summary>
    /// Fails open: no engine or a native exception produces a default NetworkDecision.
    /// </summary>
    internal NetworkDecision Check(string url, string sourceUrl, string requestType, string method)
    {
        lock (gate)
        {
            if (native is null || disposed) return new NetworkDecision();
            try { return native.Check(url, sourceUrl, requestType, method); }
            catch (Exception ex) { Trace.TraceWarning("Shield match failed open: {0}", ex.Message); return new NetworkDecision(); }
        }
    }

    /// <summary>
    /// Same fail-open rule as Check, returning empty cosmetic rules.
    /// </summary>
    internal CosmeticRules GetCosmetics(string url)
    {
        lock (gate)
        {
            if (native is null || disposed) return new CosmeticRules();
            try { return native.Cosmetics(url); }
            catch (Exception ex) { Trace.TraceWarning("Shield cosmetics failed open: {0}", ex.Message); return new CosmeticRules(); }
        }
    }

    /// <summary>
    /// Same fail-open rule, returning an empty selector array.
    /// </summary>
    internal string[] GetSelectors(string[] classes, string[] ids, string[] exceptions)
    {
        lock (gate)
        {
            if (native is null || disposed) return [];
            try { return native.Selectors(classes, ids, exceptions); }
            catch (Exception ex) { Trace.TraceWarning("Shield generic selectors failed open: {0}", ex.Message); return []; }
        }
    }

    /// <summary>
    /// After Dispose the method returns inside the lock, so observers are not notified.
    /// </summary>
    private void SetStatus(string value) { lock (gate) { if (disposed) return; status = value; } Notify(); }
    /// <summary>
    /// Called outside the lock. An exception from an observer is traced and not rethrown.
    /// </summary>
    private void Notify()
    {
        try { StatusChanged?.Invoke(); }
        catch (Exception ex) { Trace.TraceError("Shield status observer failed: {0}", ex); }
    }
    /// <summary>
    /// Rejects names that contain a path. For example, "../x.txt" becomes "x.txt" in GetFileName,
    /// which differs from the input, so it throws.
    /// </summary>
    private string BundledFile(string fileName)
    {
        if (string.IsNullOrEmpty(fileName) || Path.GetFileName(fileName) != fileName)
            throw new InvalidDataException("Invalid bundled filter filename.");
        return Path.Combine(bundleDirectory, fileName);
    }
    /// <summary>
    /// Compares the file length in bytes with the limit before reading. The strict decoder throws
    /// on invalid UTF-8.
    /// </summary>
    private static string ReadBounded(string path, int limit)
    {
        if (new FileInfo(path).Length > limit) throw new InvalidDataException("Oversized filter asset.");
        return File.ReadAllText(path, new UTF8Encoding(false, true));
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the text's UTF-8 bytes.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    private static void VerifyHash(string text, string expected)
    {
        if (!Hash(text).Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Filter checksum mismatch.");
    }
    /// <summary>
    /// Covers the whole serialized manifest, so any change to it makes existing caches stop
    /// matching.
    /// </summary>
    private static string Fingerprint(BundleManifest bundle) =>
        Hash(JsonSerializer.Serialize(bundle, Json));

    private string CacheDirectory => Path.Combine(Path.GetDirectoryName(cachePath)!, "filter-cache");
    private string CacheIndexPath => Path.Combine(CacheDirectory, "index.json");
    private string CacheFile(string id)
    {
        // Ids must be plain file names, since each becomes "<id>.txt" inside the cache folder.
        if (string.IsNullOrEmpty(id) || Path.GetFileName(id) != id || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException("Invalid filter list id.");
        return Path.Combine(CacheDirectory, id + ".txt");
    }

    private CachedBundle? ReadCache(BundleManifest loaded)
    {
        // Current cache format: one approved text file per list, an index written only after all list files
        // are atomically in place. A verified cache from this updater version can migrate automatically.
        if (File.Exists(CacheIndexPath))
        {
            // Once the per-list index exists, any leftover legacy file is deleted.
            if (File.Exists(cachePath)) File.Delete(cachePath);
            var index = JsonSerializer.Deserialize<CacheIndex>(ReadBounded(CacheIndexPath, 1_024 * 1024), Json);
            // A null index, a different fingerprint or a different list count returns null, and
            // the bundled lists are used.
            if (index is null || index.BundleFingerprint != Fingerprint(loaded) || index.Lists.Length != loaded.Lists.Length) return null;
            var lists = loaded.Lists.Select(list =>
            {
                // Single throws on a missing or duplicated id. Initialize catches this and falls
                // back to the bundled lists.
                var entry = index.Lists.Single(item => item.Id == list.Id);
                var text = ReadBounded(CacheFile(list.Id), MaximumListBytes);
                VerifyHash(text, entry.Sha256);
                return new CachedList { Id = list.Id, Text = text, Sha256 = entry.Sha256 };
            }).ToArray();
            return new CachedBundle
            {
                BundleFingerprint = index.BundleFingerprint,
                UpdatedAtUtc = index.UpdatedAtUtc,
                Lists = lists
            };
        }
        // One-time migration: verify the legacy bundle, then rewrite it as per-list files atomically.
        if (!File.Exists(cachePath)) return null;
        // Legacy format: one JSON file holding the full text of every list.
        var legacy = JsonSerializer.Deserialize<CachedBundle>(ReadBounded(cachePath, MaximumBundleBytes), Json);
        if (legacy is null || legacy.BundleFingerprint != Fingerprint(loaded) || legacy.Lists.Length != loaded.Lists.Length) return null;
        foreach (var list in loaded.Lists)
        {
            var cached = legacy.Lists.Single(item => item.Id == list.Id);
            if (Encoding.UTF8.GetByteCount(cached.Text) > MaximumListBytes) throw new InvalidDataException("Oversized cached list.");
            VerifyHash(cached.Text, cached.Sha256);
        }
        // Rewrites the legacy cache as per-list files. WriteCache deletes the legacy file at the
        // end.
        WriteCache(legacy);
        return legacy;
    }

    private sealed class CacheIndex
    {
        public string BundleFingerprint { get; set; } = "";
        public DateTimeOffset UpdatedAtUtc { get; set; }
        public CacheEntry[] Lists { get; set; } = [];
    }
    private sealed class CacheEntry { public string Id { get; set; } = ""; public string Sha256 { get; set; } = ""; }

    private void WriteCache(CachedBundle cache)
    {
        Directory.CreateDirectory(CacheDirectory);
        // List text files are replaced atomically before the index. Startup never trusts an index entry unless
        // its checksum also verifies, so a crash can only reduce update freshness, not activate partial data.
        foreach (var list in cache.Lists) WriteAtomic(CacheFile(list.Id), list.Text);
        var index = new CacheIndex
        {
            BundleFingerprint = cache.BundleFingerprint,
            UpdatedAtUtc = cache.UpdatedAtUtc,
            Lists = cache.Lists.Select(list => new CacheEntry { Id = list.Id, Sha256 = list.Sha256 }).ToArray()
        };
        // Written last, so the index never names list files that are not yet in place.
        WriteAtomic(CacheIndexPath, JsonSerializer.Serialize(index, Json));
        if (File.Exists(cachePath)) File.Delete(cachePath);
    }
    /// <summary>
    /// The GUID gives each call its own temporary name. The finally block deletes the temporary
    /// file only when the move did not happen.
    /// </summary>
    private static void WriteAtomic(string path, string text)
    {
        var replacement = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(replacement, text, new UTF8Encoding(false));
            File.Move(replacement, path, overwrite: true);
        }
        finally { if (File.Exists(replacement)) File.Delete(replacement); }
    }

    /// <summary>
    /// Read from manifest.json. Its serialized form is the input to Fingerprint.
    /// </summary>
    private sealed class BundleManifest
    {
        public int SchemaVersion { get; set; }
        public string EngineVersion { get; set; } = "0.13.3";
        public string BundledAtUtc { get; set; } = "";
        public FilterSource[] Lists { get; set; } = [];
        public ResourceSource Resources { get; set; } = new();
        public string[] EnabledConditions { get; set; } = [];
        public string[] DisabledConditions { get; set; } = [];
    }
    /// <summary>
    /// PermissionMask must be 0 to 3 and is passed to the engine unchanged.
    /// </summary>
    private sealed class FilterSource { public string Id { get; set; } = ""; public string FileName { get; set; } = ""; public string Url { get; set; } = ""; public string Sha256 { get; set; } = ""; public byte PermissionMask { get; set; } }
    private sealed class ResourceSource { public string FileName { get; set; } = "resources.json"; public string Sha256 { get; set; } = ""; }
    private sealed class CachedList { public string Id { get; set; } = ""; public string Text { get; set; } = ""; public string Sha256 { get; set; } = ""; }
    private sealed class CachedBundle
    {
        public string BundleFingerprint { get; set; } = "";
        public DateTimeOffset UpdatedAtUtc { get; set; }
        public CachedList[] Lists { get; set; } = [];
    }
    /// <summary>
    /// Runs a blocking, compacting, aggressive full collection 20 seconds later.
    /// OnlyOnRanToCompletion skips it if shutdown cancels the delay first.
    /// </summary>
    private void ReleaseStartupMemory() =>
        Task.Delay(TimeSpan.FromSeconds(20), shutdown.Token).ContinueWith(_ =>
        {
            GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        }, TaskContinuationOptions.OnlyOnRanToCompletion);
    private Uri TrustedSource(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(uri.UserInfo) || !uri.IsDefaultPort || manifest is null ||
            !manifest.Lists.Any(list => Uri.TryCreate(list.Url, UriKind.Absolute, out var allowed) &&
                allowed.Scheme == Uri.UriSchemeHttps && allowed.IdnHost == uri.IdnHost)) throw new InvalidDataException("Unapproved filter download source.");
        return uri;
    }

    /// <summary>
    /// The engine is disposed under the lock so that no query is using it at that moment.
    /// Cancelling shutdown afterwards stops the monitor and any refresh in progress.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            native?.Dispose();
            native = null;
        }
        SystemEvents.TimeChanged -= SystemClockChanged;
        shutdown.Cancel();
        http.Dispose();
    }
}
