using CefSharp;

namespace Lorrolix.Shell;

/// <summary>
/// One tab's claim on a browsing context. Normal tabs share the persistent profile; a private
/// session owns an in-memory context that goes with it. Dispose gives the claim back.
/// </summary>
public sealed class TabSession : IDisposable
{
    private readonly bool persistent;
    private readonly Action release;
    private readonly Func<Task> delete;
    private readonly HashSet<string> origins = new(StringComparer.Ordinal);

    internal TabSession(string sessionId, bool isPrivate, bool persistent, string? cacheDirectory, IRequestContext context,
        Action release, Func<Task> delete)
    {
        SessionId = sessionId;
        IsPrivate = isPrivate;
        this.persistent = persistent;
        CacheDirectory = cacheDirectory;
        Context = context;
        this.release = release;
        this.delete = delete;
    }

    public string SessionId { get; }
    public bool IsPrivate { get; }
    /// <summary>Data lives in the shared normal profile, so clearing one tab clears by site.</summary>
    public bool IsSharedProfile => persistent;
    public string? CacheDirectory { get; }
    public string? CachePath => CacheDirectory;
    public IRequestContext Context { get; }
    public bool IsDisposed { get; private set; }

    /// <summary>Remembers the origins this session visited, so its data can be cleared by origin.</summary>
    public void TrackAddress(string? address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return;
        lock (origins) if (origins.Count < 1000) origins.Add(uri.GetLeftPart(UriPartial.Authority));
    }

    public Task FlushCookiesAsync(CancellationToken cancellationToken = default) => FlushContextCookiesAsync(Context, cancellationToken);

    public static async Task FlushContextCookiesAsync(IRequestContext context, CancellationToken cancellationToken)
    {
        if (context.IsDisposed || context.GetCookieManager(null) is not { } cookies) return;
        await cookies.FlushStoreAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Clears cookies and stored data of one site, over both schemes, through the given browser.</summary>
    public async Task ClearSiteDataAsync(IChromiumWebBrowserBase browser, string siteAddress)
    {
        if (!Uri.TryCreate(siteAddress, UriKind.Absolute, out var site) || site.Scheme is not ("http" or "https")) return;
        using var client = browser.GetDevToolsClient();
        foreach (var scheme in new[] { "https", "http" })
            await client.Storage.ClearDataForOriginAsync(scheme + "://" + site.Authority, "all").ConfigureAwait(false);
    }

    /// <summary>Clears everything this session's own context holds: cookies, cache and the data of
    /// every origin it visited.</summary>
    public async Task ClearRuntimeDataAsync(IChromiumWebBrowserBase browser)
    {
        string[] visited;
        lock (origins) visited = [.. origins];
        using var client = browser.GetDevToolsClient();
        await client.Network.ClearBrowserCookiesAsync().ConfigureAwait(false);
        await client.Network.ClearBrowserCacheAsync().ConfigureAwait(false);
        foreach (var origin in visited) await client.Storage.ClearDataForOriginAsync(origin, "all").ConfigureAwait(false);
    }

    public async Task DisposeAndDeleteAsync()
    {
        Dispose();
        await delete().ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;
        // The shared normal context belongs to the factory; a private one goes with its tab.
        if (!persistent) Context.Dispose();
        release();
    }
}
