/*
 * Handles tab selection, tab closing, address-bar navigation, toolbar indicator refresh and
 * keyboard shortcuts for the main window. SelectTab makes a tab the active one, presents it and
 * hides the previous tab only after the incoming browser has had a chance to draw. CloseTab
 * confirms running downloads before FinishCloseTab picks a replacement, removes the tab and
 * releases its browser and session. Navigate records the address as pending and loads it only once
 * the browser is initialized; NavigatePendingBootstrap finishes that load later. QueueUi posts
 * work to the dispatcher and drops it once the window is closed, and OnPreviewKeyDown turns key
 * presses into shell actions run by HandleShellShortcut.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    private void HideAfterNextFrame(BrowserTab tab)
    {
        // Only the most recent request counts: a newer call overwrites this field, and selecting
        // this same tab again clears it, so an older handler sees a mismatch and leaves the tab
        // alone.
        hideAfterNextFrame = tab;
        int frames = 0;
        var waitSince = Stopwatch.StartNew();
        EventHandler? onRendering = null;
        onRendering = (_, _) =>
        {
            // While the new active browser is not yet initialized or not visible, frames are not
            // counted, but only for up to 1000 ms from the start, so the old tab is never kept on
            // screen indefinitely.
            if (activeTab?.Browser is TabWebBrowser { IsDisposed: false } incoming
                && (!incoming.IsBrowserInitialized || incoming.Visibility != Visibility.Visible)
                && waitSince.ElapsedMilliseconds < 1000)
                return;
            // The first counted Rendering callback is skipped and the work runs on the second.
            if (++frames < 2)
                return;
            // The handler unsubscribes before the identity check, so a superseded request also
            // stops listening.
            CompositionTarget.Rendering -= onRendering;
            if (!ReferenceEquals(hideAfterNextFrame, tab))
                return;
            hideAfterNextFrame = null;
            // The tab is hidden only if it is still open, still not active and no split view is
            // showing.
            if (!closed && activeTab != tab && tabs.Contains(tab) && splitLeft is null)
                SetTabPresented(tab, false);
        };
        CompositionTarget.Rendering += onRendering;
    }

    private void SelectTab(BrowserTab tab, bool allowDuringPurge = false)
    {
        // The mods edit tab bypasses GuardModsIntent; for any other tab, a false result stops
        // selection here, and the guard receives a callback that repeats this exact call.
        if (tab != modsEditTab && !GuardModsIntent(() => SelectTab(tab, allowDuringPurge))) return;
        // Because && binds tighter than ||, data clearing blocks selection only when
        // allowDuringPurge is false, and a closing browser blocks it only when the tab is not
        // dormant.
        if (closed || clearingBrowsingData && !allowDuringPurge || !tabs.Contains(tab) || tab.IsBurning
            || tab.IsTransferring || tab.BurnError is not null
            || tab.BrowserClosing && !tab.IsDormant) return;
        if (!preserveTabSelection)
            SetSingleTabSelection(tab);
        if (tab.IsDormant)
            WakeTab(tab);
        WakePresentedSplitCompanion(tab);
        if (tab.Browser is TabWebBrowser { Presentation.IsWaiting: false })
            QueueDefaultSpeedMaintenance();
        if (activeTab != tab)
            CloseInspectorForTab(activeTab);
        if (splitLeft is not null && !IsSplitTab(tab))
            EndSplitView();
        RevealTabGroup(tab);
        if (keyboardFocusTarget != tab)
            keyboardFocusTarget = null;
        CloseAllPopups();
        // Fast path for a tab that already owns the toolbar. Forward holding this browser's
        // command and Reload holding null are the values the full path sets below, so they mark a
        // completed earlier selection.
        if (activeTab == tab && tab.IsSelected && IsTabPresented(tab)
            && ForwardButton.Command == tab.Browser.ForwardCommand && ReloadButton.Command is null)
        {
            if (tab.Browser is TabWebBrowser { Presentation: { IsWaiting: true } })
                _ = TryRevealBrowserAsync(tab, tab.Browser);
            RefreshWorkspaceViews();
            RefreshStartPageVisibility();
            return;
        }

        // Page fullscreen belonging to another tab ends before that tab loses its place.
        if (pageFullscreenTab is not null && pageFullscreenTab != tab)
            EndPageFullscreen(true);
        // The previous tab is captured before activeTab changes, because the later hide and
        // refresh steps need it.
        var previous = activeTab;
        if (previous != tab)
            CancelHomepageSuggestions();
        if (findTab is not null && findTab != tab)
            CloseFind(false);
        ResetDashboardContext();
        if (previous is not null && previous != tab)
        {
            ScheduleTabPreview(previous);
            RelockSettingsHistory(previous, send: true);
            RelockResearch(previous);
            previous.LastActivatedUtc = DateTime.UtcNow;
            previous.IsSelected = false;
        }
        activeTab = tab;
        RefreshPalettePrivacy();
        RefreshWorkspacePrivacy();
        if (tab.IsPrivate) DisposeReadingLibrary();
        RefreshMusicPlaybackScope();
        WatchOwnerState(this, EventArgs.Empty);
        addressEditing = false;
        Title = WindowTitle(tab);
        tab.LastActivatedUtc = DateTime.UtcNow;
        tab.ActivationEpoch++;
        tab.IsSelected = true;
        // The tab is presented first, and any pending hide for it is cancelled, so an earlier
        // HideAfterNextFrame cannot hide a tab that is active again.
        SetTabPresented(tab, true);
        if (ReferenceEquals(hideAfterNextFrame, tab)) hideAfterNextFrame = null;
        ScheduleTabPreview(tab);
        // Outside split view, a previous tab that is still presented is hidden after the next
        // frames instead of at once. In split view, or when it was not presented, it is hidden
        // immediately.
        if (previous is not null && previous != tab)
        {
            if (splitLeft is null && IsTabPresented(previous))
                HideAfterNextFrame(previous);
            else SetTabPresented(previous, false);
        }
        RefreshWorkspaceViews();
        if (tab.Browser is TabWebBrowser { Presentation: { IsWaiting: true } })
            _ = TryRevealBrowserAsync(tab, tab.Browser);
        RefreshStartPageVisibility();
        SendSettingsSnapshot(tab, "", null, null, true);
        SendResearchSnapshot(tab);
        SendHuntingSnapshot(tab);
        // These assignments are the markers the fast path at the top of this method checks.
        BackButton.Command = null;
        ForwardButton.Command = tab.Browser.ForwardCommand;
        ReloadButton.Command = null;
        UpdateAddressText(true);
        RefreshPrivateIndicator();
        RefreshExtensionPins();
        UpdateAddressIndicators();
        RefreshZoomDisplay();
        RefreshReaderAvailability();
        UpdateDashboard(tab);
        PublishDashboardPreferences(tab);
        KeepSelectedTabHeaderVisible(tab);
    }

    private void SelectTabClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BrowserTab tab })
            SelectTabFromPointer(tab);
    }

    private void NewTabClick(object sender, RoutedEventArgs e) => NewTab();

    private void NewTab()
    {
        // Does nothing while browsing data is being cleared. Fullscreen is left first so the
        // address bar can be focused.
        if (clearingBrowsingData) return;
        if (isFullscreen)
            ChangeFullscreen(false);
        AddTab();
        FocusAddressBar();
    }

    private void CloseTabClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BrowserTab tab })
            CloseTab(tab);
    }

    private void CloseTab(BrowserTab tab)
    {
        if (!GuardModsIntent(() => CloseTab(tab))) return;
        if (closed || clearingBrowsingData || !tabs.Contains(tab) || tab.IsBurning
            || tab.IsTransferring || tab.BurnError is not null) return;
        bool stopAccepted = false;
        var activeDownloads = services.Downloads.ActiveFileNames(tab.DownloadSources);
        if (activeDownloads is { Length: > 0 })
        {
            // One download names the file in quotes; three downloads give "3 files are still
            // downloading.".
            string target = activeDownloads.Length == 1
                ? $"\"{activeDownloads[0]}\" is still downloading."
                : $"{activeDownloads.Length} files are still downloading.";
            if (LorrolixMessageBox.Show(this, target + "\n\nClosing this tab stops the download. Close it anyway?",
                "Close tab?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            // The tab's state is checked again after the dialog returns, since it may have changed
            // while the user answered.
            if (closed || clearingBrowsingData || !tabs.Contains(tab) || tab.IsBurning || tab.IsTransferring)
                return;
            stopAccepted = true;
        }
        // With other tabs open and CanHoldClose true, closing goes through an asynchronous leave
        // check; otherwise it finishes now.
        if (tabs.Count > 1 && CanHoldClose(tab))
        {
            CloseTabAfterLeaveCheckAsync(tab, stopAccepted);
            return;
        }
        FinishCloseTab(tab, stopAccepted);
    }

    private void FinishCloseTab(BrowserTab tab,
        bool stopAccepted = false)
    {
        // Closing the last tab closes the window. The flags are set around Close so the shutdown
        // path can read them. If the window did not actually close, closedAllTabs is reset and the
        // tab stays.
        if (tabs.Count == 1)
        {
            // Route through the single guarded shutdown path.
            closedAllTabs = true;
            downloadStopAccepted = stopAccepted;
            Close();
            downloadStopAccepted = false;
            if (!closed && !closingNativeViews && !nativeWindowCloseCompleted)
                closedAllTabs = false;
            return;
        }
        RememberClosedTab(tab);
        researchViews.Remove(tab);
        tab.ReaderArticle = null;
        tab.ReaderToken = null;
        int index = tabs.IndexOf(tab);
        bool selectReplacement = tab == activeTab;
        bool foreground = IsActive;
        BrowserTab? replacement = null;
        // The search moves right first, then left outward. With tabs A B C D E and C closing, the
        // order is D, E, B, A. Burning tabs, failed burns and closing tabs that are not dormant
        // are skipped.
        if (selectReplacement)
            replacement = tabs.Skip(index + 1).Concat(tabs.Take(index).Reverse())
                .FirstOrDefault(entry => !entry.IsBurning && entry.BurnError is null
                    && (!entry.BrowserClosing || entry.IsDormant));
        // With no usable replacement a fresh tab is added, and no explicit selection follows.
        if (selectReplacement && replacement is null)
        {
            AddTab();
            selectReplacement = false;
        }
        RecordTaskbarClosed([tab]);
        RemoveTabFromWorkspace(tab);
        // The tab leaves the list before the replacement is selected and its browser is disposed,
        // so IsCurrentBrowser turns false and the old browser's handlers stop acting.
        tabs.Remove(tab);
        if (tab.IsPrivate) privateTabsClosed++;
        if (selectReplacement)
            SelectTab(replacement!);
        DisposeTabBrowser(tab);
        // The release task is kept per session in closingSessions.
        closingSessions[tab.Session] = ReleaseClosedSessionAsync(tab);
        SaveSessionSnapshot();
        // Focus is restored only if the window was active when the close began, as captured before
        // any change.
        if (foreground)
            RestoreFocusAfterTabClose();
    }

    private void RestoreFocusAfterTabClose()
    {
        // Returns early if native focus is already on this window or one of its child windows.
        // Otherwise the window is activated and focus goes to a visible page browser, or to the
        // address bar for a start page.
        void Restore()
        {
            if (closed || activeTab is not { } tab) return;
            HwndSource? source = PresentationSource.FromVisual(this) as HwndSource;
            if (source is null) return;
            nint focus = GetNativeFocus();
            if (focus != 0 && (focus == source.Handle || IsChild(source.Handle, focus))) return;
            Activate();
            if (!IsStartPage(tab.Address) && tab.Browser is { IsVisible: true } browser) browser.Focus();
            else FocusAddressBar();
        }
        // Runs twice at different priorities; when the first run already placed focus, the second
        // finds it inside the window and returns.
        QueueUi(Restore, System.Windows.Threading.DispatcherPriority.Input);
        QueueUi(Restore, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void NavigateFromAddressBar(object sender, KeyEventArgs e)
    {
        if (HandleAddressSuggestionKey(e)) return;
        // Only Enter submits, and only when an active tab is usable and no data clearing is
        // running.
        if (e.Key != Key.Enter || activeTab is null || clearingBrowsingData || activeTab.IsBurning || activeTab.BurnError is not null) return;
        e.Handled = true;
        // When the suggestion popup is open and an item is selected, its Query is submitted
        // instead of the typed text.
        string text = AddressSuggestionsPopup.IsOpen
            && AddressSuggestions.SelectedItem is AddressSuggestion suggestion
                ? suggestion.Query
                : AddressBar.Text;
        SubmitAddressText(text);
    }

    private void Navigate(BrowserTab tab, string address)
    {
        if (!GuardModsIntent(() => Navigate(tab, address))) return;
        if (tab.BrowserClosing || tab.Browser.IsDisposed || tab.IsBurning) return;
        // Failure details are kept only when navigating to an error page; any other address clears
        // them.
        if (!IsErrorPage(address))
        {
            tab.FailedAddress = null;
            tab.ErrorDocumentId = null;
        }
        address = ResolveTabAddress(address, tab.IsPrivate);
        BeginTrailRoot(tab);
        // Private tabs do not load extension manager or extension pages. The manager opens through
        // the application instead, and the tab's address stays unchanged.
        if (tab.IsPrivate && (ExtensionSupport.IsManagerPage(address)
            || ExtensionSupport.IsExtensionPage(address)))
        {
            application.OpenExtensionManager();
            return;
        }
        tab.Address = address;
        tab.Session.TrackAddress(address);
        if (activeTab == tab)
            CloseAllPopups();
        // Stored before the initialization check, so a browser that is not ready yet loads it
        // later through NavigatePendingBootstrap.
        tab.PendingAddress = address;
        if (!tab.Browser.IsBrowserInitialized
            || !tab.InitializationComplete) return;
        PrepareBrowserPresentation(tab, tab.Browser, address);
        // The first navigation after deferred native creation: the browser was already created
        // with CreationAddress, so Load runs only if the address differs under an ordinal
        // comparison, where a change in letter case counts as different.
        if (tab.Browser is TabWebBrowser pending
            && pending.CreationAddress is { } nativeAddress)
        {
            pending.CreationAddress = null;
            if (!string.Equals(nativeAddress, address, StringComparison.Ordinal))
                tab.Browser.Load(address);
            tab.PendingAddress = null;
            return;
        }
        tab.Browser.Load(address);
        tab.PendingAddress = null;
    }

    private void NavigatePendingBootstrap(BrowserTab tab, ChromiumWebBrowser browser)
    {
        // Acts only once the tab has finished initializing and its browser still shows a bootstrap
        // address.
        if (!tab.InitializationComplete || !IsBootstrapAddress(browser.Address)) return;
        if (tab.PendingAddress is { } pendingAddress)
            Navigate(tab, pendingAddress);
    }

    private void QueueProtectionUpdate()
    {
        // Coalesces bursts of calls: only the first call queues work. The flag is cleared when
        // that work starts, so a call made during the update queues one more pass.
        if (Interlocked.Exchange(ref protectionUpdatePending, 1) != 0) return;
        QueueUi(() =>
        {
            Interlocked.Exchange(ref protectionUpdatePending, 0);
            UpdateProtection();
            foreach (var tab in tabs)
            {
                UpdateDashboard(tab);
                SendSettingsSnapshot(tab, "", null, null, false);
            }
        }, System.Windows.Threading.DispatcherPriority.Normal);
    }

    private void UpdateDashboard(BrowserTab tab)
    {
        // Runs only for a current browser showing the normal start page with scripts allowed.
        if (!IsCurrentBrowser(tab, tab.Browser)
            || !IsNormalStartPage(tab.Browser.Address)
            || !NativeRenderer.LorrolixCanRunScripts(tab.Browser)) return;
        string stats = JsonSerializer.Serialize(new
        {
            trackersBlocked = protection.BlockedCount,
            protectionEnabled = protection.IsEnabled,
            protectionLabel = protection.IsEnabled ? "Lorrolix Shield is on." : "Lorrolix Shield is off."
        });
        // Optional chaining makes the call a no-op until the page defines lorrolixDashboard.
        ExecuteDashboardScript(tab, "window.lorrolixDashboard?.updateStats(" + stats + ");");
    }

    private void UpdateAddressIndicators()
    {
        // With no active tab the address is empty, TryCreate fails and the page counts as non-web.
        string current = activeTab?.Browser.Address ?? string.Empty;
        bool web = Uri.TryCreate(current, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        UpdateBookmarkIndicator();
        RefreshBookmarksBar();
        // The start page is checked first, then HTTPS, then HTTP; everything else counts as an
        // internal or local page.
        AddressLogo.ToolTip = IsStartPage(current) ? "Lorrolix start page • bundled local file"
            : web ? uri!.Scheme == Uri.UriSchemeHttps
                ? "HTTPS address"
                : "HTTP address • connection is not encrypted"
            : "Internal or local page";
        UpdateProtection();
        UpdateDashboardAvailability();
        RefreshZoomDisplay();
        RefreshReaderAvailability();
        if (activeTab is { } backTab)
            _ = RefreshBackAvailabilityAsync(backTab, backTab.Browser);
        RefreshReloadAvailability();
        UpdateAddressProgress();
        RefreshDrmHandoff();
    }

    private bool TryGetBookmarkAddress(out string address)
    {
        // A false result from the state check leaves the address empty. A false result from the
        // scheme check still returns the browser's non-web address.
        address = string.Empty;
        if (activeTab is not { BrowserClosing: false, IsBurning: false } tab
            || tab.Browser.IsDisposed || clearingBrowsingData) return false;
        address = tab.Browser.Address;
        return Uri.TryCreate(address, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private void UpdateBookmarkIndicator()
    {
        bool web = TryGetBookmarkAddress(out string address);
        // A bookmark counts as saved only on an exact, case-sensitive address match.
        bool saved = web && bookmarks.Any(item => item.Address == address);
        BookmarkButton.IsEnabled = web;
        BookmarkGlyph.Fill = saved ? Brushes.Gold : Brushes.Transparent;
        string title = saved ? "Edit bookmark" : "Bookmark page";
        BookmarkButton.ToolTip = UiText.T(web ? title : "Open a website to bookmark it");
        AutomationProperties.SetName(BookmarkButton, UiText.T(title));
        AutomationProperties.SetHelpText(BookmarkButton,
            saved ? "This page is saved. Click to edit its name, folder or remove it."
                : "Click to name and save this bookmark.");
    }

    private void ToggleBookmark(object sender, RoutedEventArgs e) => OpenBookmarkPopover();
    private void ToggleDock(object sender, RoutedEventArgs e) => ShowNotesTray();

    private void ShowNotesTray()
    {
        Button anchor = DockButton.IsVisible ? DockButton : MenuButton;
        NotesTray.PlacementTarget = anchor;
        // When anchored to the menu button, the tray shifts by the button width minus 340; a
        // 40-wide button gives -300.
        NotesTray.HorizontalOffset = (anchor == MenuButton) ? MenuButton.ActualWidth - 340 : 0;
        ToggleToolbarPopup(NotesTray, anchor);
        if (NotesTray.IsOpen) NotesBox.Focus();
    }

    private static void AddMenuItem(ItemsControl menu, string header, string gesture, Action action, bool enabled = true)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture, IsEnabled = enabled };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    private void QueueUi(Action action,
        System.Windows.Threading.DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.Normal)
    {
        // Work is dropped once the window closes or the dispatcher is shutting down. closed is
        // checked again when the action runs, because the window may close while it waits in the
        // queue.
        if (closed || Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(priority, new Action(() => { if (!closed) action(); }));
    }

    private void HandleShellShortcut(ShellShortcut shortcut)
    {
        switch (shortcut.Action)
        {
            case ShellAction.ToggleFullscreen: ChangeFullscreen(true); break;
            case ShellAction.Escape:
                // Escape closes one layer at a time: tab search, then an open toolbar flyout with
                // focus returned to its anchor, then find, and last fullscreen.
                if (TabSearchPopup.IsOpen) DismissTabSearchWithFocus();
                else if (HasOpenToolbarFlyout)
                {
                    FrameworkElement? anchor = activeFlyoutAnchor;
                    CloseAllPopups();
                    anchor?.Focus();
                }
                else if (findOpen) CloseFind();
                else ChangeFullscreen(false);
                break;
            case ShellAction.NewTab: NewTab(); break;
            case ShellAction.NewPrivateTab: NewPrivateTab(); break;
            case ShellAction.NewWindow: application.NewBrowserWindow(false); break;
            case ShellAction.NewPrivateWindow: application.NewBrowserWindow(true); break;
            // When a case guard fails, no other label matches and the shortcut goes to the default
            // branch, HandleExtraShortcut.
            case ShellAction.Reload when activeTab is not null: RetryNavigation(activeTab); break;
            case ShellAction.ReloadIgnoringCache when activeTab is not null: RetryNavigation(activeTab, true); break;
            case ShellAction.CloseTab: CloseSelectedTabs(); break;
            case ShellAction.ReopenClosedTab: ReopenClosedTab(); break;
            case ShellAction.Find when !FocusSettingsSearch(): ShowFind(); break;
            case ShellAction.NextMatch:
            case ShellAction.FindNext: NextFindMatch(false); break;
            case ShellAction.PreviousMatch:
            case ShellAction.FindPrevious: NextFindMatch(true); break;
            case ShellAction.Readability: ToggleReaderMode(); break;
            case ShellAction.ZoomIn: ChangeZoom(1); break;
            case ShellAction.ZoomOut: ChangeZoom(-1); break;
            case ShellAction.ZoomReset: ChangeZoom(0); break;
            case ShellAction.FocusAddress:
                // The floating address bar is tried first. If it is off or does not open,
                // fullscreen is left and the docked bar is focused.
                if (!settings.Current.FloatingAddressBar || !OpenFloatingAddress())
                { if (isFullscreen) ChangeFullscreen(false); FocusAddressBar(); }
                break;
            case ShellAction.SearchTabs:
                if (TabSearchPopup.IsOpen) DismissTabSearchWithFocus();
                else ToggleTabSearch();
                break;
            case ShellAction.Downloads:
                if (isFullscreen) ChangeFullscreen(false);
                ShowDownloads(DownloadsButton.IsVisible ? DownloadsButton : MenuButton, new RoutedEventArgs());
                break;
            case ShellAction.CommandPalette: OpenCommandPalette(); break;
            case ShellAction.UnifiedLibrary: OpenUnifiedLibrary(); break;
            case ShellAction.Screenshot: TakeScreenshot(false); break;
            case ShellAction.Performance: OpenPerformancePanel(); break;
            case ShellAction.NextTab: SwitchTabByKeyboard(1); break;
            case ShellAction.PreviousTab: SwitchTabByKeyboard(-1); break;
            // A step of 0 together with the tab number selects by position instead of moving by
            // one.
            case ShellAction.SelectNumberedTab: SwitchTabByKeyboard(0, shortcut.TabNumber); break;
            default: HandleExtraShortcut(shortcut); break;
        }
    }

    private ShellShortcut ResolveWpfShortcut(KeyEventArgs e)
    {
        ModifierKeys modifiers = Keyboard.Modifiers;
        // With Alt held, WPF reports Key.System and the real key sits in SystemKey. The last
        // argument tells the resolver whether fullscreen, a toolbar flyout or find is active.
        return ShellShortcutResolver.Resolve(KeyInterop.VirtualKeyFromKey(
            e.Key == Key.System ? e.SystemKey : e.Key),
            modifiers.HasFlag(ModifierKeys.Control), modifiers.HasFlag(ModifierKeys.Shift),
            modifiers.HasFlag(ModifierKeys.Alt), modifiers.HasFlag(ModifierKeys.Windows),
            isFullscreen || HasOpenToolbarFlyout || findOpen);
    }

    /// <summary>The app menu's unmodified F12 and F2 rows, which the resolver leaves to the window.</summary>
    private Action? MenuKey(int virtualKey, bool modified) =>
        modified ? null : virtualKey switch { 0x7B => OpenPageInspect, 0x71 => ShowListPicker, _ => null };

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Handled) return;
        ShellShortcut shortcut = ResolveWpfShortcut(e);
        // Uses e.Key directly, not SystemKey, and treats any held modifier as modified.
        var menuKey = MenuKey(KeyInterop.VirtualKeyFromKey(e.Key), Keyboard.Modifiers != ModifierKeys.None);
        if (shortcut.Action != ShellAction.None || menuKey != null)
        {
            e.Handled = true;
            // A matched key is always marked handled, but a repeat runs only when the shortcut
            // allows it. A menu key takes precedence over the resolved shortcut. Unmatched keys go
            // to the base handler.
            if (!e.IsRepeat || shortcut.AllowsRepeat) (menuKey ?? (() => HandleShellShortcut(shortcut)))();
            return;
        }
        base.OnPreviewKeyDown(e);
    }
}
