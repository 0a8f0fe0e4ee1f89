/*
 * Fetches a release feed over public HTTPS with size, redirect and time limits, checks the JSON
 * document against strict bounds, and can save it to a profile cache file that serves as the
 * offline fallback. CheckAsync drives the flow: it checks the URL, downloads a bounded body,
 * deserializes it and runs Validate, then runs SaveCache on a worker thread and checks the owner a
 * final time before choosing Available or Current. Unsafe or malformed data becomes Invalid.
 * Network errors and timeouts become Offline, with any readable cache. Caller cancellation
 * propagates. Per-session generation objects in documentGenerations, guarded by cacheCommitGate,
 * let RetireDocument stop a pending cache write or result for that session.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Lorrolix.Shell;

internal sealed class ReleaseFeedClient : IReleaseFeedClient
{
    /// <summary>
    /// Removes the session's generation and marks it retired under cacheCommitGate. A CheckAsync
    /// that already holds that object then sees Retired in its owner checks and abandons its cache
    /// commit or its result. A later check with the same session id gets a fresh generation, and
    /// unknown ids are ignored.
    /// </summary>
    internal void RetireDocument(string sessionId)
    {
        lock (cacheCommitGate)
        {
            if (documentGenerations.Remove(
                    sessionId, out CacheDocumentGeneration? generation))
            {
                generation.Retired = true;
            }
        }
    }
    /// <summary>
    /// Ceiling on a feed body, 262,144 bytes (256 KiB). It is enforced both on the declared
    /// Content-Length and on the bytes actually read.
    /// </summary>
    internal const int MaximumResponseBytes = 262_144;
    /// <summary>
    /// The cache wraps the document with endpoint and timestamp and is written indented, so its
    /// limit is 393,216 bytes, above the response limit. The limit is checked both when saving and
    /// when reading.
    /// </summary>
    private const int MaximumCacheBytes = 384 * 1024;
    /// <summary>
    /// Shared by the feed read, the cache read and the cache write. Nesting is limited to 8 levels,
    /// and any JSON property not in the target record is an error rather than being ignored, so one
    /// unexpected field rejects the whole document. Indentation only affects the cache file.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new JsonSerializerOptions
        {
            PropertyNamingPolicy =
                JsonNamingPolicy.CamelCase,
            MaxDepth = 8,
            UnmappedMemberHandling =
                JsonUnmappedMemberHandling.Disallow,
            WriteIndented = true
        };
    /// <summary>
    /// Single cache file in the profile. SaveCache replaces it through a temporary file beside it.
    /// </summary>
    private readonly string cachePath = ProfilePaths.FilePath(
        "release-feed-cache.json");
    private readonly SemaphoreSlim cacheGate =
        new SemaphoreSlim(1, 1);
    /// <summary>
    /// Guards documentGenerations, every Retired flag, SaveCache's cancelled flag and the final
    /// check-then-move of a cache commit. A retire therefore cannot slip between the last owner
    /// check and the file replacement.
    /// </summary>
    private readonly object cacheCommitGate = new object();
    /// <summary>
    /// Per-session object shared by reference between RetireDocument and any in-flight check for
    /// that session. Retired only ever changes from false to true, and it is read and written only
    /// inside cacheCommitGate.
    /// </summary>
    private sealed class CacheDocumentGeneration
    {
        internal bool Retired;
    }
    /// <summary>
    /// Keyed by session id with ordinal comparison. CheckAsync adds entries lazily, and
    /// RetireDocument removes them.
    /// </summary>
    private readonly Dictionary<string, CacheDocumentGeneration>
        documentGenerations = new Dictionary<string,
            CacheDocumentGeneration>(StringComparer.Ordinal);
    /// <summary>
    /// One static client for all instances. Redirects are not followed, so a 3xx reaches CheckAsync
    /// and is refused there. Decompression is off, so the byte limits apply to the raw body. The
    /// client timeout is infinite because each request gets its own 20-second linked token;
    /// connecting alone has a 5-second limit.
    /// </summary>
    private static readonly HttpClient Client =
        new HttpClient(
            new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                Credentials = null,
                AutomaticDecompression = DecompressionMethods.None,
                ConnectTimeout = TimeSpan.FromSeconds(5)
            })
        { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    internal static Uri? ConfiguredEndpoint => null;

    internal static UpdateCheckResult Unconfigured() =>
        new UpdateCheckResult(
            UpdateCheckState.Unconfigured,
            "Public release information is not configured yet. Bundled notes remain available; no online version check was performed.",
            null,
            null,
            false);

    /// <summary>
    /// Reports only what the cache holds and never touches the network. A missing file and a
    /// readable cache both yield Offline; only the cached case carries a release, a timestamp and a
    /// true final flag. A cache that is unreadable or saved for another endpoint yields Invalid,
    /// and the file is left as it is.
    /// </summary>
    internal UpdateCheckResult ReadCached(Uri endpoint)
    {
        if (endpoint == null)
        {
            return Unconfigured();
        }
        try
        {
            // Checked before the cache, so an unsafe endpoint also reports Invalid through the
            // ArgumentException that IsReadFailure accepts.
            RequirePublicHttps(endpoint);
            ReleaseFeedCache? cache = ReadCache(endpoint);
            return cache == null
                ? new UpdateCheckResult(UpdateCheckState.Offline,
                    "No saved release information. Choose Check for updates.",
                    null, null, false)
                : new UpdateCheckResult(UpdateCheckState.Offline,
                    "Saved release information; no online check performed in this view.",
                    cache.Release, cache.CheckedUtc, true);
        }
        catch (Exception error) when (IsReadFailure(error))
        {
            return new UpdateCheckResult(UpdateCheckState.Invalid,
                "Saved release information could not be read. The original cache is preserved.",
                null, null, false, error.Message);
        }
    }

    /// <summary>
    /// Entry point without a session owner, asking for a successful result to be cached. With no
    /// owner, ownerRetired stays false, so only the token can stop it.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(
        Uri endpoint, CancellationToken cancellationToken)
    {
        return await CheckAsync(
            endpoint, true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// When persistCache is false, the cache is not written. With an ownerSessionId, the check
    /// shares that session's generation, and a retire or an isCurrentOwner result of false makes
    /// the method throw OperationCanceledException instead of returning. For example, if the
    /// session is retired while the body downloads, SaveCache refuses to commit or the final owner
    /// check throws, and the second catch filter rethrows.
    /// </summary>
    internal async Task<UpdateCheckResult> CheckAsync(
        Uri endpoint,
        bool persistCache,
        CancellationToken cancellationToken,
        string? ownerSessionId = null,
        Func<bool>? isCurrentOwner = null)
    {
        // Taken before the request, so the cached timestamp marks when the check started.
        DateTimeOffset checkedUtc = DateTimeOffset.UtcNow;
        try
        {
            // An unsafe URL returns Invalid before any request is built or any generation is
            // registered.
            RequirePublicHttps(endpoint);
        }
        catch (Exception error) when (IsReadFailure(error))
        {
            return new UpdateCheckResult(UpdateCheckState.Invalid,
                "Release information could not be read safely.",
                null, null, false, error.Message);
        }
        using HttpRequestMessage request =
            new HttpRequestMessage(HttpMethod.Get, endpoint);
        // Added without header validation, so a version text the header parser would reject does
        // not throw here.
        request.Headers.TryAddWithoutValidation(
            "User-Agent", "Lorrolix/" + BrandInfo.InstalledVersion);
        using CancellationTokenSource timeout =
            CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
        // The caller's token still cancels, and the 20 seconds cover headers, body and cache save
        // together. When only this deadline fires, the caller's token is not cancelled, so the
        // exception falls to the Offline handler rather than being rethrown.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        CacheDocumentGeneration? generation;
        // A retired session has already been removed from the map, so a new check for it starts
        // with a fresh, unretired generation.
        lock (cacheCommitGate)
        {
            if (ownerSessionId == null)
            {
                generation = null;
            }
            else if (!documentGenerations.TryGetValue(
                         ownerSessionId, out generation))
            {
                generation = new CacheDocumentGeneration();
                documentGenerations.Add(ownerSessionId, generation);
            }
        }
        // With no session and no callback, both parts are false. Any callback runs while
        // cacheCommitGate is held.
        Func<bool> ownerRetired = () =>
        {
            lock (cacheCommitGate)
            {
                return generation?.Retired == true ||
                    isCurrentOwner?.Invoke() == false;
            }
        };
        try
        {
            using HttpResponseMessage response =
                await Client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token).ConfigureAwait(false);
            // Headers are read before the body, so status and declared length are checked first.
            // With automatic redirects off, any 3xx arrives here and is refused outright.
            if ((int)response.StatusCode is >= 300 and < 400)
            {
                throw new InvalidDataException(
                    "Release metadata must not redirect.");
            }
            // A status outside 200–299, or a declared length over the limit, fails early. A
            // response with no declared length passes here and is bounded in the read loop.
            if ((int)response.StatusCode < 200 ||
                (int)response.StatusCode >= 300 ||
                (response.Content.Headers.ContentLength is { } declared &&
                    declared > MaximumResponseBytes))
            {
                throw new InvalidDataException(
                    "Release metadata is unavailable or too large.");
            }
            using Stream stream =
                await response.Content.ReadAsStreamAsync()
                    .ConfigureAwait(false);
            // The stream call takes no token, so the deadline is checked once it returns.
            timeout.Token.ThrowIfCancellationRequested();
            using MemoryStream captured = new MemoryStream();
            byte[] buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(
                       buffer.AsMemory(), timeout.Token)
                       .ConfigureAwait(false)) > 0)
            {
                // The limit is checked before each write, so no more than the limit is ever held.
                // For example, 250,000 bytes captured plus a 16,384-byte read is 266,384, which
                // exceeds 262,144 and throws.
                if (captured.Length + read > MaximumResponseBytes)
                {
                    throw new InvalidDataException(
                        "Release metadata is unavailable or too large.");
                }
                captured.Write(buffer, 0, read);
            }
            // Unknown or missing required properties raise JsonException. A literal JSON null
            // deserializes to null and is reported as empty.
            ReleaseFeedDocument document =
                JsonSerializer.Deserialize<ReleaseFeedDocument>(
                    captured.ToArray(), Json) ??
                throw new InvalidDataException("Empty release metadata.");
            timeout.Token.ThrowIfCancellationRequested();
            // Only a document that passes Validate is cached or reported.
            Validate(document);
            if (persistCache)
            {
                // SaveCache rechecks the owner under cacheCommitGate before replacing the file, so
                // a retired session never overwrites the cache. An IOException from the save, such
                // as a damaged cache that is already preserved, makes the whole check Invalid even
                // though the download succeeded.
                await Task.Run(() => SaveCache(
                        new ReleaseFeedCache(1, endpoint.AbsoluteUri,
                            checkedUtc, document),
                        timeout.Token,
                        generation,
                        isCurrentOwner), timeout.Token)
                    .ConfigureAwait(false);
            }
            timeout.Token.ThrowIfCancellationRequested();
            // Covers a retire that arrives after the commit, so the result is still suppressed.
            if (ownerRetired())
            {
                // It passes the owner filter below and leaves the method instead of becoming an
                // Offline result.
                throw new OperationCanceledException(
                    "The release check owner has retired.",
                    cancellationToken);
            }
            // Only a Windows x64 installer at exactly the announced version counts. A portable
            // artifact, or an installer for an older version, does not make an update available.
            ReleaseArtifact? download = document.Artifacts.FirstOrDefault(item =>
                item.Os == "windows" && item.Architecture == "x64" &&
                item.Kind == "installer" &&
                item.Version == document.AppVersion);
            // An equal or older announced version reports Current even when the installer exists.
            bool available = download != null &&
                document.AppVersion > BrandInfo.InstalledVersion;
            return new UpdateCheckResult(
                available ? UpdateCheckState.Available : UpdateCheckState.Current,
                available
                    ? "An update is signed and verified. Confirmation is still required."
                    : "Lorrolix is current. No personal data was uploaded.",
                document, checkedUtc, false,
                BrandInfo.TestingNotice ?? "Releases are not yet published. Local install, uninstall, all-data cleanup and same-key repair verification remain required before publication.");
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            // A caller cancellation is rethrown unchanged; a timeout alone does not match this
            // filter.
            throw;
        }
        catch (OperationCanceledException) when (ownerRetired())
        {
            // The filter calls ownerRetired, which takes cacheCommitGate.
            throw;
        }
        catch (NotSupportedException error)
        {
            // IsReadFailure does not accept this type, so it has its own handler.
            return new UpdateCheckResult(UpdateCheckState.Invalid,
                "Release information could not be read safely.",
                null, null, false, error.Message);
        }
        catch (Exception error) when (
            error is HttpRequestException or OperationCanceledException)
        {
            // Reached for network errors and for a timeout that cancelled only the linked source.
            // Unlike ReadCached, an unreadable cache here counts as absent rather than Invalid.
            string detail = error.Message;
            ReleaseFeedCache? cache = null;
            try
            {
                // Read for the same endpoint, so a cache saved for another feed throws and counts
                // as absent.
                cache = await Task.Run(() => ReadCache(endpoint))
                    .ConfigureAwait(false);
            }
            catch (Exception cacheError) when (IsReadFailure(cacheError))
            {
                cache = null;
            }
            return cache == null
                ? new UpdateCheckResult(UpdateCheckState.Offline,
                    "Release information could not be reached. No saved release information is available.",
                    null, null, false, detail)
                : new UpdateCheckResult(UpdateCheckState.Offline,
                    "Release information could not be reached. Saved release information is shown.",
                    cache.Release, cache.CheckedUtc, true, detail);
        }
        catch (Exception error) when (IsReadFailure(error))
        {
            // JSON errors, Validate failures, size limits and file errors from SaveCache become
            // Invalid. Any other exception type escapes the method.
            return new UpdateCheckResult(UpdateCheckState.Invalid,
                "Release information could not be read safely.",
                null, null, false, error.Message);
        }
    }

    /// <summary>
    /// Throws on the first violation and returns nothing on success. It runs on every download and
    /// again on every cache read.
    /// </summary>
    internal static void Validate(ReleaseFeedDocument document)
    {
        if (document == null || document.SchemaVersion != 1 ||
            document.Channel is not ("stable" or "development"))
        {
            throw new InvalidDataException(
                "Unsupported release feed schema or channel.");
        }
        // The result is unused; only an exception from this call has an effect.
        _ = ReleaseVersion.Hundredths(document.AppVersion);
        // The display name must be non-blank, at most 120 characters and free of control
        // characters. The notes may hold up to 32,000 characters, allowing only tab, LF and CR
        // among control characters. The publish time must lie between the fixed lower bound and
        // one day after now. At most 8 artifacts are allowed, and an empty array passes.
        if (string.IsNullOrWhiteSpace(document.DisplayName) ||
            document.DisplayName.Length > 120 ||
            document.DisplayName.Any(char.IsControl) ||
            document.ReleaseNotes == null ||
            document.ReleaseNotes.Length > 32_000 ||
            document.ReleaseNotes.Any(static character =>
                char.IsControl(character) &&
                character != '\t' && character != '\n' && character != '\r') ||
            document.PublishedUtc < new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero) ||
            document.PublishedUtc > DateTimeOffset.UtcNow.AddDays(1) ||
            document.Artifacts == null || document.Artifacts.Length > 8)
        {
            throw new InvalidDataException(
                "Release metadata is outside its allowed bounds.");
        }
        // Add returns false on a repeated os/architecture/kind/version key. Two installers for one
        // version reject the document, while an installer and a portable at one version pass.
        HashSet<string> artifactIdentities = new HashSet<string>(
            StringComparer.Ordinal);
        foreach (ReleaseArtifact item in document.Artifacts)
        {
            // A non-Windows or non-x64 entry rejects the whole feed rather than being skipped. The
            // size must be 1 byte to 4 GiB, the hash exactly 64 hex digits of either case, and the
            // URL absolute and at most 2048 characters.
            if (item == null || item.Os != "windows" ||
                item.Architecture != "x64" ||
                item.Kind is not ("installer" or "portable") ||
                item.ByteLength is < 1 or > 4L * 1024 * 1024 * 1024 ||
                item.Sha256 == null || item.Sha256.Length != 64 ||
                item.Sha256.Any(static character =>
                    !Uri.IsHexDigit(character)) ||
                item.Url == null || item.Url.Length > 2048 ||
                !Uri.TryCreate(item.Url, UriKind.Absolute, out Uri? url))
            {
                throw new InvalidDataException(
                    "Invalid Windows artifact metadata.");
            }
            // Download URLs meet the same public-HTTPS rule as the feed endpoint.
            RequirePublicHttps(url);
            _ = ReleaseVersion.Hundredths(item.Version);
            // An artifact may be older than AppVersion but never newer. For example, with
            // AppVersion 1.20, an artifact at 1.10 passes and one at 1.30 throws.
            if (item.Version > document.AppVersion ||
                !artifactIdentities.Add(
                    item.Os + "/" + item.Architecture + "/" + item.Kind +
                    "/" + item.Version))
            {
                throw new InvalidDataException(
                    "Duplicate artifact or artifact version newer than the announced application.");
            }
        }
    }

    /// <summary>
    /// Accepts only absolute https URLs of at most 2048 characters, with no user info, no fragment
    /// and no loopback host. The host must be a DNS name whose IDN form contains a dot and does not
    /// end in .local or .localhost. IP-literal hosts fail the host-type test, and single-label
    /// names fail the dot test.
    /// </summary>
    internal static void RequirePublicHttps(Uri endpoint)
    {
        if (!endpoint.IsAbsoluteUri || endpoint.Scheme != "https" ||
            !string.IsNullOrEmpty(endpoint.UserInfo) ||
            !string.IsNullOrEmpty(endpoint.Fragment) ||
            endpoint.AbsoluteUri.Length > 2048 ||
            string.IsNullOrWhiteSpace(endpoint.Host) ||
            endpoint.IsLoopback ||
            endpoint.HostNameType != UriHostNameType.Dns ||
            !endpoint.IdnHost.Contains('.') ||
            endpoint.IdnHost.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ||
            endpoint.IdnHost.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Release information must use a public HTTPS URL without credentials or fragments.");
        }
    }

    /// <summary>
    /// Returns null only when no file exists. A file that is present but too large, malformed,
    /// stale-dated or recorded for another endpoint throws; a null endpoint takes the one the file
    /// records, which must be a canonical absolute address. It never modifies the file.
    /// </summary>
    private ReleaseFeedCache? ReadCache(Uri? endpoint)
    {
        ProfilePaths.AssertNoLinks(cachePath);
        if (!File.Exists(cachePath))
        {
            return null;
        }
        using FileStream stream = new FileStream(
            cachePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Size is checked before parsing, so an oversized file is never deserialized.
        if (stream.Length > MaximumCacheBytes)
        {
            throw new InvalidDataException(
                "The cached release feed is too large.");
        }
        ReleaseFeedCache cache =
            JsonSerializer.Deserialize<ReleaseFeedCache>(stream, Json) ??
            throw new InvalidDataException("Empty release metadata cache.");
        if (cache.SchemaVersion != 1 ||
            (endpoint is null
                ? !Uri.TryCreate(cache.Endpoint, UriKind.Absolute, out Uri? own) || cache.Endpoint != own.AbsoluteUri
                : cache.Endpoint != endpoint.AbsoluteUri) ||
            cache.CheckedUtc > DateTimeOffset.UtcNow.AddDays(1) ||
            cache.CheckedUtc <
                new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero))
        {
            throw new InvalidDataException(
                "Release cache identity or timestamp is invalid.");
        }
        // The cached document must pass the same checks as a fresh download.
        Validate(cache.Release);
        return cache;
    }

    /// <summary>
    /// Writes the JSON to a uniquely named temporary file beside the cache and flushes it. Then,
    /// under cacheCommitGate, it preserves a damaged existing cache if needed and moves the
    /// temporary file over the cache. The owner is rechecked before each file change, so a retire
    /// or cancellation cannot land between the last check and the move.
    /// </summary>
    private void SaveCache(
        ReleaseFeedCache cache,
        CancellationToken cancellationToken,
        CacheDocumentGeneration? generation,
        Func<bool>? isCurrentOwner)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Serialized and size-checked before touching the file system, so an oversized cache fails
        // with nothing written.
        byte[] content = JsonSerializer.SerializeToUtf8Bytes(cache, Json);
        if (content.Length > MaximumCacheBytes)
        {
            throw new InvalidDataException(
                "The metadata cache exceeds its limit.");
        }
        ProfilePaths.AssertNoLinks(cachePath);
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        // The random suffix plus CreateNew means concurrent saves never share a temporary file;
        // CreateNew throws if the name already exists.
        string temporary = cachePath + "." +
            Guid.NewGuid().ToString("N") + ".tmp";
        // Set by the token's callback under the same lock, so a cancellation fired on another
        // thread is seen by the commit check.
        bool cancelled = false;
        using CancellationTokenRegistration cancellation =
            cancellationToken.Register(() =>
            {
                lock (cacheCommitGate)
                {
                    cancelled = true;
                }
            });
        try
        {
            {
                using FileStream output = new FileStream(
                    temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None);
                output.Write(content);
                cancellationToken.ThrowIfCancellationRequested();
                // Flushes through to disk so the content is stored before it replaces the cache.
                output.Flush(true);
            }
            lock (cacheCommitGate)
            {
                ThrowIfCommitOwnerIsCancelled();
                ProfilePaths.AssertNoLinks(cachePath);
                if (File.Exists(cachePath))
                {
                    // An existing cache that no longer reads back is copied aside once before it
                    // is overwritten, so the damaged file is preserved.
                    // It is read against the endpoint it was saved for, so a valid cache of an earlier
                    // endpoint is not taken for damaged.
                    try { _ = ReadCache(null); }
                    catch (Exception error) when (IsReadFailure(error))
                    {
                        string quarantine = ProfilePaths.FilePath(
                            "release-feed-cache-preserved.json");
                        // Keep data within the declared cache ceiling and
                        // preserve only the first damaged cache as evidence.
                        FileInfo damaged = new FileInfo(cachePath);
                        // The IOException leaves both files untouched, and CheckAsync then reports
                        // Invalid until the preserved copy is removed.
                        if (damaged.Length > MaximumCacheBytes || File.Exists(quarantine))
                        {
                            throw new IOException(
                                "The unreadable release cache is preserved. Remove it deliberately before saving another cache.",
                                error);
                        }
                        ThrowIfCommitOwnerIsCancelled();
                        File.Copy(cachePath, quarantine, false);
                    }
                }
                // The owner may win between the preservation read and the
                // replacement. Check at every filesystem mutation boundary.
                ThrowIfCommitOwnerIsCancelled();
                // Overwrite replaces the cache in one move. Afterwards the temporary path no
                // longer exists, so the cleanup below does nothing.
                File.Move(temporary, cachePath, true);
            }
        }
        finally
        {
            // Runs after a cancellation, a retire or any failure, removing the leftover temporary
            // file.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }

        // Called only while cacheCommitGate is held. A retire therefore either happens before the
        // check or waits until the move completes.
        void ThrowIfCommitOwnerIsCancelled()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (cancelled || generation?.Retired == true ||
                isCurrentOwner?.Invoke() == false)
            {
                throw new OperationCanceledException(
                    "The release check owner has retired.",
                    cancellationToken);
            }
        }
    }

    /// <summary>
    /// These exception types count as unreadable or rejected data. HttpRequestException and
    /// NotSupportedException are handled separately in CheckAsync, and other types propagate.
    /// </summary>
    private static bool IsReadFailure(Exception error) =>
        error is IOException or InvalidDataException or
        UnauthorizedAccessException or JsonException or
        ArgumentException or OverflowException;
}
