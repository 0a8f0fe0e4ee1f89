using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// Returns false only for dispositions it does not handle. A rejected URL also returns true, so
    /// the caller cannot tell a dropped link from an opened one.
    /// </summary>
    private bool OpenLinkInNewTab(ChromiumWebBrowser source, bool isPrivate, string? url, WindowOpenDisposition disposition)
    {
        if (disposition is not (WindowOpenDisposition.NewBackgroundTab or WindowOpenDisposition.NewForegroundTab or WindowOpenDisposition.NewPopup or WindowOpenDisposition.NewWindow))
            return false;
        // A null or relative url fails TryCreate, so it is rejected together with any scheme
        // outside http, https, file and view-source.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var requestedUri)
            || requestedUri.Scheme is not ("http" or "https" or "file" or "view-source"))
            return true;
        // Only a background tab stays unselected. Popups and new-window requests open as
        // foreground tabs.
        bool select = disposition != WindowOpenDisposition.NewBackgroundTab;
        // The owner is looked up on the dispatcher. A source tab that closed, started burning or
        // began closing before this runs opens no child.
        QueueUi(() =>
        {
            var owner = tabs.FirstOrDefault(tab => tab.Browser == source);
            if (clearingBrowsingData || owner is null || owner.IsBurning || owner.BrowserClosing)
                return;
            AddTab(url, select, isPrivate, null, trailOpener: ObservedTrailNode(owner));
        }, System.Windows.Threading.DispatcherPriority.Normal);
        return true;
    }

