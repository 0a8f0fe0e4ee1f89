/*
 * Connects one Chromium browser control to its tab and window, along with three small menu and
 * prompt helpers. TabBrowserHooks holds the tab, the browser and the per-tab services, and its
 * handlers react to initialization, visibility, loading, frame start and end, load errors, address
 * and title changes, and page script messages. Most handlers first check IsCurrent, meaning the
 * hooks are not detached and the window still treats this browser as the tab's. They then queue
 * the UI work through QueueUi and check again inside it. Detach runs once: it releases the per-tab
 * services and unsubscribes the handler delegates kept in its fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    private sealed partial class SavedBookmarksMenu
{
    /// <summary>
    /// The body runs only on the first call, because built is set before any work, so later
    /// openings keep the items from that first build.
    /// </summary>
    internal void BuildSavedMenu(object? a, RoutedEventArgs b)
    {
        if (built)
            return;
        built = true;
        saved.Items.Clear();
        // The manage row and a separator always come first; the ??= keeps one delegate instance
        // for the handler across calls.
        owner.Row(saved, "Manage bookmarks and folders",
            "@FolderGlyph", "", openManager ?? (openManager = OpenBookmarkManager), true);
        owner.Separate(saved);
        bool listed = false;
        // Lists at most 30 bookmarks that pass OutsideFolderFilter, in the order of
        // owner.bookmarks; with 45 matches, the first 30 appear.
        foreach (var bookmark in
                 owner.bookmarks.Where(OutsideFolderFilter.Instance.Matches).Take(30))
        {
            listed = true;
            var item = new MenuItem {
                Header = bookmark.Title,
                ToolTip = bookmark.Address,
                Style = (Style)owner.FindResource("AppMenuItemStyle"),
                Icon = new Image {
                    Source = owner.GetBookmarkIcon(bookmark.Address),
                    Width = 16,
                    Height = 16
                }
            };
            // The tab is resolved at click time, not build time, so the bookmark opens in
            // whichever tab is active then; with no active tab the click does nothing.
            item.Click += (_, _) => {
                if (owner.activeTab != null)
                    owner.Navigate(owner.activeTab, bookmark.Address);
            };
            saved.Items.Add(item);
        }
        // listed stays false when the filter yields nothing, and a disabled placeholder then takes
        // the place of the list.
        if (!listed)
            saved.Items.Add(new MenuItem {
                Header = "No saved bookmarks yet",
                IsEnabled = false,
                Style = (Style)owner.FindResource("AppMenuItemStyle")
            });
    }
    internal void OpenBookmarkManager()
    {
        owner.ShowBookmarkManager(null);
    }
}
    private sealed class ZoomMenuState
{
    public TextBlock percent;
    public MainWindow owner;
    internal void RefreshPercent()
    {
        // With no active tab the label falls back to 100; a tab at ZoomPercent 125 shows "125%".
        percent.Text = (owner.activeTab?.ZoomPercent ?? 100) + "%";
    }
    internal void ZoomOut()
    {
        // The label is refreshed after ChangeZoom, so it shows the level that results from the
        // step.
        owner.ChangeZoom(-1);
        RefreshPercent();
    }
    internal void ZoomIn()
    {
        owner.ChangeZoom(1);
        RefreshPercent();
    }
    internal void EnterFullscreen()
    {
        // The app menu is closed before going fullscreen; if appMenu is null, that step is
        // skipped.
        owner.appMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        owner.ChangeFullscreen(true);
    }
}
    private sealed class WebsitePrompt
{
    public TextBox @field;
    public TextBlock error;
    public MainWindow owner;
    internal void Submit()
    {
        var value = @field.Text.Trim();
        if (!value.Contains("://", StringComparison.Ordinal))
            value = "https://" + value;
        // Accepts only absolute http or https addresses with a non-empty host, no user:password
        // part and no control characters anywhere in the text.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme is "https" or "http") && uri.Host.Length > 0 &&
            uri.UserInfo.Length == 0 && !value.Any(char.IsControl))
        {
            // AddTab may return null; then nothing is moved, but the popups still close.
            var tab = owner.AddTab(uri.AbsoluteUri);
            if (tab != null)
                owner.MoveToVertical(tab);
            owner.CloseAllPopups();
            return;
        }
        // On rejection the typed text stays in the field so it can be corrected.
        error.Text = "Enter a website address, such as wikipedia.org.";
    }
    internal void OnKeyDown(object? a, KeyEventArgs args)
    {
        // Only Enter submits; marking it handled stops further processing of that key.
        if (args.Key == Key.Enter)
        {
            Submit();
            args.Handled = true;
        }
    }
}
    private sealed class TabBrowserHooks
{
    /// <summary>
    /// Stays 0 while attached and becomes 1 once Detach runs; it is set with Interlocked and read
    /// with Volatile, so the checks hold from whichever thread raises an event.
    /// </summary>
    public int detached;
    public MainWindow owner;
    public BrowserTab tab;
    public ChromiumWebBrowser browser;
    public string documentOwner;
    public TabActivityGuard activity;
    public BravePageFilter pageFilter;
    public LorrolixPermissionHandler permissionHandler;
    public string searchAdSession;
    public System.Action detachIdentity;
    public PageScriptBridge scriptBridge;
    /// <summary>
    /// These delegates are the exact instances subscribed to the browser, kept so Detach can remove
    /// them.
    /// </summary>
    public EventHandler initialized;
    public DependencyPropertyChangedEventHandler visibilityChanged;
    public EventHandler<LoadingStateChangedEventArgs> loading;
    public EventHandler<FrameLoadStartEventArgs> frameStart;
    public EventHandler<FrameLoadEndEventArgs> frameEnd;
    public EventHandler<LoadErrorEventArgs> loadError;
    public EventHandler<JavascriptMessageReceivedEventArgs> javascript;
    public EventHandler addressChanged;
    public EventHandler titleChanged;
    /// <summary>
    /// False after Detach or once the window no longer pairs this browser with the tab, which lets
    /// late events from a replaced browser be ignored.
    /// </summary>
    internal bool IsCurrent()
    {
        return Volatile.Read(ref detached) == 0 &&
            owner.IsCurrentBrowser(tab, browser);
    }
    internal void OnTitleChanged(object? a, EventArgs b)
    {
        // A bootstrap address or a blank title leaves the tab's previous title in place.
        if (IsCurrent() && !IsBootstrapAddress(browser.Address) &&
            !string.IsNullOrWhiteSpace(browser.Title))
            tab.Title = browser.Title;
        // The page's title usually comes after its address, so the window title of the active
        // tab is refreshed here too.
        if (IsCurrent() && !owner.closed && owner.activeTab == tab)
            owner.Title = owner.WindowTitle(tab);
    }
    /// <summary>
    /// Burning tabs and stale hooks ignore address changes entirely.
    /// </summary>
    internal void OnAddressChanged(object? a, EventArgs b)
    {
        if (!IsCurrent() || tab.IsBurning)
            return;
        // The document registry records the new address with the native navigation version and
        // this hook's documentOwner.
        if (browser is TabWebBrowser loadedNativeBrowser)
            owner.services.Documents.UpdateAddress(
                tab.Session.SessionId, browser.Address,
                loadedNativeBrowser.NativeNavigationVersion,
                documentOwner);
        owner.InvalidateTabPreview(tab);
        // A pending address wins over the browser's, so a queued navigation shows its target
        // instead of the interim page.
        tab.Address = tab.PendingAddress ?? browser.Address;
        // The taskbar document address is dropped once the tab moves to a different presentation
        // address.
        if (tab.TaskbarDocumentAddress != null &&
            !SamePresentationAddress(tab.TaskbarDocumentAddress, tab.Address))
            tab.TaskbarDocumentAddress = null;
        tab.Session.TrackAddress(tab.Address);
        // The reveal is not awaited; bootstrap addresses never trigger it here.
        if (!IsBootstrapAddress(browser.Address))
            _ = owner.TryRevealBrowserAsync(
                tab, browser, null, null,
                allowDegradedReveal: false,
                committedNavigation: true);
        owner.RefreshTabSearchResults();
        owner.RelockSettingsHistory(tab, false);
        owner.RelockResearch(tab);
        owner.RetireUpdatesView(tab);
        tab.SettingsDocumentId = null;
        // While loading, the cursor is restored later by OnLoadingStateChanged when loading ends.
        if (!browser.IsLoading)
            owner.RestoreResearchHistoryCursor(tab, browser);
        // Window-wide state such as the title, popups and address text changes only for the active
        // tab of an open window.
        if (!owner.closed && owner.activeTab == tab)
        {
            owner.Title = owner.WindowTitle(tab);
            owner.CloseAllPopups();
            owner.ResetDashboardContext();
            owner.UpdateAddressIndicators();
            owner.UpdateAddressText();
            if (!browser.IsLoading)
                owner.PublishDashboardPreferences(tab);
        }
    }
    /// <summary>
    /// Recurses while TryRetryAfterTimeout allows a retry, rechecking currency, burning and loading
    /// each time. A failure is logged as a warning and does not stop the readiness record.
    /// </summary>
    internal async Task ObserveActivityAsync()
    {
        if (!IsCurrent() || tab.IsBurning) return;
        try
        {
            await activity.InitializeAsync(); ;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Activity tracking unavailable: {0}",
                ex.Message);
        }
        // No retry is made while the page is loading; OnLoadingStateChanged retries after the load
        // settles.
        if (IsCurrent() && !tab.IsBurning && !browser.IsLoading &&
            activity.TryRetryAfterTimeout())
        {
            await ObserveActivityAsync();
            return;
        }
        if (IsCurrent() && browser is TabWebBrowser lifecycleBrowser)
            lifecycleBrowser.RecordStartupPhase(
                "activity-observation", activity.IsReady);
    }
    /// <summary>
    /// A failed filter start is written to the crash log, and the readiness that results is still
    /// recorded.
    /// </summary>
    internal async Task InitializePageFilterAsync()
    {
        if (!IsCurrent() || tab.IsBurning)
            return;
        try
        {
            await pageFilter.InitializeAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Write("Shield page filtering unavailable", ex);
        }
        if (IsCurrent() && !tab.IsBurning)
        {
            if (browser is TabWebBrowser lifecycleBrowser)
                lifecycleBrowser.RecordStartupPhase(
                    "page-filter-observation", pageFilter.IsReady);
            // The active tab's protection display is refreshed so it reflects whether the filter
            // came up.
            if (owner.activeTab == tab)
                owner.UpdateProtection();
        }
    }
    /// <summary>
    /// The raw event only marks the trace; the real work is deferred to the UI queue.
    /// </summary>
    internal void OnInitializedChanged(object? a, EventArgs b)
    {
        StartupTrace.Mark("tab: initialized event (raw)");
        owner.QueueUi(CompleteInitialization, System.Windows.Threading.DispatcherPriority.Normal);
    }
    internal void CompleteInitialization()
    {
        // InitializationComplete makes this idempotent: a second queued call returns early. It
        // also waits for the browser to report it is initialized.
        if (!IsCurrent() || !browser.IsBrowserInitialized || tab.IsBurning ||
            tab.InitializationComplete)
            return;
        if (browser is TabWebBrowser lifecycleBrowser)
            lifecycleBrowser.RecordStartupPhase("native-ready", true);
        tab.InitializationComplete = true;
        if (owner.activeTab == tab)
            owner.RefreshExtensionPins();
        // Mute is applied and the filter started (not awaited) before any pending address is
        // navigated, now that the native browser is ready.
        ApplyMute(tab);
        _ = InitializePageFilterAsync();
        var pending = tab.PendingAddress;
        if (pending != null)
            owner.Navigate(tab, pending);
        owner.RefreshZoomDisplay();
        owner.RefreshReaderAvailability();
        _ = ObserveActivityAsync();
    }
    internal void OnVisibilityChanged(
        object? a, DependencyPropertyChangedEventArgs b)
    {
        if (IsCurrent())
            owner.RefreshStartPageVisibility();
        // Focus is queued at Input priority only when this tab is the one awaiting keyboard focus
        // and its browser has become visible.
        if (IsCurrent() &&
            browser.IsVisible && owner.keyboardFocusTarget == tab)
            owner.QueueUi(owner.TryFocusRequestedTab,
                System.Windows.Threading.DispatcherPriority.Input);
    }
    internal void OnLoadingStateChanged(object? _, LoadingStateChangedEventArgs e)
    {
        // IsLoading is captured before queueing, so the queued work acts on this event's state
        // even if another event follows.
        var isLoading = e.IsLoading;
        owner.QueueUi(() => {
            // Checked again inside the queued work, because the tab may have been detached or
            // burned while it waited.
            if (!IsCurrent() || tab.IsBurning)
                return;
            tab.IsLoading = isLoading;
            if (isLoading)
                owner.InvalidateTabPreview(tab);
            // The memory cap is told about loading and settling only for the active tab.
            if (isLoading && owner.activeTab == tab) ElasticMemoryCap.PageLoading();
            if (!isLoading)
            {
                if (owner.activeTab == tab) ElasticMemoryCap.PageSettled();
                owner.NavigatePendingBootstrap(tab, browser);
                owner.RestoreResearchHistoryCursor(tab, browser);
                _ = owner.TryRevealBrowserAsync(tab, browser, null, browser.Address);
                owner.ScheduleTabPreview(tab);
                // Activity retry waits for initialization, since CompleteInitialization starts the
                // first observation.
                if (tab.InitializationComplete && activity.TryRetryAfterTimeout())
                    _ = ObserveActivityAsync();
            }
            if (owner.activeTab != tab)
                return;
            owner.UpdateAddressIndicators();
            // Dashboard preferences are pushed only on a normal start page that has no dashboard
            // document yet.
            if (!isLoading && owner.IsNormalStartPage(browser.Address) &&
                owner.dashboardDocumentId == null)
                owner.PublishDashboardPreferences(tab);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
    internal void OnFrameLoadStart(object? _, FrameLoadStartEventArgs e)
    {
        // Only main-frame loads count; subframe starts are ignored.
        if (Volatile.Read(ref detached) != 0 || !e.Frame.IsMain)
            return;
        var loadingAddress = e.Url;
        StartupTrace.Mark(IsBootstrapAddress(loadingAddress)
            ? "tab: load start (bootstrap)" : "tab: load start (page)");
        // This first group runs directly in the event: pending permission requests, release
        // updates and the document record are reset for the new page. The UI side is queued below.
        permissionHandler.CancelPending();
        owner.QueueUi(() => owner.draftCaptures.Remove(tab),
            System.Windows.Threading.DispatcherPriority.Normal);
        owner.services.ReleaseUpdates.RetireDocument(tab.Session.SessionId);
        if (browser is TabWebBrowser nativeBrowser)
            owner.services.Documents.Commit(
                tab.Session.SessionId, loadingAddress,
                nativeBrowser.NativeNavigationVersion, documentOwner);
        tab.Session.TrackAddress(loadingAddress);
        owner.QueueUi(() => {
            if (!IsCurrent() || tab.IsBurning)
                return;
            tab.TaskbarDocumentAddress = null;
            owner.CancelShortcutIconRequests(tab);
            owner.CancelShortcutMediaRequests(tab);
            owner.CancelHomepageSuggestions(tab);
            // Bootstrap loads skip presentation and reveal; only real pages prepare the browser
            // view.
            if (!IsBootstrapAddress(loadingAddress))
            {
                owner.PrepareBrowserPresentation(tab, browser, loadingAddress);
                _ = owner.TryRevealBrowserAsync(
                    tab, browser, null, loadingAddress,
                    allowDegradedReveal: false, committedNavigation: true);
            }
            owner.RelockSettingsHistory(tab, false);
            owner.RelockResearch(tab);
            owner.RetireUpdatesView(tab);
            tab.SettingsDocumentId = null;
            tab.ExtensionManagerDocumentId = null;
            owner.RetirePageTools(tab);
            // The remaining popup and dashboard resets apply to the active tab alone.
            if (owner.activeTab != tab)
                return;
            owner.CloseAllPopups();
            owner.ResetDashboardContext();
            owner.UpdateDashboardAvailability();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
    internal void OnFrameLoadEnd(object? _, FrameLoadEndEventArgs e)
    {
        // The detached check covers every frame, but each piece of work below is limited to the
        // main frame.
        if (Volatile.Read(ref detached) != 0)
            return;
        if (e.Frame.IsMain)
            StartupTrace.Mark("tab: load end (main frame)");
        if (e.Frame.IsMain)
            StartupSnapshot.PageLoaded();
        var loadedAddress = e.Url;
        var httpStatus = e.HttpStatusCode;
        // The UI text script is injected only into Lorrolix pages and only when LanguageWasUsed is
        // true.
        if (e.Frame.IsMain && e.Frame.IsValid &&
            IsLorrolixPage(loadedAddress) && LanguageWasUsed)
            e.Frame.ExecuteJavaScriptAsync(
                UiText.PageScript(), "about:blank");
        if (e.Frame.IsMain)
        owner.QueueUi(() => {
            if (!IsCurrent() || tab.IsBurning)
                return;
            // The Shield badge, start page and Settings hear of what this load blocked.
            owner.protection.RecordPage();
            // When a bootstrap page finishes, the pending navigation starts and the page-level
            // work below is skipped.
            if (IsBootstrapAddress(loadedAddress))
            {
                owner.NavigatePendingBootstrap(tab, browser);
                return;
            }
            // Restores scroll once: the flag is cleared before the script runs. Blank, start and
            // settings pages are excluded, and the restore waits until no navigation is pending.
            if (tab.RestoreScroll && tab.InitializationComplete &&
                tab.PendingAddress == null &&
                browser.Address != "about:blank" &&
                !owner.IsStartPage(browser.Address) &&
                !owner.IsSettingsPage(browser.Address))
            {
                tab.RestoreScroll = false;
                // InvariantCulture keeps a decimal point in any locale. A value of 1200.5 stays
                // 1200.5 rather than 1200,5, which the script would read as a second argument.
                browser.ExecuteScriptAsync(
                    $"window.scrollTo({tab.ScrollX.ToString(CultureInfo.InvariantCulture)},{tab.ScrollY.ToString(CultureInfo.InvariantCulture)});");
            }
            owner.ApplyDashboardAppearance(tab);
            // Zoom is applied only if the browser still shows the address that just finished
            // loading.
            if (SamePresentationAddress(browser.Address, loadedAddress))
                owner.ApplyNavigationZoom(tab, browser);
            owner.RefreshReaderAvailability();
            owner.ExtensionManagerPageLoaded(tab, browser, loadedAddress);
            owner.InstallLoginObserver(tab, browser, loadedAddress);
            owner.InstallCardObserver(tab, browser, loadedAddress);
            owner.InstallMediaObserver(tab, browser, loadedAddress);
            owner.RecordTaskbarVisit(tab, browser, loadedAddress, httpStatus);
            _ = owner.CommitResearchNavigationAsync(
                tab, browser, loadedAddress, httpStatus);
            _ = owner.TryRevealBrowserAsync(tab, browser, null, loadedAddress);
            if (tab == owner.modsEditTab)
                owner.PublishModsEditor();
            _ = owner.RefreshBackAvailabilityAsync(tab, browser);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
        // Normal start pages get a separate queued dashboard update; preference publishing is
        // limited to the active tab.
        if (e.Frame.IsMain && owner.IsNormalStartPage(e.Url))
            owner.QueueUi(() => {
                if (!IsCurrent() || tab.IsBurning)
                    return;
                owner.UpdateDashboard(tab);
                if (owner.activeTab != tab)
                    return;
                owner.PublishDashboardPreferences(tab);
                owner.UpdateDashboardAvailability();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
    internal void OnLoadError(object? a, LoadErrorEventArgs e)
    {
        // Aborted loads and subframe errors are ignored.
        if (Volatile.Read(ref detached) != 0 ||
            !e.Frame.IsMain || e.ErrorCode == CefErrorCode.Aborted)
            return;
        var failedAddress = e.FailedUrl;
        var errorCode = e.ErrorCode;
        // The navigation version at error time is captured, so the queued work can tell whether a
        // newer navigation has replaced the failed one.
        var failedVersion = (browser as
            TabWebBrowser)?.NativeNavigationVersion;
        owner.QueueUi(() => {
            // The taskbar address is cleared before the staleness checks, so it clears even when
            // the error is later discarded.
            if (IsCurrent() && SamePresentationAddress(browser.Address, failedAddress))
                tab.TaskbarDocumentAddress = null;
            // The error is discarded when the version moved on or a pending address targets
            // somewhere else.
            if (!IsCurrent() || tab.IsBurning ||
                browser is not TabWebBrowser native ||
                native.NativeNavigationVersion != failedVersion ||
                tab.PendingAddress is {} pending &&
                !SamePresentationAddress(pending, failedAddress))
                return;
            // If the current presentation can be completed with reason "load-error", the browser
            // is made visible so the error view can be seen.
            if (native.Presentation.TryComplete(
                    native.Presentation.Version, "load-error"))
                browser.Visibility = Visibility.Visible;
            owner.ShowNavigationError(
                tab, browser, failedAddress, errorCode);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
    internal void ReceivePageMessage(
        string frameUrl, bool isMain, object? payload)
    {
        // Only main-frame dictionaries carrying a string "type" are handled; anything else is
        // dropped silently.
        if (Volatile.Read(ref detached) != 0 || !isMain ||
            payload is not
            IDictionary<string, object?> message ||
            !message.TryGetValue("type", out var type) ||
            type is not string messageType)
            return;
        // The context bundles these hooks with the message for the queued handlers below.
        var context = new PageMessageContext { hooks = this, message = message };
        if (messageType.StartsWith("lorrolix.mods.", StringComparison.Ordinal))
        {
            // Mods messages are consumed even when rejected; only a non-private normal start page
            // reaches the editor.
            if (owner.IsNormalStartPage(frameUrl) && !tab.IsPrivate)
                owner.ReceiveModsEditMessage(tab, browser, message);
            return;
        }
        // Card, media, login and draft messages are routed before any frame-address check, so they
        // are accepted from any page.
        if (messageType == "lorrolix.card.submit")
        {
            owner.ReceiveCardSubmission(tab, browser, frameUrl, message);
            return;
        }
        if (messageType == "lorrolix.media.unsupported")
        {
            owner.ReceiveUnsupportedMedia(tab, browser, frameUrl);
            return;
        }
        if (messageType == "lorrolix.login.submit")
        {
            owner.ReceiveLoginSubmission(tab, browser, frameUrl, message);
            return;
        }
        if (messageType == "lorrolix.draft.capture")
        {
            owner.ReceiveDraftMessage(tab, browser, message);
            return;
        }
        // A retry from anywhere but the error page falls through to the checks below.
        if (messageType == "lorrolix.navigation.retry" &&
            owner.IsErrorPage(frameUrl))
        {
            owner.ReceiveErrorRetry(tab, browser, frameUrl, message);
            return;
        }
        if (messageType is "lorrolix.reader.ready" or "lorrolix.reader.original")
        {
            owner.ReceiveReaderMessage(
                tab, browser, frameUrl, messageType, message);
            return;
        }
        if (messageType == "lorrolix.extensions.options" &&
            ExtensionSupport.IsManagerPage(frameUrl))
        {
            owner.ReceiveExtensionOptions(
                tab, browser, frameUrl, message);
            return;
        }
        // A hunting page receives every message type that reaches this point.
        if (IsHuntingPage(frameUrl))
        {
            owner.ReceiveHuntingMessage(
                tab, browser, messageType, message);
            return;
        }
        if (owner.IsResearchPage(frameUrl))
        {
            // ReceiveResearchMessage takes delete, clear-old and lock-change, which
            // OnResearchBrowserMessage lacks; that one takes the rest on the UI thread, for the page
            // current now.
            if (messageType is "lorrolix.research.delete" or "lorrolix.research.clear-old" or "lorrolix.research.lock-change")
                owner.ReceiveResearchMessage(
                    tab, browser, messageType, message);
            else if (owner.services.Documents.CurrentPage(tab.Session.SessionId) is { } sourcePage)
            {
                // The message is serialized to JSON and the current page captured now, before
                // queueing; with no current page the message is dropped.
                var shared = new SharedBrowserMessage(System.Text.Json.JsonSerializer.Serialize(message));
                owner.QueueUi(() => owner.OnResearchBrowserMessage(shared, tab, browser, sourcePage));
            }
            return;
        }
        // The rest of the types are accepted only from start or settings pages.
        if (!owner.IsStartPage(frameUrl) &&
            !owner.IsSettingsPage(frameUrl))
            return;
        if (messageType == "lorrolix.presentation.ready")
        {
            // The document id must be a string of 1 to 80 characters, otherwise the ready message
            // is ignored.
            if (!message.TryGetValue("documentId", out var readyId) ||
                readyId is not string readyDocumentId ||
                readyDocumentId.Length is < 1 or > 80)
                return;
            var ready = new PresentationReady {
                context = context,
                documentId = readyDocumentId,
                frameAddress = frameUrl
            };
            owner.QueueUi(ready.Reveal,
                System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }
        // A settings page takes every remaining message type.
        if (owner.IsSettingsPage(frameUrl))
        {
            owner.ReceiveSettingsMessage(
                tab, browser, messageType, message);
            return;
        }
        // The private search is honoured only from the private start page.
        if (messageType == "lorrolix.private.search" &&
            owner.IsPrivateStartPage(frameUrl))
            owner.ReceivePrivateHomepageSearch(
                tab, browser, message);
        else if (owner.IsNormalStartPage(frameUrl))
        {
            if (messageType == "lorrolix.preferences")
                owner.ReceiveDashboardPreferences(
                    tab, browser, message);
            else if (messageType.StartsWith("lorrolix.shortcuts.",
                         StringComparison.Ordinal))
                owner.ReceiveShortcutMediaMessage(
                    tab, browser, message);
            else if (messageType == "lorrolix.shortcut.icon" ||
                     messageType == "lorrolix.shortcut.icon.cancel")
                owner.ReceiveShortcutIconMessage(
                    tab, browser, message,
                    messageType == "lorrolix.shortcut.icon.cancel");
            else if (messageType is "lorrolix.home.suggestions.request"
                     or "lorrolix.home.suggestions.cancel"
                     or "lorrolix.home.suggestions.submit")
                owner.HandleHomepageSuggestionMessage(
                    tab, browser, messageType, message);
            else if (messageType == "lorrolix.home.shield")
            {
                // Coordinates from the page become the left, top, width and height handed to the
                // Shield panel opener.
                var x = context.Number("x");
                var y = context.Number("y");
                var width = context.Number("width");
                var height = context.Number("height");
                var shield = new StartPageShieldButton {
                    context = context,
                    height = height,
                    width = width,
                    top = y,
                    left = x
                };
                owner.QueueUi(shield.OpenShieldPanel,
                    System.Windows.Threading.DispatcherPriority.Normal);
            }
            else if (messageType == "lorrolix.navigate" &&
                     message.TryGetValue("text", out var nested) &&
                     nested is string text)
            {
                // Navigation requires a string "text"; it is stored on the context before the
                // search is queued.
                context.text = text;
                owner.QueueUi(context.SubmitSearchText,
                    System.Windows.Threading.DispatcherPriority.Normal);
            }
        }
    }
    internal void OnJavascriptMessage(
        object? a, JavascriptMessageReceivedEventArgs e)
    {
        // Messages from disposed or invalid frames are dropped before their properties are read.
        if (e.Frame.IsDisposed || !e.Frame.IsValid)
            return;
        ReceivePageMessage(e.Frame.Url, e.Frame.IsMain, e.Message);
    }
    internal void OnSearchAdFrameLoadStart(object? a, FrameLoadStartEventArgs e)
    {
        // Applies the search-ad shield to each frame start, using this tab's searchAdSession.
        SearchAdShield.Apply(
            e, owner.services.Protection, searchAdSession);
    }
    internal void Detach()
    {
        // Exchange makes teardown run once; the flag is set first, so handlers running at the same
        // time stop at their detached checks.
        if (Interlocked.Exchange(ref detached, 1) != 0)
            return;
        owner.services.Documents.Invalidate(
            tab.Session.SessionId, documentOwner);
        permissionHandler.Dispose();
        owner.draftCaptures.Remove(tab);
        // Site permissions are forgotten for this session only when the tab is private.
        if (tab.IsPrivate)
            owner.services.SitePermissions.ForgetPrivate(
                tab.Session.SessionId);
        owner.ClosePhoneHandoff(tab);
        owner.RetireResearchView(tab);
        owner.RetireUpdatesView(tab);
        owner.CancelShortcutIconRequests(tab);
        owner.CancelShortcutMediaRequests(tab);
        owner.CancelHomepageSuggestions(tab);
        detachIdentity();
        pageFilter.Dispose();
        scriptBridge.Dispose();
        if (browser is TabWebBrowser tabBrowser)
            tabBrowser.PrepareShieldDocument = null;
        // The tab's filter is cleared only if it is still this hook's, so a newer filter set on
        // the tab stays in place.
        if (tab.PageFilter == pageFilter)
            tab.PageFilter = null;
        // Unsubscribes the exact delegate instances stored in the fields; other delegates would
        // leave the handlers attached.
        browser.IsBrowserInitializedChanged -= initialized;
        browser.IsVisibleChanged -= visibilityChanged;
        browser.LoadingStateChanged -= loading;
        browser.FrameLoadStart -= frameStart;
        browser.FrameLoadEnd -= frameEnd;
        browser.LoadError -= loadError;
        browser.JavascriptMessageReceived -= javascript;
        BrowserAddressDescriptor.RemoveValueChanged(browser, addressChanged);
        BrowserTitleDescriptor.RemoveValueChanged(browser, titleChanged);
    }
}
    private sealed partial class vg
{
    public string loadedAddress;
    public int httpStatus;
    public object? _;
    public TabBrowserHooks gxp;
}
}
