/*
 * Turns a page address into a small icon. Internal pages get the built-in mark. Any other page
 * gets a 32 x 32 image held in memory under its scope and origin, loaded from a hashed-name disk
 * file or downloaded from one of up to three declared icon URLs. Concurrent resolves with the same
 * scope, origin and declaration set share one IconRequest, and a declaration set that produced
 * nothing is remembered for 30 seconds. A single lock guards every dictionary and counter, while
 * diskGate lets only one of priming, saving, clearing or forgetting touch the disk at a time.
 * Listeners hear of added or removed icons through Changed and then call GetCached again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lorrolix.Shell;

/// <summary>
/// Resolves page-declared icons once per HTTP origin, stores verified
/// 32 x 32 pixel images in memory and, for ordinary pages only, in a size-capped
/// disk cache. Every failure falls back to a built-in globe icon.
/// </summary>
internal sealed class FaviconService : IDisposable
{
    /// <summary>
    /// Shared by every caller waiting on one (scope, origin, declaration) key. Waiters counts the
    /// callers still awaiting Completion, so the last caller to leave can cancel work nobody wants
    /// any more.
    /// </summary>
    private sealed class IconRequest
    {
        internal readonly CancellationTokenSource Cancellation;
        internal readonly TaskCompletionSource<ImageSource> Completion;
        internal int Waiters;

        public IconRequest(CancellationToken lifetime)
        {
            // Linked to the service lifetime, so Dispose's lifetime.Cancel reaches every in-flight
            // resolve. It can also be cancelled on its own by a purge, by the 8-second limit or by
            // the last waiter.
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            // Continuations run asynchronously because CompleteAsync sets the result while holding
            // gate; otherwise awaiting callers could resume inline inside that lock.
            Completion = new TaskCompletionSource<ImageSource>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// One cap applied to disk file size, decoded data URLs, the response Content-Length, the
    /// streamed body and Decode's input: 256 * 1024 = 262,144 bytes.
    /// </summary>
    private const int MaximumBytes = 256 * 1024;
    /// <summary>
    /// Bounds memory cache entries, miss entries, pending requests, origins primed per call and
    /// .icon files kept on disk.
    /// </summary>
    private const int MaximumIcons = 256;
    /// <summary>
    /// Guards cache, pending, misses, purgingOrigins, clearingCache, access and disposed; any code
    /// reading or changing them takes this lock first.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Scope is empty for ordinary pages and the private scope id otherwise. Access is a stamp from
    /// the access counter, and eviction removes the smallest stamp, the least recently touched
    /// entry; for example, adding a 257th entry drops whichever icon was read or stored longest
    /// ago.
    /// </summary>
    private readonly Dictionary<(string Scope, string Origin), (ImageSource Icon, long Access)> cache = [];
    // One small process limit bounds the number of concurrent downloads.
    private readonly SemaphoreSlim requests = new(4);
    /// <summary>
    /// Called as (icon URL, page address, private scope) on every download hop; the string it
    /// returns is the address actually fetched, and null stops the download.
    /// </summary>
    private readonly Func<string, string, string, string> prepareRequest;
    private readonly HttpClient client;
    /// <summary>
    /// Held by one holder at a time, so reading, writing and deleting cache files never overlap.
    /// </summary>
    private readonly SemaphoreSlim diskGate = new(1);
    /// <summary>
    /// Cancelled only by Dispose; priming, clearing and forgetting wait on diskGate with its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly string directory = ProfilePaths.FilePath("Favicons");
    /// <summary>
    /// The key includes a hash of the declared URLs, so one origin with two different declaration
    /// sets gets two separate requests.
    /// </summary>
    private readonly Dictionary<(string Scope, string Origin, string Key), IconRequest> pending = [];
    /// <summary>
    /// Expires is an Environment.TickCount64 deadline in milliseconds; Access uses the same stamp
    /// scheme as the cache for eviction.
    /// </summary>
    private readonly Dictionary<(string Scope, string Origin, string Key), (long Expires, long Access)> misses = [];
    // Origin-wide counters keep new ordinary resolves out while an origin is being forgotten.
    private readonly Dictionary<string, int> purgingOrigins = [];
    /// <summary>
    /// A counter rather than a flag, so overlapping clears each undo only their own increment;
    /// while it is above zero ResolveAsync returns the globe.
    /// </summary>
    private int clearingCache;
    /// <summary>
    /// Monotonic stamp source, always incremented under gate.
    /// </summary>
    private long access;
    private bool disposed;
    public event Action? Changed;

    /// <summary>
    /// The client has no overall timeout; each resolve is bounded instead by the 8-second
    /// CancelAfter on its IconRequest and by the caller's token.
    /// </summary>
    public FaviconService(Func<string, string, string, string> prepareRequest)
    {
        // Favicons never need cookies or proxy credentials; redirects have their own bounded path.
        client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            Credentials = null,
            AutomaticDecompression = DecompressionMethods.GZip
                | DecompressionMethods.Deflate
                | DecompressionMethods.Brotli,
            ConnectTimeout = TimeSpan.FromSeconds(4),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        })
        { Timeout = Timeout.InfiniteTimeSpan };
        this.prepareRequest = prepareRequest;
        // ReleaseInfo.Number is included in the User-Agent header on every request.
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Lorrolix/{ReleaseInfo.Number}");
    }

    /// <summary>
    /// Loads ordinary, non-private icons from disk into memory for the origins of the given
    /// addresses, skipping any origin already cached; Changed is raised once at the end if anything
    /// was added.
    /// </summary>
    public async Task PrimeCacheAsync(IEnumerable<string> addresses)
    {
        var origins = addresses
            .Select(Origin).OfType<string>().Distinct(StringComparer.Ordinal)
            .Take(MaximumIcons).ToArray();
        var acquired = false;
        var changed = false;
        // Cancellation and disk errors end the loop quietly, keeping icons already loaded; Changed
        // is still raised for them.
        try
        {
            // diskGate is held for the whole loop, so a clear, forget or save cannot change files
            // between the existence check and the read.
            await diskGate.WaitAsync(lifetime.Token).ConfigureAwait(false);
            acquired = true;
            AssertCacheDirectory();
            foreach (var origin in origins)
            {
                lifetime.Token.ThrowIfCancellationRequested();
                lock (gate)
                {
                    // Returning here skips the Changed call below; the finally still releases
                    // diskGate.
                    if (disposed) return;
                    // An icon already in memory, possibly freshly downloaded, is not replaced by
                    // an older disk copy.
                    if (cache.ContainsKey((string.Empty, origin))) continue;
                }
                var path = DiskPath(origin);
                if (!File.Exists(path)) continue;
                var size = new FileInfo(path).Length;
                // Empty or oversized files are skipped without being read.
                if (size <= 0 || size > MaximumBytes) continue;
                var bytes = await File.ReadAllBytesAsync(path, lifetime.Token).ConfigureAwait(false);
                var image = Decode(bytes);
                if (image is null) continue;
                // Disk priming is global only; private tabs never read persistent icons.
                lock (gate)
                {
                    if (disposed) return;
                    // Disk icons always go under the empty scope.
                    cache[(string.Empty, origin)] = (image, ++access);
                    changed = true;
                    // At most one entry is over the cap after each insert, so removing the single
                    // oldest stamp restores the bound.
                    if (cache.Count > MaximumIcons)
                        cache.Remove(cache.MinBy(pair => pair.Value.Access).Key);
                }
            }
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or UnauthorizedAccessException) { }
        finally
        {
            if (acquired) diskGate.Release();
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Empties memory, the miss table and every .icon and .tmp file, then raises Changed; an
    /// exception from the disk phase propagates and Changed is not raised.
    /// </summary>
    public async Task ClearCacheAsync()
    {
        lock (gate)
        {
            if (disposed) return;
            // New resolves return the fallback while the purge is running.
            clearingCache++;
            // Cancelled requests finish with the globe, because ResolveCoreAsync turns
            // cancellation into the fallback and Remember refuses to store under a cancelled
            // token.
            CancelRequests(_ => true);
            cache.Clear();
            misses.Clear();
        }
        var acquired = false;
        try
        {
            await diskGate.WaitAsync(lifetime.Token).ConfigureAwait(false);
            acquired = true;
            AssertCacheDirectory();
            // Cleared again after waiting for diskGate, dropping any entry stored by a resolve or
            // prime that completed in the meantime.
            lock (gate) cache.Clear();
            // Only files with the two cache extensions are deleted; anything else in the folder
            // stays.
            if (Directory.Exists(directory))
                foreach (var file in Directory.EnumerateFiles(directory)
                    .Where(file => Path.GetExtension(file) is ".icon" or ".tmp"))
                    File.Delete(file);
        }
        finally
        {
            if (acquired) diskGate.Release();
            // Decremented in finally, so a failing disk phase does not leave ResolveAsync
            // returning the globe for good.
            lock (gate) clearingCache--;
        }
        // Only after both memory and disk are empty can other surfaces show the
        // neutral fallback; a slow volume must not leave stale identities alive.
        Changed?.Invoke();
    }

    /// <summary>
    /// Without synchronousPreference, an ordinary miss also starts a background read of the disk
    /// cache, so a later call (after Changed) finds the icon.
    /// </summary>
    public ImageSource GetCached(string address, bool isPrivate = false, string? privateScope = null,
        bool synchronousPreference = true)
    {
        // Internal pages always show the built-in mark and never touch the caches.
        if (IsInternalAddress(address)) return LorrolixIcon;
        var origin = Origin(address);
        // A private request without a scope is never looked up under the empty scope, so private
        // lookups cannot read ordinary entries.
        if (origin is null || (isPrivate && string.IsNullOrEmpty(privateScope))) return GlobeIcon;
        var key = (isPrivate ? privateScope! : string.Empty, origin);
        lock (gate)
            if (cache.TryGetValue(key, out var found))
            {
                // A hit refreshes the stamp, keeping icons in active use away from eviction.
                cache[key] = (found.Icon, ++access);
                return found.Icon;
            }
        // Fire-and-forget disk read for an ordinary miss; the default of true means ResolveAsync's
        // own GetCached call starts no priming.
        if (!synchronousPreference && !isPrivate) _ = PrimeCacheAsync([address]);
        return GlobeIcon;
    }

    /// <summary>
    /// Returns the cached icon if there is one. Otherwise it joins or starts a shared resolve for
    /// this scope, origin and declaration set, and waits for it under the caller's token.
    /// </summary>
    public async Task<ImageSource> ResolveAsync(string address, IEnumerable<string> iconUrls,
        bool isPrivate, string? privateScope, CancellationToken cancellationToken)
    {
        if (IsInternalAddress(address)) return LorrolixIcon;
        var origin = Origin(address);
        if (origin is null || cancellationToken.IsCancellationRequested
            || (isPrivate && string.IsNullOrEmpty(privateScope))) return GlobeIcon;
        // Fast path before any hashing or locking for the request table.
        var immediate = GetCached(address, isPrivate, privateScope);
        if (immediate != GlobeIcon) return immediate;
        // Keeps, in order, up to three distinct non-blank URLs of at most 524,288 characters; the
        // same limit is checked again in DownloadAsync.
        var urls = iconUrls.Where(url => !string.IsNullOrWhiteSpace(url) && url.Length <= 512 * 1024)
            .Distinct(StringComparer.Ordinal)
            .Take(3).ToArray();
        var key = (isPrivate ? privateScope! : string.Empty, origin, DeclarationKey(urls));
        IconRequest work;
        var starter = false;
        lock (gate)
        {
            // During a clear, or a forget of this ordinary origin, no request is started and no
            // pending one is joined.
            if (disposed || clearingCache > 0 || (!isPrivate && purgingOrigins.ContainsKey(origin))) return GlobeIcon;
            // Checked again under gate, because another resolve may have stored the icon since the
            // fast path.
            if (cache.TryGetValue((key.Item1, origin), out var cached))
            {
                cache[(key.Item1, origin)] = (cached.Icon, ++access);
                return cached.Icon;
            }
            // A miss recorded at tick 100,000 expires at 130,000, so a call at 120,000 returns the
            // globe without network work and refreshes the miss's stamp.
            if (misses.TryGetValue(key, out var missed) && Environment.TickCount64 < missed.Expires)
            {
                misses[key] = (missed.Expires, ++access);
                return GlobeIcon;
            }
            // An existing request for the same key is joined instead of starting a second
            // download.
            if (!pending.TryGetValue(key, out work!))
            {
                // At 256 concurrent keys, further distinct requests get the fallback at once.
                if (pending.Count >= MaximumIcons) return GlobeIcon;
                work = new IconRequest(lifetime.Token);
                // The 8 seconds cover the whole resolve: disk read, every download and redirect,
                // and the disk save.
                work.Cancellation.CancelAfter(TimeSpan.FromSeconds(8));
                pending.Add(key, work);
                starter = true;
            }
            // Counted under the same lock that created or found the request, so the last-waiter
            // check below sees every joiner.
            ++work.Waiters;
        }
        // The result is discarded because CompleteAsync catches every exception and forwards it
        // through Completion.
        if (starter) _ = CompleteAsync();
        // Runs once per request; it removes its pending entry, records a miss where one applies,
        // and completes the shared task for all waiters.
        async Task CompleteAsync()
        {
            // Private icons live in memory only and have no persistent storage.
            ImageSource result = GlobeIcon;
            Exception? failure = null;
            try
            {
                result = await ResolveCoreAsync(address, origin, urls,
                    isPrivate, privateScope ?? string.Empty, work.Cancellation.Token).ConfigureAwait(false);
            }
            catch (Exception error) { failure = error; }
            finally
            {
                lock (gate)
                {
                    // Remove only this attempt's entry so a later request for the same key stays.
                    if (pending.TryGetValue(key, out var current) && current == work)
                        pending.Remove(key);
                    // A miss is recorded only when resolution ran to the end uncancelled, had at
                    // least one declared URL and still produced the globe, so purges and timeouts
                    // are never cached as misses.
                    if (failure is null && !disposed && !work.Cancellation.IsCancellationRequested
                        && urls.Length > 0 && result == GlobeIcon)
                    {
                        // Suppresses retries of the same declaration set for 30,000 ms.
                        misses[key] = (Environment.TickCount64 + 30_000, ++access);
                        if (misses.Count > MaximumIcons)
                            misses.Remove(misses.MinBy(pair => pair.Value.Access).Key);
                    }
                    // ResolveCoreAsync already swallows the exception types it expects, so any
                    // failure here is something else; it reaches every waiter when they await the
                    // task.
                    if (failure is null) work.Completion.TrySetResult(result);
                    else work.Completion.TrySetException(failure);
                    // Disposed only after Completion is set; the last-waiter branch below cancels
                    // only while Completion is unset.
                    work.Cancellation.Dispose();
                }
            }
        }
        try
        {
            // WaitAsync lets this caller stop waiting without cancelling the shared work for
            // others; that cancellation becomes the globe, while a faulted shared task rethrows
            // here.
            return await work.Completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return GlobeIcon; }
        finally
        {
            // When the last waiter leaves before completion, the work is cancelled and unlisted.
            // For example, with two tabs waiting, the first leaving drops the count to 1 and the
            // download continues; the second leaving drops it to 0 and cancels it.
            lock (gate)
                if (--work.Waiters == 0 && !work.Completion.Task.IsCompleted)
                {
                    if (pending.TryGetValue(key, out var current) && current == work)
                        pending.Remove(key);
                    work.Cancellation.Cancel();
                }
        }
    }

    /// <summary>
    /// Starts the lookup of the icon a page declared; the icon found also lands in the cache and
    /// raises Changed. Every icon is scaled to 32 x 32, so the declared size changes nothing here.
    /// </summary>
    public IFavicon Request(string address, string iconUrl, bool isPrivate, string? privateScope, int size,
        System.Windows.Threading.Dispatcher dispatcher, CancellationToken cancellationToken) =>
        new FaviconRequest(GetCached(address, isPrivate, privateScope), dispatcher, cancellationToken,
            token => ResolveAsync(address, [iconUrl], isPrivate, privateScope, token));

    /// <summary>Reads an ordinary page's icon from the disk cache into memory; Changed follows.</summary>
    public void Request(TabSession session, string address) =>
        GetCached(address, session.IsPrivate, session.SessionId, synchronousPreference: false);

    /// <summary>
    /// Uses length framing rather than newline joins: ordered, bounded icon
    /// URLs with adversarial line feeds cannot collide onto another declaration key.
    /// </summary>
    private static string DeclarationKey(string[] urls)
    {
        // Each URL is fed as its character count in four bytes followed by its UTF-8 bytes, and
        // the SHA-256 result becomes uppercase hex; the order of the URLs changes the key.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var url in urls)
        {
            hash.AppendData(BitConverter.GetBytes(url.Length));
            hash.AppendData(Encoding.UTF8.GetBytes(url));
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// For ordinary pages, tries the disk file first, then each declared URL in order; the first
    /// one that decodes is stored and returned, and anything else ends in the globe.
    /// </summary>
    private async Task<ImageSource> ResolveCoreAsync(string address, string origin,
        string[] iconUrls, bool isPrivate, string privateScope, CancellationToken token)
    {
        try
        {
            if (!isPrivate)
            {
                // A disk hit intentionally skips HTTP and avoids waiting for the
                // download scheduler when it would not need network work.
                AssertCacheDirectory();
                // The file name is the SHA-256 hex of the origin, so one origin always maps to one
                // file.
                var path = DiskPath(origin);
                if (File.Exists(path))
                {
                    var size = new FileInfo(path).Length;
                    if (size > 0 && size <= MaximumBytes)
                    {
                        var bytes = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
                        var stored = Decode(bytes);
                        // A disk hit is stored under the empty scope and is not written back.
                        if (stored is not null) return Remember(origin, string.Empty, stored, token);
                    }
                }
            }
            foreach (var url in iconUrls)
            {
                // Checked before each URL, so a purge or timeout stops the loop between downloads.
                token.ThrowIfCancellationRequested();
                try
                {
                    // Disk cache remains global. Private name/icon associations stay
                    // memory-only and are namespaced here by tab scope.
                    var bytes = await DownloadAsync(address, url, isPrivate ? privateScope : null, token)
                        .ConfigureAwait(false);
                    // A rejected, oversized or non-image download moves on to the next URL.
                    if (bytes is null) continue;
                    var image = Decode(bytes);
                    if (image is null) continue;
                    // Memory is updated and Changed raised before the disk write, so the icon
                    // shows even if saving fails.
                    var result = Remember(origin, isPrivate ? privateScope : string.Empty, image, token);
                    // Only ordinary icons are written to disk; SaveAsync swallows its own disk
                    // errors.
                    if (!isPrivate) await SaveAsync(origin, bytes, token).ConfigureAwait(false);
                    return result;
                }
                catch (Exception error) when (
                    error is IOException or NotSupportedException or ArgumentException
                    or FormatException or OverflowException or InvalidOperationException
                    or HttpRequestException)
                {
                    // Invalid declarations and transient formats continue before the fallback.
                }
            }
        }
        catch (Exception error) when (
            error is OperationCanceledException or ObjectDisposedException
            or IOException or UnauthorizedAccessException or HttpRequestException)
        {
            // Resolver cancellation must become the global fallback, not escape the shell.
        }
        // Reached when nothing decoded, no URL was declared, or a listed exception was swallowed.
        return GlobeIcon;
    }

    /// <summary>
    /// Stores the icon and raises Changed outside the lock. After disposal or cancellation it
    /// stores nothing and returns the globe, so a purge that cancelled this request is not undone.
    /// </summary>
    private ImageSource Remember(string origin, string scope, ImageSource image, CancellationToken token)
    {
        lock (gate)
        {
            if (disposed || token.IsCancellationRequested) return GlobeIcon;
            cache[(scope, origin)] = (image, ++access);
            if (cache.Count > MaximumIcons)
                cache.Remove(cache.MinBy(pair => pair.Value.Access).Key);
        }
        Changed?.Invoke();
        return image;
    }

    /// <summary>
    /// data:image URLs are decoded inline with no network and no download slot; other URLs are
    /// fetched over HTTP(S) with up to three redirects, and null means rejected.
    /// </summary>
    private async Task<byte[]?> DownloadAsync(string pageAddress, string address,
        string? privateScope,
        CancellationToken token)
    {
        if (address.Length > 512 * 1024) return null;
        if (address.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            // Only the base64 form is accepted: "data:image/png;base64,AAAA" passes because the
            // text before the first comma ends in ";base64".
            var comma = address.IndexOf(',');
            if (comma < 0 || !address[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
                return null;
            // Malformed base64 throws FormatException, which the caller's loop catches before
            // trying the next URL.
            var decoded = Convert.FromBase64String(address[(comma + 1)..]);
            return decoded.Length <= MaximumBytes ? decoded : null;
        }
        if (!Uri.TryCreate(address, UriKind.Absolute, out var current)) return null;
        // Request admission is intentionally bounded: many declared URLs would
        // otherwise turn one pathological page into an outbound request flood.
        await requests.WaitAsync(token).ConfigureAwait(false);
        try
        {
            const int MaximumRedirects = 3;
            // Allows at most four requests, the original and three redirects; a redirect on the
            // fourth returns null.
            for (var redirect = 0; redirect <= MaximumRedirects; redirect++)
            {
                // Checked on every hop, including redirect targets, so only http or https without
                // user info is ever sent.
                if (current.Scheme is not "https" and not "http" || current.UserInfo.Length > 0) return null;
                // The hook can rewrite or block each hop; its result replaces current and is
                // parsed again.
                var requestAddress = prepareRequest(current.AbsoluteUri, pageAddress, privateScope!);
                if (requestAddress is null || !Uri.TryCreate(requestAddress, UriKind.Absolute, out current)) return null;
                using var request = new HttpRequestMessage(HttpMethod.Get, current);
                request.Headers.Accept.ParseAdd("image/*");
                // Reading headers first lets the body be streamed with the byte cap below instead
                // of buffered whole.
                using var response = await client.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                if (status is >= 300 and < 400)
                {
                    if (redirect == MaximumRedirects
                        || response.Headers.Location is not { } location
                        || !Uri.TryCreate(current, location, out var target)) return null;
                    // A redirect from https to any other scheme is refused.
                    if (current.Scheme == Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeHttps) return null;
                    current = target;
                    continue;
                }
                // A missing Content-Length passes this test; the streaming loop still enforces the
                // cap.
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaximumBytes) return null;
                await using var networkStream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using var output = new MemoryStream();
                var buffer = new byte[8192];
                while (true)
                {
                    var count = await networkStream.ReadAsync(buffer, token).ConfigureAwait(false);
                    if (count == 0) return output.ToArray();
                    // With 258,000 bytes already read, another 8,192-byte chunk makes 266,192,
                    // over 262,144, so the download is rejected.
                    if (output.Length + count > MaximumBytes) return null;
                    output.Write(buffer, 0, count);
                }
            }
            return null;
        }
        finally
        {
            // The download slot is released on every exit, including cancellation and exceptions.
            requests.Release();
        }
    }

    /// <summary>
    /// Returns a frozen 32 x 32 Pbgra32 bitmap, or null when the bytes are empty, too large, not
    /// decodable or have no usable frame.
    /// </summary>
    private static ImageSource? Decode(byte[] bytes)
    {
        if (bytes.Length is 0 or > MaximumBytes) return null;
        try
        {
            using var input = new MemoryStream(bytes, writable: false);
            // Decode only the frame closest to the requested size from ICO/multi-frame files.
            // The download path has already capped all bytes that arrived over HTTP.
            var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
            var frames = decoder.Frames.Count;
            // Files with no frames or more than 32 frames are rejected.
            if (frames is 0 or > 32) return null;
            // Frames over 1024 pixels on a side are ignored; among the rest the width closest to
            // 32 wins and ties keep file order, so with widths 16 and 48 the first listed is used.
            var chosen = decoder.Frames
                .Where(frame => frame.PixelWidth is > 0 and <= 1024
                    && frame.PixelHeight is > 0 and <= 1024)
                .OrderBy(frame => Math.Abs(frame.PixelWidth - 32))
                .FirstOrDefault();
            if (chosen is null) return null;
            // Width and height are scaled separately to exactly 32, so a non-square frame is
            // stretched rather than padded.
            var converted = new FormatConvertedBitmap(
                new TransformedBitmap(chosen, new ScaleTransform(
                    32d / chosen.PixelWidth, 32d / chosen.PixelHeight)),
                System.Windows.Media.PixelFormats.Pbgra32, null, 0);
            // 32 rows of 128 bytes (32 pixels at 4 bytes each) = 4,096 bytes.
            var pixels = new byte[32 * 128];
            converted.CopyPixels(pixels, 32 * 4, 0);
            var result = BitmapSource.Create(
                32, 32, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, pixels, 32 * 4);
            // Frozen so the bitmap can be used from any thread, including the UI thread, after
            // decoding in the background.
            result.Freeze();
            return result;
        }
        catch (Exception error) when (error is
            NotSupportedException or ArgumentException
            or IOException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the bytes to a randomly named .tmp file, then moves it over the origin's .icon file;
    /// afterwards all but the 256 most recently written .icon files are deleted.
    /// </summary>
    private async Task SaveAsync(string origin, byte[] bytes, CancellationToken token)
    {
        await diskGate.WaitAsync(token).ConfigureAwait(false);
        string? temporary = null;
        try
        {
            token.ThrowIfCancellationRequested();
            AssertCacheDirectory();
            Directory.CreateDirectory(directory);
            // Writing to a separate file first means a cancelled or failed write never leaves a
            // partial .icon file.
            temporary = Path.Combine(directory, $"{Guid.NewGuid():N}.tmp");
            await File.WriteAllBytesAsync(temporary, bytes, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // After the move, the trim below deletes every .icon file beyond the newest 256 by
            // last write time.
            File.Move(temporary, DiskPath(origin), overwrite: true);
            // Bound the count so script-chosen origins cannot grow the profile forever.
            foreach (var file in Directory.EnumerateFiles(directory, "*.icon")
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Skip(MaximumIcons)) file.Delete();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Disk failure must not invalidate the already exact memory icon.
        }
        finally
        {
            // After a successful move the temporary file no longer exists and this delete does
            // nothing; after a failure it removes the partial file.
            if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
            diskGate.Release();
        }
    }
    /// <summary>
    /// Walks from the cache folder up to LocalApplicationData, throwing IOException if any step
    /// lies outside that root or an existing step is a reparse point; for "&lt;root&gt;\A\Favicons"
    /// it checks Favicons, then A, then stops at the root.
    /// </summary>
    private void AssertCacheDirectory()
    {
        var root = Path.GetFullPath(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData));
        var current = Path.GetFullPath(directory);
        while (!string.Equals(current, root, StringComparison.OrdinalIgnoreCase))
        {
            if (!current.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Favicon cache is outside Lorrolix's local data directory.");
            if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Favicon cache directories cannot be links.");
            current = Path.GetDirectoryName(current)
                ?? throw new IOException("Favicon cache directory is invalid.");
        }
    }
    /// <summary>
    /// Hex SHA-256 of the UTF-8 origin plus ".icon".
    /// </summary>
    private string DiskPath(string origin) =>
        Path.Combine(directory,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origin))) + ".icon");

    /// <summary>
    /// Icons are associated with an HTTP origin, not each page of it.
    /// </summary>
    private static string? Origin(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)
            || uri.Scheme is not "http" and not "https") return null;
        return uri.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// True for the bootstrap address, or for a file URI whose folder is exactly Pages under the
    /// app base and whose name is one of five pages; subfolders of Pages do not match.
    /// </summary>
    internal static bool IsInternalAddress(string address)
    {
        if (BrowserBootstrap.IsBootstrapAddress(address))
            return true;
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || !uri.IsFile
            || !string.Equals(Path.GetDirectoryName(uri.LocalPath),
                Path.Combine(AppContext.BaseDirectory, "Pages"), StringComparison.OrdinalIgnoreCase))
            return false;
        var name = Path.GetFileName(uri.LocalPath);
        return name is "start.html" or "private.html" or "settings.html"
            or "error.html" or "hunting.html";
    }

    /// <summary>
    /// Removes the selected ordinary origin from memory and disk. This is the feature's
    /// explicit forget operation; private tab identities stay memory-only and scoped.
    /// </summary>
    public async Task ForgetOriginAsync(string address)
    {
        var origin = Origin(address);
        if (origin is null) return;
        lock (gate)
        {
            if (disposed) return;
            // Counted per origin, so overlapping forgets of one origin keep new resolves out until
            // the last one ends.
            purgingOrigins[origin] = purgingOrigins.GetValueOrDefault(origin) + 1;
            // Only ordinary requests for this origin are cancelled; private scopes for the same
            // origin are untouched.
            CancelRequests(key => key.Scope.Length == 0 && key.Origin == origin);
            var keys = misses.Keys.Where(key => key.Scope.Length == 0 && key.Origin == origin).ToArray();
            foreach (var key in keys) misses.Remove(key);
        }
        var acquired = false;
        try
        {
            await diskGate.WaitAsync(lifetime.Token).ConfigureAwait(false);
            acquired = true;
            AssertCacheDirectory();
            // Removed after waiting for diskGate, so an entry stored while waiting is dropped too.
            lock (gate) cache.Remove((string.Empty, origin));
            if (File.Exists(DiskPath(origin))) File.Delete(DiskPath(origin));
        }
        finally
        {
            if (acquired) diskGate.Release();
            lock (gate)
            {
                // Decremented in finally, so a disk error does not block resolves for the origin
                // forever; that error still propagates and skips Changed.
                var generation = purgingOrigins[origin] - 1;
                purgingOrigins[origin] = generation;
                if (generation == 0) purgingOrigins.Remove(origin);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>Drops private identities and cancels unfinished work for one completed tab.</summary>
    public void ForgetPrivateScope(string scope)
    {
        // An empty scope would match ordinary entries, so it is ignored.
        if (string.IsNullOrEmpty(scope)) return;
        lock (gate)
        {
            // Clears requests, icons and misses for this scope only; no Changed event is raised.
            CancelRequests(key => key.Scope == scope);
            foreach (var key in cache.Keys.Where(key => key.Scope == scope).ToArray()) cache.Remove(key);
            foreach (var key in misses.Keys.Where(key => key.Scope == scope).ToArray()) misses.Remove(key);
        }
    }

    /// <summary>
    /// Callers must hold gate. Entries are removed from pending before cancelling, so a new call
    /// for the same key starts fresh, and the cancelled CompleteAsync then finds no entry or a
    /// different one and leaves it alone.
    /// </summary>
    private void CancelRequests(Func<(string Scope, string Origin, string Key), bool> matches)
    {
        foreach (var work in pending.Where(pair => matches(pair.Key)).ToArray())
        {
            pending.Remove(work.Key);
            work.Value.Cancellation.Cancel();
        }
    }

    /// <summary>
    /// Marks the service disposed under gate first, so Remember, priming and resolves stop storing
    /// before the network client is torn down.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            CancelRequests(_ => true);
            cache.Clear();
            misses.Clear();
        }
        // Cancelling lifetime also cancels every linked request source and ends waits on diskGate.
        lifetime.Cancel();
        client.Dispose();
        // Completions still in flight after disposal raise nothing.
        Changed = null;
    }

    /// <summary>
    /// Loads the packaged brand image decoded at 32 pixels wide, read fully at EndInit and frozen;
    /// load errors of the listed kinds return the globe.
    /// </summary>
    private static ImageSource CreateLorrolixIcon()
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/assets/brand/lorrolix-mark.png", UriKind.Absolute);
            image.DecodePixelWidth = 32;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or NotSupportedException)
        {
            // This works only because GlobeIcon is declared above LorrolixIcon: static
            // initializers run in textual order, so GlobeIcon is already set here.
            return GlobeIcon;
        }
    }

    /// <summary>
    /// Draws a grey globe in a 16-unit box: an outer circle of radius 6 at (8, 8), a narrow inner
    /// ellipse and three horizontal lines, frozen for use on any thread.
    /// </summary>
    private static ImageSource CreateGlobe()
    {
        var group = new DrawingGroup();
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(165, 165, 165)), 1.2);
        group.Children.Add(new GeometryDrawing(null, pen, new EllipseGeometry(new Point(8, 8), 6, 6)));
        group.Children.Add(new GeometryDrawing(null, pen, new EllipseGeometry(new Point(8, 8), 2.7, 6)));
        group.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M2,8 L14,8 M3,5 L13,5 M3,11 L13,11")));
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    /// <summary>Drawn globe used instead of a broken image or speculative guess.</summary>
    public static ImageSource GlobeIcon { get; } = CreateGlobe();

    /// <summary>Built-in browser mark shown for Lorrolix's trusted internal pages.</summary>
    public static ImageSource LorrolixIcon { get; } = CreateLorrolixIcon();
}