#if NAVIGATION_ATTACH_DUPLICATE // duplicate of TabBrowserHooks (MainWindow.TabBrowserHooks.cs), which AttachBrowser in MainWindow.AttachBrowserAndMenuActions.cs wires
    private void AttachBrowser(BrowserTab tab, ChromiumWebBrowser browser)
    {
        browser.MenuHandler = new PageContextMenuHandler(this, tab, OpenInspector, OpenWebsitePanel);
        PrepareBrowserPresentation(tab, browser, tab.PendingAddress ?? tab.Address);
        // Creation is deferred to the pending address only for http or https and only before
        // native creation was requested. Navigate later clears CreationAddress and skips a second
        // Load when the addresses match.
        if (browser is TabWebBrowser pending && !pending.NativeCreationRequested
            && tab.PendingAddress is { } deferredAddress
            && Uri.TryCreate(deferredAddress, UriKind.Absolute, out var deferredUri)
            && deferredUri.Scheme is "http" or "https")
        {
            pending.CreationAddress = deferredAddress;
            browser.Address = deferredAddress;
        }
        // Set through Interlocked in DetachBrowserEvents so the teardown runs at most once.
        int detached = 0;
        var documentOwner = services.Documents.Attach(tab.Session.SessionId);
        var permissionHandler = CreatePermissionHandler((TabWebBrowser)browser, tab.Session, BrowserPurpose.Tab);
        browser.PermissionHandler = permissionHandler;
        browser.LifeSpanHandler = new ShellLifeSpanHandler(this, tab, tab.BrowserClosed);
        browser.JsDialogHandler = new ShellJsDialogHandler(this, tab);
        var activity = new TabActivityGuard(browser, services.Downloads, tab.IsPrivate, downloadWindowScope);
        tab.DownloadSources.Add(activity.DownloadSource);
        // Only private tabs pass their session id. Normal tabs get null.
        var pageFilter = new BravePageFilter(browser, protection, tab.IsPrivate
            ? tab.Session.SessionId : null);
        tab.PageFilter = pageFilter;
        if (browser is TabWebBrowser shieldedBrowser)
            shieldedBrowser.PrepareShieldDocument = pageFilter.PrepareMainDocumentAsync;
        tab.Activity = activity;
        var detachIdentity = InitializeTabIdentity(tab, browser);
        browser.FindHandler = new PageFindHandler(this, tab, browser);
        browser.DownloadHandler = activity.DownloadHandler;
        tab.TitleChangedHandler = (_, _) =>
        {
            // Every handler captures this browser. Once the tab holds another browser, or the
            // window or tab is closing, the handler does nothing.
            if (!IsCurrentBrowser(tab, browser))
                return;
            // While a hidden bootstrap page is loaded, the tab shows the title of the address it
            // is about to load, not the bootstrap page's title.
            tab.Title = IsHiddenBootstrapAddress(browser.Address)
                && ExtractBootstrapPendingAddress(browser.Address) is string pendingAddress
                    ? PageTitle(pendingAddress) : browser.Title;
            tab.PageHasFocus = browser.IsKeyboardFocused;
            RefreshActivityDisplay();
            if (tab == activeTab)
                UpdateAddressText(true);
        };
        BrowserTitleDescriptor.AddValueChanged(browser, tab.TitleChangedHandler);
        tab.AddressChangedHandler = (_, _) =>
        {
            if (!IsCurrentBrowser(tab, browser))
                return;
            if (IsHiddenBootstrapAddress(browser.Address)
                && ExtractBootstrapPendingAddress(browser.Address) is string pendingAddress)
            {
                // The tab's address is only replaced while it still holds a bootstrap address, so
                // an address already set by Navigate is kept.
                if (IsBootstrapAddress(tab.Address))
                    tab.Address = pendingAddress;
                tab.Title = PageTitle(pendingAddress);
            }
            else
            {
                tab.Address = browser.Address;
            }
            tab.PageHasFocus = browser.IsKeyboardFocused;
            // Favicons are never requested for private tabs or for an empty address.
            if (!tab.IsPrivate && tab.Address is { Length: > 0 })
                services.Favicons.Request(tab.Session, tab.Address);
            if (tab == activeTab)
                UpdateAddressText();
            RefreshWorkspaceViews();
        };
        BrowserAddressDescriptor.AddValueChanged(browser, tab.AddressChangedHandler);
        // Deferred to ApplicationIdle, so initialization is checked again when the action runs.
        EventHandler initialized = (_, _) => QueueUi(delegate
        {
            if (!IsCurrentBrowser(tab, browser) || !browser.IsBrowserInitialized)
                return;
            PrepareBrowserPresentation(tab, browser, tab.PendingAddress ?? tab.Address);
            InitializeZoom(tab, browser);
            NavigatePendingBootstrap(tab, browser);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        DependencyPropertyChangedEventHandler visibilityChanged = (sender, e) =>
        {
            if (IsCurrentBrowser(tab, browser))
                BrowserVisibilityChanged(sender, e);
        };
        EventHandler<LoadingStateChangedEventArgs> loading = (_, e) => QueueUi(delegate
        {
            if (!IsCurrentBrowser(tab, browser))
                return;
            tab.PageHasFocus = browser.IsKeyboardFocused;
            tab.IsLoading = e.IsLoading;
            // The bar is indeterminate only while loading with no known progress value.
            if (tab == activeTab)
                ProgressBar.IsIndeterminate = e.IsLoading && tab.LoadingProgress is null;
            UpdateAddressProgress();
            UpdateAddressIndicators();
            RefreshReloadAvailability();
            RefreshZoomDisplay();
        });
        EventHandler<FrameLoadStartEventArgs> frameStart = (_, e) => QueueUi(delegate
        {
            if (!IsCurrentBrowser(tab, browser))
                return;
            activity.SetTransfer(TransferKind.Navigation, $"Navigating to {FriendlyUrl(e.Url)}");
            RefreshActivityDisplay();
        });
        string? searchAdSession = tab.IsPrivate ? tab.Session.SessionId : null;

        EventHandler<FrameLoadEndEventArgs> frameEnd = (_, e) => QueueUi(delegate
        {
            if (!IsCurrentBrowser(tab, browser))
                return;
            tab.PageHasFocus = browser.IsKeyboardFocused;
            RefreshReloadAvailability();
            activity.FinishTransfer();
            // ??= assigns only while resourcesTab is null. The first main-frame load of the
            // resources page claims the tab, and history is then skipped for it.
            resourcesTab ??= e.Frame.IsMain && MainWindow.IsResourcesPage(browser.Address) ? tab : null;
            if (e.Frame.IsMain)
                protection.RecordPage();
            ApplyZoomToFrame(tab, e.Frame);
            if (e.Frame.IsMain)
            {
                tab.PageHasFocus = browser.IsKeyboardFocused;
                _ = RefreshBackAvailabilityAsync(tab, browser);
                SendSettingsSnapshot(tab, "", null, null, true);
                if (settings.Current.HistoryEnabled && resourcesTab != tab)
                    AddHistory(browser.Address, browser.Title);
                UpdateProtection();
            }
            UpdateDashboard(tab);
            if (e.Frame.IsMain)
            {
                UpdateAddressIndicators();
                RefreshZoomDisplay();
                if (tab.IsSelected)
                    RefreshExtensionPins();
            }
            TryRevealBrowserAsync(tab, browser).FireAndForget();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        EventHandler<LoadErrorEventArgs> loadError = (_, e) => QueueUi(delegate
        {
            if (!IsCurrentBrowser(tab, browser))
                return;
            // A failed load ends page fullscreen for this tab.
            if (pageFullscreenTab == tab)
                EndPageFullscreen();
            activity.FinishTransfer();
            if (tab.IsLoading)
            {
                tab.IsLoading = false;
                if (tab == activeTab)
                    ProgressBar.IsIndeterminate = false;
                UpdateAddressProgress();
            }
            RefreshReloadAvailability();
            // Aborted loads are ignored, and a failure of an error page itself is never
            // re-presented.
            if (e.ErrorCode != CefErrorCode.Aborted && !IsErrorPage(e.FailedUrl))
                PresentNavigationError(tab, browser, e.FailedUrl, e.ErrorCode, e.ErrorText,
                    new Uri(e.FailedUrl).Scheme is "http" or "https", null);
        });
        PageScriptBridge? scriptBridge = null;
        EventHandler<JavascriptMessageReceivedEventArgs> javascript = (_, e) => QueueUi(delegate
        {
            if (!IsCurrentBrowser(tab, browser))
                return;
            // Extension messages always get a look. The chain below stops at the first handler
            // that claims the message.
            _ = HandleExtensionJavascriptMessageAsync(tab, browser, e);
            // scriptBridge is assigned after this lambda is built. The captured variable is read
            // at call time, and null until then.
            if (TryComposeServiceScriptEvent(tab, browser, e.Frame.Url, e)
                || scriptBridge is not null && scriptBridge.TryHandle(e)
                || TryShellContextMenu(e) || TryTrailEvent(tab, browser, e.Frame.Url, e)
                || TrySettingsHistoryMessage(tab, browser, e.Frame.Url, e)
                || TryResearchMessage(tab, browser, e.Frame.Url, e)
                || TryReadingMessage(tab, browser, e.Frame.Url, e)
                || TryHuntingMessage(tab, browser, e.Frame.Url, e)
                || TryProtectionDecision(tab, browser, e.Frame.Url, e)
                || TryDriveMessage(browser, e.Frame.Url, e)
                || TryYoutubePoll(tab, browser, e.Frame.Url, e))
                return;
            // A close request is honoured only from a trusted frame in a browser that may run
            // scripts.
            if (!IsTrustedUrl(e.Frame.Url) || !NativeRenderer.LorrolixCanRunScripts(browser)
                || !IsClose(e.Frame.Url))
                return;
            // A visible, selected tab steps back in history. Any other tab is sent to Home.
            if (tab == activeTab && tab.IsSelected
                    && IsTabPresented(tab)
                    && browser.CanGoBack)
            {
                tab.PendingAddress = null;
                browser.Back();
            }
            else
            {
                tab.PendingAddress = Home;
                Navigate(tab, Home);
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        scriptBridge = new PageScriptBridge(browser, (command, succeeded, result) =>
        {
            if (IsCurrentBrowser(tab, browser))
                HandlePageScriptResult(tab, browser, command, succeeded, result);
        });
        browser.IsBrowserInitializedChanged += initialized;
        browser.IsVisibleChanged += visibilityChanged;
        browser.LoadingStateChanged += loading;
        browser.FrameLoadStart += frameStart;
        browser.FrameLoadStart += ChromeWebStoreCompat.OnFrameLoadStart;
        browser.FrameLoadStart += (_, e) =>
        { searchAdSession = AdHost(e.Frame.Url) is not null ? null : tab.IsPrivate ? tab.Session.SessionId : null; };
        browser.FrameLoadEnd += frameEnd;
        browser.LoadError += loadError;
        browser.JavascriptMessageReceived += javascript;
        // The delegates are copied so detach removes exactly the ones added here, even if the
        // tab's handler properties are later replaced.
        var addressChanged = tab.AddressChangedHandler;
        var titleChanged = tab.TitleChangedHandler;
        tab.DetachBrowserEvents = () =>
        {
            if (Interlocked.Exchange(ref detached, 1) != 0)
                return;
            BrowserTitleDescriptor.RemoveValueChanged(browser, titleChanged);
            BrowserAddressDescriptor.RemoveValueChanged(browser, addressChanged);
            browser.IsBrowserInitializedChanged -= initialized;
            browser.IsVisibleChanged -= visibilityChanged;
            browser.LoadingStateChanged -= loading;
            browser.FrameLoadStart -= frameStart;
            browser.FrameLoadStart -= ChromeWebStoreCompat.OnFrameLoadStart;
            browser.FrameLoadEnd -= frameEnd;
            browser.LoadError -= loadError;
            browser.JavascriptMessageReceived -= javascript;
            browser.MenuHandler = null;
            browser.PermissionHandler = null;
            browser.LifeSpanHandler = null;
            browser.JsDialogHandler = null;
            browser.FindHandler = null;
            browser.DownloadHandler = null;
            tab.DownloadSources.Remove(activity.DownloadSource);
            // The tab's filter is cleared only if it is still this one, so a newer browser's
            // filter is kept.
            if (tab.PageFilter == pageFilter)
                tab.PageFilter = null;
            pageFilter.Dispose();
            if (documentOwner is not null)
                services.Documents.Forget(documentOwner);
            detachIdentity?.Invoke();
        };
    }
#endif

    /// <summary>
    /// True only while neither the window nor the tab is closing and this browser is still the
    /// tab's browser in the tab list.
    /// </summary>
    private bool IsCurrentBrowser(BrowserTab tab, ChromiumWebBrowser browser) =>
        !closed && !closingNativeViews && !tab.BrowserClosing && !browser.IsDisposed
        && tab.Browser == browser && tabs.Contains(tab);
}
