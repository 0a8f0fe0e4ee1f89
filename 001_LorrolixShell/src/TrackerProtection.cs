using System.Collections.Concurrent;
using CefSharp;

namespace Lorrolix.Shell;

/// <summary>
/// Lorrolix Shield for one profile: the Brave filter engine, the saved per-site choices, the
/// blocked counts and the request handlers that apply them. A private session's site choices live
/// in memory until ClearPrivateSession. While the engine is not ready, a short built-in list of
/// tracker hosts still blocks (the "limited host protection" the status names).
/// </summary>
internal sealed class TrackerProtection : IDisposable
{
    private static readonly string[] TrackerHosts =
    [
        "doubleclick.net", "googlesyndication.com", "googleadservices.com", "google-analytics.com", "googletagmanager.com",
        "connect.facebook.net", "scorecardresearch.com", "quantserve.com", "criteo.com", "criteo.net", "taboola.com",
        "outbrain.com", "adnxs.com", "amazon-adsystem.com", "moatads.com", "pubmatic.com", "rubiconproject.com",
        "casalemedia.com", "hotjar.com", "adsrvr.org"
    ];
    private readonly ShieldPreferencesStore sites = new();
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, bool>> privateSites = new(StringComparer.Ordinal);
    private readonly Lazy<BraveAdblockService> engine = new(() => new BraveAdblockService());
    private long blocked;
    private int unpublished;

    /// <summary>Made on first use: the first window, request or icon that needs it starts the engine.</summary>
    internal BraveAdblockService Engine => engine.Value;
    internal ShieldStats Stats { get; } = new();
    /// <summary>Strict mode also applies the built-in tracker hosts while the engine is ready.</summary>
    internal bool StrictBlocking { get; set; }
    /// <summary>Raised when a choice changes, and after a page load that blocked something.</summary>
    internal event Action? StateChanged;

    /// <summary>The default for sites without a saved choice.</summary>
    internal bool IsEnabled
    {
        get => sites.GetEnabled(ShieldPreferencesStore.DefaultPolicyKey);
        set
        {
            sites.SetEnabled(ShieldPreferencesStore.DefaultPolicyKey, value);
            StateChanged?.Invoke();
        }
    }

    internal Exception? SitePreferencesLoadError => sites.LoadError;
    /// <summary>Requests blocked since the browser started.</summary>
    internal long BlockedCount => Interlocked.Read(ref blocked);

