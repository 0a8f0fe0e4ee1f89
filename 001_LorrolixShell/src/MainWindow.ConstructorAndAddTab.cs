/*
 * Builds the browser window and its tabs, and captures or restores named workspaces. The
 * constructor takes shared services from the running App and initializes each UI subsystem in a
 * fixed order, marking startup trace points along the way. It subscribes to window and store
 * events and applies native preferences before the first tab exists. AddTab resolves the address,
 * opens a session, and creates a CefSharp browser, or a dormant tab with no browser, then inserts
 * it at a layout-dependent index. Workspace capture maps live tabs to saved indexes, and restore
 * replays those entries through AddTab as dormant tabs, yielding to the dispatcher every five
 * tabs.
 */
using CefSharp;
using CefSharp.Wpf.HwndHost;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Lorrolix.Shell;

public partial class MainWindow
{

    /// <summary>
    /// Returns a validated snapshot plus a user-facing summary. captureIndexes maps each live tab
    /// to its position in the captured list, so the active and split references point at saved
    /// positions. For example, with tabs [private, A, B] and B active, B is saved at index 1.
    /// </summary>
    internal (SavedWorkspace Workspace, string Summary) CaptureNamedWorkspace(string name)
    {
        Dispatcher.VerifyAccess();
        if (!CanAccessSavedWorkspaces) throw new InvalidOperationException("Workspaces are available from normal browsing only.");
        var captured = new List<WorkspaceTab>();
        var captureIndexes = new Dictionary<BrowserTab, int>();
        int excluded = 0;
        foreach (var tab in tabs)
        {
            // Private tabs, unusable tabs, and every tab past WorkspaceStore.MaximumTabs are
            // counted as excluded rather than saved.
            if (tab.IsPrivate || !CanUseWorkspaceTab(tab) || captured.Count >= WorkspaceStore.MaximumTabs) { excluded++; continue; }
            if (!WorkspaceStore.TryNormalizeAddress(RecoveryAddress(tab), out var normalized)) { excluded++; continue; }
            captureIndexes[tab] = captured.Count;
            // Pinned and vertical tabs are saved without group membership.
            var group = tab.IsPinned || tab.IsVertical ? null : tab.Group;
            // Control characters are stripped, and at most 512 characters of the title are kept.
            string title = new([.. tab.Title.Where(character => !char.IsControl(character)).Take(512)]);
            captured.Add(new(normalized, title, tab.IsPinned, tab.IsVertical, group?.Id, group?.Name, group?.IsCollapsed == true));
        }
        // If the active tab was excluded or none is active, index 0 is saved instead.
        int active = activeTab is not null && captureIndexes.TryGetValue(activeTab, out var activeIndex) ? activeIndex : 0;
        int? left = splitLeft is not null && captureIndexes.TryGetValue(splitLeft, out var leftIndex) ? leftIndex : null;
        int? right = splitRight is not null && captureIndexes.TryGetValue(splitRight, out var rightIndex) ? rightIndex : null;
        // A split is kept only when both halves were captured; if either is missing, both are
        // cleared.
        if (left is null || right is null) left = right = null;
        double leftWidth = BrowserHost.ColumnDefinitions[0].ActualWidth, rightWidth = BrowserHost.ColumnDefinitions[2].ActualWidth;
        double ratio = leftWidth + rightWidth > 0 && rightWidth > 0 ? leftWidth / (leftWidth + rightWidth) : .5;
        var workspace = WorkspaceStore.Validate(new(Guid.NewGuid().ToString("N"), name, DateTimeOffset.UtcNow, captured.AsReadOnly(), active, left, right, Math.Clamp(ratio, .1, .9), verticalSidebarOpen));
        return (workspace, excluded == 0 ? "All eligible website tabs were captured." : $"Excluded {excluded} private, local, authentication, unavailable or excess tabs. Saved {captured.Count} website tabs.");
    }
    /// <summary>
    /// Only one restore may run at a time; workspaceRestoreRunning is cleared in finally. The
    /// linked token cancels when either the caller's token or this window's workspace lifetime is
    /// cancelled.
    /// </summary>
    internal async Task<string> RestoreNamedWorkspaceAsync(SavedWorkspace saved, bool newWindow, CancellationToken cancellationToken)
    {
        Dispatcher.VerifyAccess();
        if (!CanAccessSavedWorkspaces) throw new InvalidOperationException("Workspaces are available from normal browsing only.");
        if (workspaceRestoreRunning) throw new InvalidOperationException("A workspace is already opening.");
        var workspace = WorkspaceStore.Validate(saved);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, workspaceLifetime.Token);
        workspaceRestoreRunning = true;
        MainWindow? target = null;
        var restored = new Dictionary<int, BrowserTab>();
        var groups = new Dictionary<string, TabGroup>(StringComparer.Ordinal);
        try
        {
            target = newWindow ? application.CreateDetachedBrowserWindow(false) : this;
            if (target is null) throw new InvalidOperationException("A normal browser window could not be created.");
            target.receivingTab = false;
            int failures = 0; bool cancelled = false;
            for (int i = 0; i < workspace.Tabs.Count; i++)
            {
                // Access is rechecked on every pass for both windows because the loop yields, and
                // state can change between tabs.
                if (linked.IsCancellationRequested || !CanAccessSavedWorkspaces || !target.CanAccessSavedWorkspaces) { cancelled = true; break; }
                var item = workspace.Tabs[i]; BrowserTab? tab = null;
                try
                {
                    // Tabs are added unselected and dormant, so no browser is created yet.
                    // restored is keyed by saved index, so failed entries leave gaps instead of
                    // shifting later indexes.
                    tab = target.AddTab(item.Address, false, pinned: item.IsPinned, isVertical: item.IsVertical, dormant: true);
                    if (tab is null) throw new InvalidOperationException("The profile could not create a tab.");
                    restored[i] = tab; tab.Title = item.Title;
                    if (item.GroupKey is { } key)
                    {
                        // One TabGroup is created per saved GroupKey, with a fresh id; later tabs
                        // with the same key join that same group.
                        if (!groups.TryGetValue(key, out var group))
                            groups[key] = group = new TabGroup(Guid.NewGuid().ToString("N"), item.GroupName, false) { IsCollapsed = item.GroupCollapsed };
                        tab.Group = group;
                    }
                }
                catch (Exception error)
                {
                    // AddTab may already have retained the tab before the failure.
                    // Keep that partial tab in the index map so a selected saved
                    // active tab cannot fall back to an unrelated restored sibling.
                    if (tab is not null && target.tabs.Contains(tab)) restored[i] = tab;
                    CrashLog.Write("Workspace tab could not fully restore", error);
                    // A failed tab is logged and counted, and the loop continues with the next
                    // saved tab.
                    failures++;
                }
                // After every fifth tab (i = 4, 9, 14…), the dispatcher yields at Background
                // priority so the window can render and handle input mid-restore.
                if ((i + 1) % 5 == 0) await Dispatcher.Yield(DispatcherPriority.Background);
            }
            // Nothing is selected or saved if the target closed, a data purge started, or no tab
            // was restored.
            if (!target.closed && !target.clearingBrowsingData && restored.Count > 0)
            {
                target.RefreshTabGroupStrip();
                // The saved sidebar, selection and split are applied only in a new window; an
                // existing window keeps its own arrangement.
                if (newWindow && target.CanAccessSavedWorkspaces)
                {
                    target.SetVerticalSidebarOpen(workspace.VerticalSidebarOpen);
                    // If the saved active index failed to restore, selection falls back to the
                    // first entry in the restored map.
                    var active = restored.GetValueOrDefault(workspace.ActiveIndex) ?? restored.First().Value;
                    target.SelectTab(active);
                    if (workspace.SplitLeft is { } leftIndex && workspace.SplitRight is { } rightIndex &&
                        restored.TryGetValue(leftIndex, out var left) && restored.TryGetValue(rightIndex, out var right))
                    {
                        target.splitLeft = left; target.splitRight = right;
                        // The split halves are woken only when the selected tab is one of them;
                        // otherwise they stay dormant.
                        bool visible = active == left || active == right;
                        if (visible && left.IsDormant) target.WakeTab(left);
                        if (visible && right.IsDormant) target.WakeTab(right);
                        // The ratio becomes star widths. For example, 0.6 gives 0.6* for the left
                        // column and 0.4* for the right.
                        target.BrowserHost.ColumnDefinitions[0].Width = new GridLength(workspace.SplitRatio, GridUnitType.Star);
                        target.BrowserHost.ColumnDefinitions[2].Width = new GridLength(1 - workspace.SplitRatio, GridUnitType.Star);
                        target.RefreshWorkspaceViews();
                        // A selected placeholder may have been revealed before its split
                        // metadata existed. Repeat the reveal once it is visibly split,
                        // otherwise it can remain hidden.
                        foreach (var tab in new[] { left, right })
                        {
                            if (visible && tab.Browser is TabWebBrowser
                                { Presentation: { IsWaiting: true } })
                                target.TryRevealBrowserAsync(tab, tab.Browser, null, null, false, false);
                        }
                    }
                    // Each group's collapsed state is set again after selection and split setup,
                    // taken from the first saved tab carrying that key.
                    foreach (var group in groups)
                        group.Value.IsCollapsed = workspace.Tabs.First(tab => tab.GroupKey == group.Key).GroupCollapsed;
                    target.RefreshTabGroupStrip();
                }
                else if (target.activeTab is null && target.CanAccessSavedWorkspaces) target.SelectTab(restored.First().Value);
                // The session snapshot is written after the restored tabs are in place.
                target.SaveSessionSnapshot(false);
            }
            return $"Added {restored.Count} of {workspace.Tabs.Count} tabs" + (cancelled ? " before cancellation." : ".") +
                (failures > 0 ? $" {failures} tabs could not restore fully." : "") + (newWindow ? " Saved window arrangement restored where available." : " Existing selection and split retained; saved split is available through Open in new window.");
        }
        finally
        {
            workspaceRestoreRunning = false;
            // A new window that ended with no tabs, through failure or cancellation, is closed so
            // no empty window remains.
            if (newWindow && target is not null && !target.closed && target.tabs.Count == 0) target.Close();
        }
    }
    /// <summary>
    /// Loading animation runs only when client-area animation is enabled and high contrast is off.
    /// </summary>
    public bool AnimateLoading => SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;
    /// <summary>
    /// Services are read from the current App before InitializeComponent, and the XAML elements
    /// exist only after it. When createInitialTab is false, the window starts with no tabs.
    /// </summary>
    public MainWindow(string startAddress, bool isPrivateWindow = false, bool restoreStartup = true, string? initialAddress = null, bool createInitialTab = true)
    {
        application = (App)Application.Current;
        services = application.Services;
        sessionFactory = services.Sessions;
        protection = services.Protection;
        bookmarks = services.Bookmarks;
        settings = services.Settings;
        searchHistory = services.SearchHistory;
        loginVault = services.Logins;
        IsPrivateWindow = isPrivateWindow;
        this.startAddress = startAddress;
        // new Uri throws if startAddress is not an absolute URI.
        startPage = new Uri(startAddress);
        // The private and settings pages are file URIs under the application's Pages folder.
        privateStartAddress = new Uri(Path.Combine(AppContext.BaseDirectory, "Pages", "private.html")).AbsoluteUri;
        settingsAddress = new Uri(Path.Combine(AppContext.BaseDirectory, "Pages", "settings.html")).AbsoluteUri;
        StartupTrace.Mark("ctor: services");
        InitializeComponent();
        // LORROLIX_WINDOW_AT must be exactly "x,y" in invariant-culture numbers, such as "100,200".
        // Any other form is ignored, and LORROLIX_NO_ACTIVATE is read only when a position was
        // applied.
        if (Environment.GetEnvironmentVariable("LORROLIX_WINDOW_AT") is { } spot &&
            spot.Split(',') is [var x, var y] &&
            double.TryParse(x, CultureInfo.InvariantCulture, out var winX) &&
            double.TryParse(y, CultureInfo.InvariantCulture, out var winY))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = winX; Top = winY;
            if (Environment.GetEnvironmentVariable("LORROLIX_NO_ACTIVATE") == "1")
                ShowActivated = false;
        }
        StartupTrace.Mark("ctor: InitializeComponent (XAML)");
        InitializeWorkspace();
        StartupTrace.Mark("ctor: Workspace");
        InitializeTabSelection();
        InitializeBrowserTools();
        StartupTrace.Mark("ctor: TabSelection+BrowserTools");
        InitializeAppearance();
        StartupTrace.Mark("ctor: Appearance");
        InitializeToolbarDrag();
        InitializeProfileSwitcher();
        ListenForRefusals();
        StartupTrace.Mark("ctor: ToolbarDrag+ProfileSwitcher");
        InitializeShortcutMedia();
        StartupTrace.Mark("ctor: ShortcutMedia");
        InitializeBrowserPresentationBackground();
        StartupTrace.Mark("ctor: PresentationBackground");
        // These handlers keep start page visibility current as the window is minimized, hidden,
        // activated or deactivated.
        StateChanged += (_, _) => RefreshStartPageVisibility();
        IsVisibleChanged += (_, _) => RefreshStartPageVisibility();
        Activated += (_, _) => { RefreshStartPageVisibility(); RefreshExtensionPins(); };
        SizeChanged += (_, _) => { RefreshProfileSwitcherLayout(); RefreshExtensionPinSpace(); RefreshSideToolWidths(); };
        VerticalSidebar.SizeChanged += (_, _) =>
        { if (modsEditTab is not null) PublishModsEditor(); };
        BrowserToolsGrid.SizeChanged += (_, _) => RefreshSideToolWidths();
        Deactivated += (_, _) =>
        {
            CancelHomepageSuggestions();
            RefreshStartPageVisibility();
        };
        InitializeToolbarPopups();
        StartupTrace.Mark("ctor: ToolbarPopups");
        InitializePageTools();
        InitializeDownloadsPanel();
        StartupTrace.Mark("ctor: PageTools+Downloads");
        InitializeAddressBar();
        StartupTrace.Mark("ctor: AddressBar");
        InitializeLogins();
        InitializeResearchTrails();
        InitializeWatches();
        StartupTrace.Mark("ctor: Logins+Trails+Watches");
        InitializeRailPresentation();
        services.HistoryLock.Changed += HistoryLockChanged;
        InitializeTabSearch();
        StartupTrace.Mark("ctor: Rail+TabSearch");
        normalChrome = WindowChrome.GetWindowChrome(this);
        // The header strip binds to tabStripEntries, a derived list, not to tabs itself.
        TabHeaders.ItemsSource = tabStripEntries;
        // Keep the derived strip synchronized for membership changes that do not flow through
        // AddTab/RemoveTab/SelectTab.
        tabs.CollectionChanged += (_, _) => QueueTabGroupRefresh();
        InitializeSharedUserData();
        services.Taskbar.Changed += TaskbarStoreChanged;
        protection.StateChanged += QueueProtectionUpdate;
        protection.Engine.StatusChanged += QueueShieldEngineStatus;
        // Subscribe to settings changes and apply the current native preferences
        // before the first tab is created.
        settings.Changed += ApplyNativePreferences;
        StartupTrace.Mark("ctor: SharedUserData");
        // Native preferences are applied now, and again on every settings change, so the first tab
        // below is created with them already in effect.
        ApplyNativePreferences();
        StartupTrace.Mark("ctor: ApplyNativePreferences");
        LocationChanged += (_, _) => CloseAllPopups();
        if (createInitialTab)
        {
            // Startup restore applies only to normal windows. Otherwise one tab opens at
            // initialAddress, and AddTab falls back to startAddress when that is null.
            if (restoreStartup && !IsPrivateWindow) RestoreStartupTabs();
            else AddTab(initialAddress);
        }
        StartupTrace.Mark("ctor: first tabs");
        // The hibernation, freeze and covered-freeze timers start only after the first tabs exist.
        StartHibernationTimer();
        StartTabFreezeTimer();
        StartCoveredFreeze();
        UpdateProtection();
        InitializeReleaseAnnouncement();
        InitializeModsEditorGeometry();
        StartupTrace.Mark("ctor: timers+announcement+mods");
        // The two Loaded handlers run in subscription order: setup first, then the import request.
        Loaded += (_, _) => MaybeShowBrowserSetup();
        Loaded += (_, _) => RunSetupImportRequest();
    }

    /// <summary>
    /// Only the file URI's host and local path are compared, case-insensitively, so a start page
    /// address with a query or fragment still counts as the start page.
    /// </summary>
    private bool IsNormalStartPage(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) &&
        uri.IsFile && string.Equals(uri.Host, startPage.Host, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(uri.LocalPath, startPage.LocalPath, StringComparison.OrdinalIgnoreCase);
    private bool IsPrivateStartPage(string address) => SameLocalPage(address, privateStartAddress);
    private bool IsStartPage(string address) => IsNormalStartPage(address) || IsPrivateStartPage(address);
    private string StartAddressFor(BrowserTab tab) => tab.IsPrivate ? privateStartAddress : startAddress;
    /// <summary>
    /// Any start page, normal or private, is mapped to the one matching the tab's privacy. A
    /// private tab asked for the normal start page gets private.html.
    /// </summary>
    private string ResolveTabAddress(string address, bool isPrivate)
    {
        string target = ResolveInternalAddress(address);
        return !IsStartPage(target) ? target : isPrivate ? privateStartAddress : startAddress;
    }
    /// <summary>
    /// Returns null without creating a tab when the window is closed or closing, a purge is running
    /// and not allowed, the mods guard defers, private browsing is refused, a private extension
    /// page is requested, or the session cannot open.
    /// </summary>
    private BrowserTab? AddTab(string? address = null, bool select = true, bool isPrivate = false, string? sessionId = null,
        bool pinned = false, bool keepAwake = false, bool allowDuringPurge = false, bool isVertical = false, bool dormant = false, string? trailOpener = null)
    {
        if (closed || closingNativeViews || clearingBrowsingData && !allowDuringPurge) return null;
        // GuardModsIntent receives a callback that repeats this exact call; when it returns false,
        // nothing is created now.
        if (!GuardModsIntent(() => AddTab(address, select, isPrivate, sessionId, pinned, keepAwake, allowDuringPurge, isVertical, dormant, trailOpener)))
            return null;
        // A private window forces every tab it opens to be private.
        isPrivate |= IsPrivateWindow;
        if (isPrivate && ProfileRules.Refuses("private")) return null;
        string target = ResolveTabAddress(address ?? startAddress, isPrivate);
        // Extension pages are not opened in private tabs; the extension manager is opened instead.
        if (isPrivate && (ExtensionSupport.IsManagerPage(target) || ExtensionSupport.IsExtensionPage(target)))
        {
            application.OpenExtensionManager(false);
            return null;
        }
        TabSession session;
        // Only I/O, access and invalid-operation failures are caught. For a dormant tab the dialog
        // is skipped, so a workspace restore logs failures without showing a dialog per tab.
        try { session = sessionFactory.Create(isPrivate, sessionId); }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            CrashLog.Write("Tab profile could not be opened", error);
            if (!dormant) LorrolixMessageBox.Show("The browsing profile could not be opened. " + error.Message, "Lorrolix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        // The session is recorded in ownedSessions before the browser is created.
        ownedSessions.Add(session);
        var browser = CreateBrowser(session);
        var tab = new BrowserTab(browser, session);
        tab.Title = isPrivate && IsPrivateStartPage(target) ? "Private Tab · Lorrolix" : "New tab";
        tab.Address = target;
        tab.PendingAddress = target;
        tab.IsPinned = pinned;
        // The side-tabs layout forces a vertical tab, and the local isVertical is updated too so
        // the insertion index below uses it.
        tab.IsVertical = isVertical = isVertical || IsSideTabsLayout(settings.Current.BrowserLayout);
        tab.KeepAwake = keepAwake;
        // The tab is marked closing and its BrowserClosed task is completed, so code that awaits
        // browser shutdown does not wait on a browser that never existed.
        if (dormant)
        {
            // A dormant tab keeps no browser; dispose it before it is attached.
            tab.IsDormant = tab.BrowserClosing = true;
            browser.Dispose();
            tab.Container.Child = null;
            tab.BrowserClosed.TrySetResult();
        }
        else AttachBrowser(tab, browser);
        if (trailOpener is not null) BeginTrailRoot(tab, trailOpener);
        // Horizontal tabs are placed before all vertical ones, with pinned tabs after existing
        // pinned horizontal tabs. For example, in [pinned P, A, vertical V], a new unpinned
        // horizontal tab goes at index 2 (before V), a pinned one at 1, and an unpinned vertical
        // one at the end.
        int insertIndex = isVertical
            ? pinned ? tabs.Count(entry => !entry.IsVertical || entry.IsPinned) : tabs.Count
            : pinned ? tabs.Count(entry => entry.IsPinned && !entry.IsVertical)
            : tabs.Count(entry => !entry.IsVertical);
        tabs.Insert(insertIndex, tab);
        BrowserHost.Children.Add(tab.Container);
        // allowDuringPurge is passed on so selection is not refused during the same purge that
        // allowed the tab.
        if (select) SelectTab(tab, allowDuringPurge);
        return tab;
    }

    /// <summary>
    /// The browser starts hidden until it is revealed, and extensions are enabled only for
    /// non-private sessions.
    /// </summary>
    private CefSharp.Wpf.HwndHost.ChromiumWebBrowser CreateBrowser(TabSession session)
    {
        var browser = new TabWebBrowser
        {
            SupportsExtensions = !session.IsPrivate, Title = "New tab", RequestContext = session.Context,
            KeyboardHandler = new ShellKeyboardHandler(this), MenuHandler = new HomepageMenuHandler(IsStartPage), FocusHandler = new AddressFocusHandler(this), Visibility = Visibility.Hidden
        };
        // The session id is passed only for private sessions, where it also scopes recorded
        // site-permission policies.
        browser.RequestHandler = protection.CreateRequestHandler(
            session.IsPrivate ? session.SessionId : null, browser.RecordNavigationStarting,
            (address, transition) => CancelBlockedSite(address) || CancelModsNavigation(browser, address) || CancelHomepageReload(address, transition),
            (address, transition, redirect, gesture) => ObserveTrailNavigation(browser, session.IsPrivate, address, transition, redirect, gesture),
            services.DownloadRules.ObserveInitiator,
            address => browser.PrepareShieldDocument?.Invoke(address) ?? Task.CompletedTask,
            ((url, disposition, _) => OpenLinkInNewTab(browser, session.IsPrivate, url, disposition)),
            (status, code, words) => PageEnded(browser, status, code, words),
            (origin, proxy, host, port, callback) => RequestHttpSignIn(browser, origin, proxy, host, port, callback),
            (address, policy) => Task.Run(() => services.SitePermissions.RecordPolicy(address, policy, session.IsPrivate ? session.SessionId : null)));
        return browser;
    }
}
