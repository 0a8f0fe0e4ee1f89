using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// Hands the tabs of every normal window to the session store. With requireSuccess a blocked
    /// save throws and the write is durable, as a burn needs before it erases anything.
    /// </summary>
    private void SaveSessionSnapshot(bool requireSuccess = false) =>
        application.SaveBrowserSession(this, requireSuccess);

    /// <summary>
    /// Connects a tab's browser to the shell: its handlers, the activity and Shield guards, and
    /// one TabBrowserHooks that carries every browser event and page message until the tab lets
    /// the browser go.
    /// </summary>
    private void AttachBrowser(BrowserTab tab, ChromiumWebBrowser browser)
    {
        browser.MenuHandler = new PageContextMenuHandler(this, tab, OpenInspector, OpenWebsitePanel);
        PrepareBrowserPresentation(tab, browser, tab.PendingAddress ?? tab.Address);
        // A web address still waiting is created directly, so no second load follows.
        if (browser is TabWebBrowser pending && !pending.NativeCreationRequested
            && tab.PendingAddress is { } deferredAddress
            && Uri.TryCreate(deferredAddress, UriKind.Absolute, out var deferredUri)
            && deferredUri.Scheme is "http" or "https")
        {
            pending.CreationAddress = deferredAddress;
            browser.Address = deferredAddress;
        }
        var activity = new TabActivityGuard(browser, services.Downloads, tab.IsPrivate, downloadWindowScope);
        var pageFilter = new BravePageFilter(browser, protection, tab.IsPrivate ? tab.Session.SessionId : null);
        var hooks = new TabBrowserHooks
        {
            owner = this, tab = tab, browser = browser,
            documentOwner = services.Documents.Attach(tab.Session.SessionId),
            activity = activity, pageFilter = pageFilter,
            permissionHandler = CreatePermissionHandler((TabWebBrowser)browser, tab.Session, BrowserPurpose.Tab),
            searchAdSession = tab.IsPrivate ? tab.Session.SessionId : null
        };
        browser.PermissionHandler = hooks.permissionHandler;
        browser.LifeSpanHandler = new ShellLifeSpanHandler(this, tab, tab.BrowserClosed);
        browser.JsDialogHandler = new ShellJsDialogHandler(this, tab);
        browser.FindHandler = new PageFindHandler(this, tab, browser);
        browser.DownloadHandler = activity.DownloadHandler;
        tab.DownloadSources.Add(activity.DownloadSource);
        tab.Activity = activity;
        tab.PageFilter = pageFilter;
        if (browser is TabWebBrowser shielded) shielded.PrepareShieldDocument = pageFilter.PrepareMainDocumentAsync;
        hooks.detachIdentity = InitializeTabIdentity(tab, browser);
        // Messages arriving through the script bridge take the same route as posted ones.
        hooks.scriptBridge = new PageScriptBridge(browser, hooks.ReceivePageMessage);
        hooks.initialized = hooks.OnInitializedChanged;
        hooks.visibilityChanged = hooks.OnVisibilityChanged;
        hooks.loading = hooks.OnLoadingStateChanged;
        hooks.frameStart = hooks.OnFrameLoadStart;
        hooks.frameEnd = hooks.OnFrameLoadEnd;
        hooks.loadError = hooks.OnLoadError;
        hooks.javascript = hooks.OnJavascriptMessage;
        hooks.addressChanged = hooks.OnAddressChanged;
        hooks.titleChanged = hooks.OnTitleChanged;
        tab.AddressChangedHandler = hooks.addressChanged;
        tab.TitleChangedHandler = hooks.titleChanged;
        browser.IsBrowserInitializedChanged += hooks.initialized;
        browser.IsVisibleChanged += hooks.visibilityChanged;
        browser.LoadingStateChanged += hooks.loading;
        browser.FrameLoadStart += hooks.frameStart;
        browser.FrameLoadStart += hooks.OnSearchAdFrameLoadStart;
        browser.FrameLoadStart += ChromeWebStoreCompat.OnFrameLoadStart;
        browser.FrameLoadEnd += hooks.frameEnd;
        browser.LoadError += hooks.loadError;
        browser.JavascriptMessageReceived += hooks.javascript;
        BrowserAddressDescriptor.AddValueChanged(browser, hooks.addressChanged);
        BrowserTitleDescriptor.AddValueChanged(browser, hooks.titleChanged);
        tab.DetachBrowserEvents = () =>
        {
            hooks.Detach();
            browser.FrameLoadStart -= hooks.OnSearchAdFrameLoadStart;
            browser.FrameLoadStart -= ChromeWebStoreCompat.OnFrameLoadStart;
            browser.MenuHandler = null;
            browser.PermissionHandler = null;
            browser.LifeSpanHandler = null;
            browser.JsDialogHandler = null;
            browser.FindHandler = null;
            browser.DownloadHandler = null;
            tab.DownloadSources.Remove(activity.DownloadSource);
        };
        // A browser that is already up misses its initialized event.
        if (browser.IsBrowserInitialized) hooks.OnInitializedChanged(browser, EventArgs.Empty);
    }

    // ----- Tab menu -----

    private void SetMuted(BrowserTab tab, bool muted) => SetTabsMuted([tab], muted);

    /// <summary>A tab kept awake never goes to sleep on its own; the choice is saved with the session.</summary>
    private void SetKeepAwake(BrowserTab tab, bool keepAwake)
    {
        if (!CanUseWorkspaceTab(tab) || tab.KeepAwake == keepAwake) return;
        tab.KeepAwake = keepAwake;
        RefreshHibernationSchedule();
        SaveSessionSnapshot(false);
    }

    /// <summary>Shows the tab on the left with a companion on the right, or ends the split it is in.</summary>
    private void SplitWithRight(BrowserTab tab)
    {
        if (IsSplitTab(tab)) EndSplitView();
        else StartSplitView(tab);
    }

    private void MoveTabOrientation(BrowserTab tab, bool vertical) => MoveToVertical(tab, vertical);

    /// <summary>
    /// A flyout under the tab for the name it shows instead of its page title. An empty name
    /// gives the page title back.
    /// </summary>
    private void ShowNotesPanel(BrowserTab tab, bool selectName)
    {
        if (!tabs.Contains(tab) || tab.IsBurning) return;
        CloseAllPopups();
        var anchor = (tab.IsVertical ? VerticalTabHeaders : TabHeaders).ItemContainerGenerator.ContainerFromItem(tab)
            as FrameworkElement is { IsVisible: true } header ? header : TabHeaders;
        if (!BeginToolbarFlyout(anchor)) return;
        var panel = new StackPanel();
        panel.Children.Add(FlyoutText("Rename tab", true));
        var field = new TextBox { Text = tab.Nickname ?? tab.Title, MaxLength = 80, Style = (Style)FindResource("FlyoutInput") };
        AutomationProperties.SetName(field, "Tab name");
        panel.Children.Add(field);
        var save = FlyoutButton("Save", () =>
        {
            var name = new string(field.Text.Where(character => !char.IsControl(character)).ToArray()).Trim();
            if (tabs.Contains(tab)) tab.Nickname = name.Length == 0 ? null : name;
            CloseAllPopups();
        });
        save.Style = (Style)FindResource("FlyoutPrimaryButton"); save.IsDefault = true;
        save.HorizontalAlignment = HorizontalAlignment.Right; save.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(save);
        var popup = CreateShellFlyout(anchor, panel, 260);
        activeToolbarPopup = popup;
        activeFlyoutAnchor = anchor;
        popup.IsOpen = true;
        toolbarFlyoutOpen = popup.IsOpen;
        field.Focus();
        if (selectName) field.SelectAll();
    }

    /// <summary>
    /// Lists the tabs that show the same page as an earlier one, fragments aside, and closes
    /// them on request; the first of each address stays.
    /// </summary>
    private void OpenDuplicateTabs()
    {
        if (closed || clearingBrowsingData) return;
        CloseAllPopups();
        var view = new StudyToolWindow(this, "Duplicate tabs", "Tabs that show the same page as an earlier tab in this window.");
        var list = new ListBox { MinHeight = 160, Margin = new Thickness(0, 0, 0, 8) };
        view.Body.Children.Add(list);
        BrowserTab[] Duplicates() => tabs.Where(CanUseWorkspaceTab)
            .GroupBy(tab => TabsPage.WithoutFragment(RecoveryAddress(tab)), StringComparer.Ordinal)
            .SelectMany(group => group.Skip(1)).ToArray();
        void Refresh()
        {
            var found = Duplicates();
            list.ItemsSource = found.Select(tab => tab.DisplayTitle + " · " + tab.Address).ToArray();
            view.Status.Text = found.Length == 0 ? "No duplicate tabs." : found.Length + " duplicate tabs.";
        }
        view.FooterAction(view.Button("Close duplicates", () =>
        {
            foreach (var tab in Duplicates()) CloseTab(tab);
            Refresh();
            return Task.CompletedTask;
        }));
        Refresh();
        view.Show();
    }

    /// <summary>The study session saver captures exactly the tabs the menu acted on.</summary>
    private void SaveTabsAsStudySession(BrowserTab[] targets)
    {
        foreach (var selected in selectedTabs) selected.IsMultiSelected = false;
        selectedTabs.Clear();
        foreach (var tab in targets.Where(tabs.Contains))
        {
            selectedTabs.Add(tab);
            tab.IsMultiSelected = targets.Length > 1;
        }
        SaveStudySession(selectedOnly: true);
    }

    // ----- App menu -----

    private void ReopenLastClosedTab() => ReopenClosedTab();

    /// <summary>The menu closes first, so it is not left open over the fullscreen page.</summary>
    private void ToggleFullscreen()
    {
        appMenu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        ChangeFullscreen(true);
    }

    /// <summary>The app menu's zoom row shows the active page's zoom.</summary>
    private void UpdateZoom()
    {
        if (percent is not null) percent.Text = (activeTab?.ZoomPercent ?? 100) + "%";
    }

    /// <summary>Opens the active page in reader view, or goes back to the page from it.</summary>
    private void ToggleReaderMode()
    {
        if (activeTab is not { } tab) return;
        if (IsReaderPage(tab.Address) && tab.ReaderArticle?.SourceUrl is { } original) Navigate(tab, original);
        else _ = OpenReaderModeAsync();
    }

    /// <summary>The page's latest HTML opens as Chromium's source view in a new tab beside it.</summary>
    private void ShowSourcePanel()
    {
        if (!CanUsePageTools(activeTab) || activeTab!.Browser.Address is not { Length: > 0 } address
            || !Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https" or "file")) return;
        AddTab("view-source:" + address, true, activeTab.IsPrivate);
    }

    private void OpenPageInspect()
    {
        if (CanUsePageTools(activeTab)) OpenInspector(activeTab!);
    }

    /// <summary>
    /// Runs the clear of this profile's browsing data again after an earlier one failed; with ask
    /// the person confirms first.
    /// </summary>
    private void StartClearBrowsingData(bool ask)
    {
        CloseAllPopups();
        if (ask && LorrolixMessageBox.Show(this, "Clear the browsing data of every tab in this profile again?",
                "Clear browsing data", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _ = RetryProfileClearAsync();
    }

    // ----- Searches and study collections -----

    /// <summary>
    /// A submitted search or chosen website is kept in search history, and the tab's next page
    /// starts a research trail; only a real search is linked to that trail. Private tabs keep
    /// neither.
    /// </summary>
    private void RememberSubmittedSearch(BrowserTab tab, string text, bool isSearch)
    {
        if (tab.IsPrivate || clearingBrowsingData) return;
        var entry = searchHistory.Add(text, tab.Session.SessionId);
        if (tab.Browser is TabWebBrowser browser)
        {
            var state = trailNavigation.GetValue(browser, _ => new());
            lock (state.Gate) state.IntentSearch = isSearch ? entry?.Id : null;
        }
        BeginTrailRoot(tab);
    }

    /// <summary>
    /// Opens a study collection as sleeping tabs, here or in a new normal window, with its groups
    /// rebuilt. A retry opens only the entries that failed, in the window and beside the tabs of
    /// the first opening.
    /// </summary>
    internal async Task<StudyCollectionOpenOperation> OpenStudyCollectionDetailedAsync(StudyCollection collection, bool newWindow,
        CancellationToken cancellationToken, IProgress<StudyOpenProgress>? progress = null, StudyCollectionOpenOperation? retry = null)
    {
        Dispatcher.VerifyAccess();
        if (IsPrivateWindow || closed || clearingBrowsingData) throw new InvalidOperationException("Study sessions open in normal windows only.");
        var target = retry?.Target ?? (newWindow ? application.CreateDetachedBrowserWindow(false) : this)
            ?? throw new InvalidOperationException("A normal browser window could not be created.");
        var operation = retry ?? new StudyCollectionOpenOperation(collection, target);
        var entries = Enumerable.Range(0, collection.Tabs.Count)
            .Where(index => retry == null || operation.Results[index].State == StudyOpenEntryState.Failed).ToArray();
        if (newWindow && retry == null) target.receivingTab = false;
        int completed = 0;
        try
        {
            foreach (var index in entries)
            {
                if (cancellationToken.IsCancellationRequested || target.closed || target.clearingBrowsingData) break;
                var entry = collection.Tabs[index];
                try
                {
                    string? address = entry.Address == "lorrolix://start" ? null : entry.Address;
                    if (address != null && !StudySessionStore.TryNormalizeAddress(address, out address, out var rejection))
                        operation.Results[index] = new(index, StudyOpenEntryState.Skipped, rejection);
                    else
                    {
                        var tab = target.AddTab(address, false, pinned: entry.IsPinned, keepAwake: entry.KeepAwake, isVertical: entry.IsVertical, dormant: true)
                            ?? throw new InvalidOperationException("The tab could not be created.");
                        tab.Title = entry.Title;
                        if (!entry.IsPinned && !entry.IsVertical && entry.GroupName is { } name)
                        {
                            var key = operation.GroupKeys[index];
                            if (!operation.Groups.TryGetValue(key, out var group))
                                operation.Groups[key] = group = new TabGroup(Guid.NewGuid().ToString("N"), name, false) { IsCollapsed = entry.GroupCollapsed };
                            tab.Group = group;
                        }
                        operation.OpenedTabs[index] = tab;
                        operation.Results[index] = new(index, StudyOpenEntryState.Opened);
                        if (retry != null) target.PositionRetriedStudyTab(operation, index, tab);
                    }
                }
                catch (Exception error) when (error is InvalidOperationException or ArgumentException)
                {
                    operation.Results[index] = new(index, StudyOpenEntryState.Failed, error.Message);
                }
                completed++;
                progress?.Report(new(completed, entries.Length, $"Opened {completed} of {entries.Length} entries…"));
                if (completed % 5 == 0) await Dispatcher.Yield(DispatcherPriority.Background);
            }
            if (!target.closed && operation.OpenedTabs.Count > 0)
            {
                target.RefreshTabGroupStrip();
                if (newWindow || target.activeTab is null) target.SelectTab(operation.OpenedTabs.OrderBy(pair => pair.Key).First().Value);
                target.SaveSessionSnapshot(false);
            }
        }
        finally
        {
            // A new window that ended up with no tabs is closed rather than left empty.
            if (newWindow && retry == null && !target.closed && target.tabs.Count == 0) target.Close();
        }
        return operation;
    }

    // ----- Downloads -----

    /// <summary>A toast's "downloads" action brings this window up with its downloads panel.</summary>
    internal void OpenNotificationDownloads()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (isFullscreen) ChangeFullscreen(false);
        ShowDownloads(DownloadsButton.IsVisible ? DownloadsButton : MenuButton, new RoutedEventArgs());
    }

    /// <summary>
    /// Opens the downloads panel under the button that asked. The flyout is made again when that
    /// button changes, so it always sits under it.
    /// </summary>
    private void ShowDownloads(object sender, RoutedEventArgs e)
    {
        if (closed || downloadsPanel is null || sender is not FrameworkElement anchor) return;
        if (downloadsPopup?.PlacementTarget != anchor)
        {
            if (downloadsPanel.Parent is ScrollViewer holder) holder.Content = null;
            var body = new StackPanel();
            body.Children.Add(FlyoutText("Downloads", true));
            body.Children.Add(new ScrollViewer { Content = downloadsPanel, MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            downloadsPopup = CreateShellFlyout(anchor, body, 440);
        }
        ToggleToolbarPopup(downloadsPopup, anchor, RefreshDownloadsPanel);
        e.Handled = true;
    }

    /// <summary>Opens a finished download, or shows it selected in its folder.</summary>
    private void OpenDownload(DownloadSnapshot item, bool inFolder = false)
    {
        try
        {
            if (!System.IO.Path.IsPathFullyQualified(item.FullPath)) return;
            ProfilePaths.AssertNoLinks(item.FullPath);
            if (!System.IO.File.Exists(item.FullPath)) throw new System.IO.FileNotFoundException("This file has moved or was deleted.");
            Process.Start(inFolder
                ? new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { "/select,", item.FullPath } }
                : new ProcessStartInfo(item.FullPath) { UseShellExecute = true });
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            LorrolixMessageBox.Show(this, error.Message, "Downloads", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    // ----- Navigation -----

    /// <summary>
    /// Back is offered for the active tab while its history holds an earlier page that is not an
    /// error page, and always on settings and error pages, which Back leaves for the start page.
    /// </summary>
    private async Task RefreshBackAvailabilityAsync(BrowserTab tab, ChromiumWebBrowser browser)
    {
        if (!ReferenceEquals(activeTab, tab) || !IsCurrentBrowser(tab, browser)) return;
        string address = browser.Address;
        bool available;
        if (IsSettingsPage(address) || IsErrorPage(address)) available = true;
        else if (!browser.IsBrowserInitialized) available = false;
        else
        {
            try
            {
                using var devTools = browser.GetDevToolsClient();
                var history = await ObservedTasks.WaitObservedAsync(devTools.Page.GetNavigationHistoryAsync(), TimeSpan.FromSeconds(2));
                available = history.Entries.Take(history.CurrentIndex)
                    .Any(item => !item.Url.StartsWith("chrome-error://", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("Back availability unknown: {0}", exception.Message);
                available = browser.CanGoBack;
            }
        }
        // The answer counts only while the same page of the same tab is still shown.
        if (ReferenceEquals(activeTab, tab) && IsCurrentBrowser(tab, browser) && browser.Address == address)
            BackButton.IsEnabled = available;
    }

    // ----- Toolbar -----

    /// <summary>
    /// Ctrl with an arrow moves a tucked-away tool: left and right along the tray, up onto the
    /// toolbar before the menu.
    /// </summary>
    private void MoveToolTileWithKeyboard(Button tile, string key, KeyEventArgs press)
    {
        if (!CanCustomizeToolbar || Keyboard.Modifiers != ModifierKeys.Control) return;
        int place = Array.IndexOf(settings.Current.ToolbarHiddenItems.ToArray(), key);
        if (place < 0) return;
        switch (press.Key)
        {
            case Key.Left: MoveToolIntoMenu(key, place - 1); break;
            case Key.Right: MoveToolIntoMenu(key, place + 1); break;
            case Key.Up: MoveToolOntoToolbar(key, "menu"); break;
            default: return;
        }
        press.Handled = true;
        RefreshToolsTray();
        // Focus follows the tool into the rebuilt tray.
        toolTiles?.Children.OfType<Button>().FirstOrDefault(other => (string)other.Tag == key)?.Focus();
    }
}