    /// <summary>The exact host of an http or https address; null for pages that have no site.</summary>
    internal static string? GetSiteKey(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0
            ? uri.IdnHost.ToLowerInvariant() : null;

    /// <summary>
    /// The private session's choice, else the saved choice, else the default. Internal pages
    /// follow the default, and a site whose page crashed twice rests until restart.
    /// </summary>
    internal bool GetSiteProtectionEnabled(string? url, string? privateSession = null)
    {
        if (GetSiteKey(url) is not { } key) return IsEnabled;
        if (PageRescue.Level(url!) >= 2) return false;
        if (privateSession is not null && privateSites.TryGetValue(privateSession, out var choices) && choices.TryGetValue(key, out var chosen)) return chosen;
        return sites.GetEnabled(key, IsEnabled);
    }

    /// <summary>A private session's choice is kept only in memory.</summary>
    internal void SetSiteProtectionEnabled(string url, bool enabled, string? privateSession = null)
    {
        var key = GetSiteKey(url) ?? throw new ArgumentException("Shield choices belong to websites.");
        if (privateSession is null) sites.SetEnabled(key, enabled);
        else privateSites.GetOrAdd(privateSession, _ => new(StringComparer.Ordinal))[key] = enabled;
        StateChanged?.Invoke();
    }

    internal long GetSiteBlockedCount(string? url, string? privateSession) =>
        GetSiteKey(url) is { } key ? Stats.Blocked(key, privateSession).Sum(entry => entry.Count) : 0;

    /// <summary>Publishes the counts of the page that just loaded, once, if anything was blocked.</summary>
    internal void RecordPage()
    {
        if (Interlocked.Exchange(ref unpublished, 0) != 0) StateChanged?.Invoke();
    }

    internal void ClearPrivateSession(string sessionId)
    {
        privateSites.TryRemove(sessionId, out _);
        Stats.ForgetPrivate(sessionId);
    }

    /// <summary>
    /// For icon and artwork downloads made by the shell on a page's behalf: the address to fetch,
    /// or null when Shield blocks it for that page.
    /// </summary>
    internal string? PrepareIconRequest(string url, string pageAddress, string? privateScope) =>
        Blocks(url, pageAddress, "image", "GET", privateScope) ? null : url;

    /// <summary>
    /// The request handler of one browser. Every callback but the first three is optional; the
    /// navigation callbacks see main-frame navigations only.
    /// </summary>
    internal IRequestHandler CreateRequestHandler(
        string? privateSession,
        Action recordNavigationStarting,
        Func<string, TransitionType, bool> cancelNavigation,
        Action<string, TransitionType, bool, bool>? observeNavigation = null,
        Action<int, string, string>? observeInitiator = null,
        Func<string, Task>? prepareDocument = null,
        Func<string, WindowOpenDisposition, bool, bool>? openNewTab = null,
        Action<CefTerminationStatus, int, string>? pageEnded = null,
        Func<string, bool, string, int, IAuthCallback, bool>? signIn = null,
        Action<string, string>? observePolicy = null) =>
        new TrackerRequestHandler(this, privateSession, recordNavigationStarting, cancelNavigation, observeNavigation,
            observeInitiator, prepareDocument, openNewTab, pageEnded, signIn, observePolicy);

    /// <summary>True when the request is blocked on that page; a block is counted.</summary>
    internal bool Blocks(string url, string pageUrl, string type, string method, string? privateSession)
    {
        if (GetSiteKey(pageUrl) is not { } page || GetSiteKey(url) is not { } target || !GetSiteProtectionEnabled(pageUrl, privateSession)) return false;
        var decision = Engine.Check(url, pageUrl, type, method);
        var listed = (StrictBlocking || !Engine.IsReady) && Listed(target, page);
        if (!listed && (!decision.Matched || decision.Exception)) return false;
        Stats.Record(page, target, privateSession);
        Interlocked.Increment(ref blocked);
        Interlocked.Exchange(ref unpublished, 1);
        return true;
    }

    /// <summary>A request to a built-in tracker host, from a page that is not on that tracker's own site.</summary>
    internal static bool Listed(string host, string page) =>
        TrackerHosts.FirstOrDefault(tracker => OnHost(host, tracker)) is { } tracker && !OnHost(page, tracker);

    /// <summary>The host itself or one of its dot-separated subdomains.</summary>
    private static bool OnHost(string host, string tracker) => host == tracker || host.EndsWith("." + tracker, StringComparison.Ordinal);

    public void Dispose()
    {
        if (engine.IsValueCreated) Engine.Dispose();
        Stats.Dispose();
    }
}

/// <summary>
/// Applies Shield to a browser's requests and passes its navigation, new-tab, crash and sign-in
/// events and its main frame's permissions policy to the window that owns it.
/// </summary>
internal sealed class TrackerRequestHandler(
    TrackerProtection protection, string? privateSession, Action recordNavigationStarting,
    Func<string, TransitionType, bool> cancelNavigation, Action<string, TransitionType, bool, bool>? observeNavigation,
    Action<int, string, string>? observeInitiator, Func<string, Task>? prepareDocument,
    Func<string, WindowOpenDisposition, bool, bool>? openNewTab, Action<CefTerminationStatus, int, string>? pageEnded,
    Func<string, bool, string, int, IAuthCallback, bool>? signIn, Action<string, string>? observePolicy) : CefSharp.Handler.RequestHandler
{
    private readonly Resources resources = new(protection, privateSession, observePolicy);

    protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
    {
        if (!frame.IsMain) return false;
        recordNavigationStarting();
        if (cancelNavigation(request.Url, request.TransitionType)) return true;
        observeNavigation?.Invoke(request.Url, request.TransitionType, isRedirect, userGesture);
        // The page filter pauses the new document itself, so the navigation does not wait here.
        prepareDocument?.Invoke(request.Url).ContinueWith(task => CrashLog.Write("Shield document preparation failed", task.Exception),
            TaskContinuationOptions.OnlyOnFaulted);
        return false;
    }

    protected override bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        => openNewTab?.Invoke(targetUrl, targetDisposition, userGesture) ?? false;

    protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
        bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
    {
        // Downloads start as main-frame navigations; their initiator is remembered for the
        // download rules.
        if ((isNavigation || isDownload) && frame?.IsMain != false) observeInitiator?.Invoke(browser.Identifier, request.Url, requestInitiator);
        return resources;
    }

    protected override bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port,
        string realm, string scheme, IAuthCallback callback)
        => signIn?.Invoke(originUrl, isProxy, host, port, callback) ?? false;

    protected override void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage)
        => pageEnded?.Invoke(status, errorCode, errorMessage);

    private sealed class Resources(TrackerProtection protection, string? privateSession, Action<string, string>? observePolicy) : CefSharp.Handler.ResourceRequestHandler
    {
        protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            if (request.ResourceType == ResourceType.MainFrame) return CefReturnValue.Continue;
            return protection.Blocks(request.Url, browser.MainFrame.Url, Kind(request.ResourceType), request.Method, privateSession)
                ? CefReturnValue.Cancel : CefReturnValue.Continue;
        }

        protected override IResponseFilter? GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            // The main frame's Permissions-Policy header is passed on for the site controls.
            if (request.ResourceType == ResourceType.MainFrame) observePolicy?.Invoke(request.Url, response.GetHeaderByName("Permissions-Policy"));
            var page = browser.MainFrame.Url;
            return YouTubeEmbedAds.Applies(request.Url, TrackerProtection.GetSiteKey(page) ?? "")
                && protection.GetSiteProtectionEnabled(page, privateSession) ? new YouTubeEmbedAds.AdFilter(request.Url) : null;
        }

        /// <summary>The filter-list request type of a Chromium resource.</summary>
        private static string Kind(ResourceType type) => type switch
        {
            ResourceType.SubFrame => "subdocument",
            ResourceType.Stylesheet => "stylesheet",
            ResourceType.Script or ResourceType.Worker or ResourceType.SharedWorker or ResourceType.ServiceWorker => "script",
            ResourceType.Image or ResourceType.Favicon => "image",
            ResourceType.FontResource => "font",
            ResourceType.Object or ResourceType.PluginResource => "object",
            ResourceType.Media => "media",
            ResourceType.Xhr => "xmlhttprequest",
            ResourceType.Ping or ResourceType.CspReport => "ping",
            _ => "other",
        };
    }
}
