/*
 * Puts idle or chosen tabs to sleep, closes the window's native browser views before the window
 * really closes, and runs the tab search popup. Automatic and manual sleep share one path: check
 * eligibility, probe the page through the tab's activity guard, check again that nothing changed
 * during the await, then commit by saving the scroll position, marking the tab dormant and
 * disposing its browser; waking builds a new browser at the saved address. OnClosing cancels the
 * first close request and hands off to an async close that waits for every tab's browser, then
 * calls Close again with a completion flag set. Tab search follows tab collection and property
 * changes but rebuilds its scored list only while the popup is open.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    /// <summary>
    /// Detaches from settings, the hibernation timer and Closed, and aborts any pending header
    /// scroll, so no hibernation or scroll work runs after the window closes; because it removes
    /// itself from Closed, it runs once per subscription.
    /// </summary>
    private void StopHibernationTracking(object sender, EventArgs e)
    {
        settings.Changed -= RefreshHibernationSchedule;
        hibernationTimer.Tick -= HibernateTimerTick;
        hibernationTimer.Stop();
        selectedTabScrollOperation?.Abort();
        selectedTabScrollOperation = null;
        Closed -= StopHibernationTracking;
    }

    /// <summary>
    /// The scroll waits until Loaded priority so the new header has been laid out first; each call
    /// aborts the previous pending operation so only the latest selection scrolls, and the captured
    /// epoch lets the callback drop out if the tab was activated again or replaced meanwhile.
    /// </summary>
    private void KeepSelectedTabHeaderVisible(BrowserTab tab)
    {
        selectedTabScrollOperation?.Abort();
        long epoch = tab.ActivationEpoch;
        selectedTabScrollOperation = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // Cleared first, so a later Abort call never targets an operation that has already
            // run.
            selectedTabScrollOperation = null;
            if (closed || !ReferenceEquals(activeTab, tab) || tab.ActivationEpoch != epoch || !tabs.Contains(tab))
                return;
            // When every header fits, any leftover offset is reset to 0 instead of bringing one
            // header into view.
            if (TabScroll.ScrollableWidth <= 0d)
            {
                if (TabScroll.HorizontalOffset != 0d) TabScroll.ScrollToHorizontalOffset(0d);
                return;
            }
            if (TabHeaders.ItemContainerGenerator.ContainerFromItem(tab) is not FrameworkElement header) return;
            // Left edge in scroll viewer coordinates: in a 600 wide viewport, a header at X=500
            // and 120 wide ends at 620 and is brought into view, as is one at X=-20, while a fully
            // visible header is left alone so the strip does not jump.
            double left = header.TranslatePoint(new Point(), TabScroll).X;
            if (left < 0d || left + header.ActualWidth > TabScroll.ViewportWidth) header.BringIntoView();
        });
    }

    /// <summary>
    /// Also returns when HibernationMinutes is zero or less, when the window is closed, or while
    /// browsing data is being cleared; otherwise the first qualifying tab in tab order is chosen.
    /// </summary>
    private async Task HibernateInactiveTabsAsync()
    {
        // At most one tab sleeps per call. Idle time counts from LastActivatedUtc; with a 10 minute
        // delay, a tab last used 12 minutes ago qualifies.
        if (closed || clearingBrowsingData || (settings.Current.HibernationMinutes > 0 ? TimeSpan.FromMinutes(settings.Current.HibernationMinutes) : (TimeSpan?)null) is not { } delay ||
            tabs.FirstOrDefault(tab => CanSleepTabNow(tab) &&
                DateTime.UtcNow - tab.LastActivatedUtc >= delay) is not { } tab)
            return;
        string? reason = await SleepTabNowAsync(tab);
        if (reason != null)
        {
            Trace.TraceInformation("Automatic tab sleep skipped: {0} was used.", reason);
            // A tab that stays awake stays first in tab order, so later calls can pick and probe
            // it again while it still qualifies.
            RefreshHibernationSchedule();
        }
    }

    /// <summary>
    /// Every condition must hold; this also rules out busy states with no user-facing message, such
    /// as closing, burning, transferring, a burn error, a missing activity guard, or a disposed or
    /// uninitialized browser. A split tab blocks sleep only while it is presented.
    /// </summary>
    private bool CanSleepTabNow(BrowserTab tab) => !closed && !clearingBrowsingData && tabs.Contains(tab) &&
        !ReferenceEquals(tab, activeTab) && (!IsSplitTab(tab) || !IsTabPresented(tab)) &&
        !tab.IsDormant && !tab.BrowserClosing && !tab.IsBurning && !tab.IsTransferring && tab.BurnError == null &&
        !tab.IsPinned && !tab.KeepAwake && !tab.IsFloatingMedia && !tab.IsPrivate &&
        !tab.IsAudioPlaying && tab.Activity != null && !tab.Browser.IsDisposed && tab.Browser.IsBrowserInitialized;

    /// <summary>
    /// Returns null when the tab can sleep, otherwise the first matching reason; the order means
    /// specific reasons win over the generic busy one, so a pinned private tab reports that it is
    /// private.
    /// </summary>
    private string? WhyTabStaysAwake(BrowserTab tab)
    {
        if (tab.IsDormant) return "It is already asleep.";
        if (ReferenceEquals(tab, activeTab)) return "You are on it. Switch to another tab first.";
        if (IsSplitTab(tab) && IsTabPresented(tab)) return "It is showing in split view.";
        if (tab.IsPrivate) return "Private tabs don't sleep.";
        if (tab.IsPinned) return "Pinned tabs stay awake. Unpin it first.";
        if (tab.KeepAwake) return "Keep awake is on for it.";
        if (tab.IsFloatingMedia) return "It is playing in the floating player.";
        if (tab.IsAudioPlaying) return "It is playing sound.";
        return CanSleepTabNow(tab) ? null : "It is busy or still starting. Try again in a moment.";
    }

    /// <summary>
    /// Targets are tried one at a time in order and dormant ones are skipped. Only the first
    /// failure is shown: one target gives "This tab stays awake", while five targets with two
    /// failures give "2 of 5 tabs stay awake" and the first failing tab's title with its reason.
    /// </summary>
    private async Task SleepTabsNowAsync(BrowserTab[] targets)
    {
        var awake = new List<(BrowserTab Tab, string Reason)>();
        foreach (BrowserTab tab in targets)
        {
            if (tab.IsDormant || await SleepTabNowAsync(tab) is not { } reason) continue;
            awake.Add((tab, reason));
        }
        // No note when every tab slept or the window closed during the awaits.
        if (awake.Count == 0 || closed) return;
        ShowTabNote(awake[0].Tab,
            targets.Length == 1 ? "This tab stays awake" : awake.Count + " of " + targets.Length + " tabs stay awake",
            targets.Length == 1 ? awake[0].Reason : awake[0].Tab.DisplayTitle + ": " + awake[0].Reason);
    }

    // A quiet note that dismisses itself after a few seconds or when clicked.
    private void ShowTabNote(BrowserTab tab, string title, string text)
    {
        // Only one note exists at a time; closing the previous one fires its Closed handler, which
        // clears tabNote before the new note is stored.
        tabNote?.IsOpen = false;
        if (closed || !IsVisible || WindowState == WindowState.Minimized) return;
        bool vertical = tab.IsVertical;
        // Headers live in the vertical or horizontal list depending on the tab, and a header that
        // isn't realized or visible gets no note.
        if ((vertical ? VerticalTabHeaders : TabHeaders).ItemContainerGenerator.ContainerFromItem(tab)
                is not FrameworkElement { IsVisible: true } header) return;
        // The note sits to the right of a vertical header or just below a horizontal one; sharing
        // this window's Resources lets the card's resource references resolve to the window's
        // theme brushes.
        Popup note = new()
        {
            Child = MakeTabNote(title, text),
            PlacementTarget = header,
            StaysOpen = true,
            AllowsTransparency = true,
            Focusable = false,
            Resources = Resources,
            Placement = vertical ? PlacementMode.Right : PlacementMode.Bottom,
            VerticalOffset = vertical ? 0 : 4,
            HorizontalOffset = vertical ? 6 : 0
        };
        tabNote = note;
        note.IsOpen = true;
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) => note.IsOpen = false;
        // tabNote is cleared only if it still points at this note, so closing an older note cannot
        // drop a newer one.
        note.Closed += (_, _) =>
        {
            timer.Stop();
            if (ReferenceEquals(tabNote, note)) tabNote = null;
        };
        // Clicking the card closes it early; the five second timer closes it otherwise, and both
        // routes reach the Closed handler that stops the timer.
        note.Child.MouseLeftButtonDown += (_, _) => note.IsOpen = false;
        timer.Start();
    }

    /// <summary>
    /// Caps the card at 280 wide and the body at 64 high with an ellipsis; colours are set as
    /// resource references so they follow theme changes.
    /// </summary>
    private Border MakeTabNote(string title, string text)
    {
        var stack = new StackPanel { MaxWidth = 280 };
        TextBlock heading = FlyoutText(title);
        heading.Margin = new Thickness(0, 0, 0, 2);
        heading.FontSize = 13;
        heading.FontWeight = FontWeights.SemiBold;
        heading.SetResourceReference(TextBlock.ForegroundProperty, "ChromeText");
        TextBlock body = FlyoutText(text);
        body.Margin = new Thickness(0);
        body.MaxHeight = 64;
        body.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(heading);
        stack.Children.Add(body);
        Border border = new()
        {
            Child = stack, CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9, 14, 10),
            BorderThickness = new Thickness(1)
        };
        border.SetResourceReference(Border.BackgroundProperty, "ChromePanel");
        border.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
        // Screen readers get the title and text as one name, since the card itself is not
        // focusable.
        AutomationProperties.SetName(border, title + ". " + text);
        return border;
    }

    /// <summary>
    /// Returns null when the tab slept, otherwise a reason. Browser, activity guard, address and
    /// epoch are captured before awaiting the probe so that afterwards it can tell whether the tab
    /// was rebuilt, navigated, activated again, or started a download, loading or media.
    /// </summary>
    private async Task<string?> SleepTabNowAsync(BrowserTab tab)
    {
        if (WhyTabStaysAwake(tab) is { } reason) return reason;
        ChromiumWebBrowser browser = tab.Browser;
        TabActivityGuard? activity = tab.Activity;
        string address = tab.Address;
        long epoch = tab.ActivationEpoch;
        try
        {
            // Activity is non-null here because WhyTabStaysAwake ends with CanSleepTabNow, which
            // requires it.
            TabSleepProbe probe = await activity!.ProbeAsync();
            if (!probe.CanSleep) return probe.Reason ?? "The page didn't answer. Try again in a moment.";
            // Checked again because state such as the active tab or audio can change during the
            // await.
            if (WhyTabStaysAwake(tab) is { } current) return current;
            if (!ReferenceEquals(tab.Browser, browser) || tab.Address != address || tab.ActivationEpoch != epoch ||
                !ReferenceEquals(tab.Activity, activity) || !activity.IsReady || browser.IsLoading ||
                activity.HasActiveDownloads || activity.HasAudioOrMediaActivity)
                return "The page changed while Lorrolix was checking it. Try again.";
            // The commit callback stores the probed scroll position for restoring on wake, marks
            // the tab dormant and disposes its browser; a false result from TryCommitSleep is
            // reported as a page change.
            return activity.TryCommitSleep(probe, () =>
            {
                tab.ScrollX = probe.ScrollX;
                tab.ScrollY = probe.ScrollY;
                tab.RestoreScroll = true;
                tab.IsDormant = true;
                DisposeTabBrowser(tab);
            }) ? null : "The page changed while Lorrolix was checking it. Try again.";
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Manual tab sleep skipped: {0}", ex.Message);
            return "The page didn't answer. Try again in a moment.";
        }
    }

    // A one-click way to mute or unmute a tab without opening its context menu.
    private void ToggleTabSound(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // don't bubble up to the tab's select MouseDown

        if (sender is FrameworkElement { DataContext: BrowserTab tab })
            SetTabsMuted(new[] { tab }, !tab.IsMuted);
    }

    /// <summary>
    /// A pending disposal of the old browser is confirmed first. WakeCount grows only on a real
    /// change from dormant. The saved address becomes the pending and history-suppressed address
    /// before a new browser is created for the tab's session, swapped in and attached.
    /// </summary>
    private void WakeTab(BrowserTab tab)
    {
        if (pendingBrowserDisposals.TryGetValue(tab.Browser, out Action? confirm)) confirm();
        if (tab.IsDormant) tab.WakeCount++;
        tab.IsDormant = false;
        tab.PendingAddress = tab.Address;
        tab.HistorySuppressedAddress = tab.Address;
        ChromiumWebBrowser browser = CreateBrowser(tab.Session);
        tab.ReplaceBrowser(browser);
        AttachBrowser(tab, browser);
    }

    /// <summary>
    /// Close runs in two passes: the first pass checks and prompts, cancels, and starts
    /// CloseNativeWindowAsync; that method sets nativeWindowCloseCompleted and calls Close again,
    /// which goes straight to the base handler here.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (nativeWindowCloseCompleted)
        {
            base.OnClosing(e);
            return;
        }
        // While the async close is running, any further close request is cancelled.
        if (closingNativeViews)
        {
            e.Cancel = true;
            return;
        }
        if (!GuardModsIntent(Close))
        {
            e.Cancel = true;
            return;
        }
        // During a data purge or while tabs burn, the close is deferred through closeAfterPurge
        // rather than run now.
        if (clearingBrowsingData || HasBurningTabs)
        {
            closeAfterPurge = true;
            e.Cancel = true;
        }
        else if (!downloadStopAccepted)
        {
            string[]? activeDownloads = services.Downloads.ActiveFileNames(
                tabs.SelectMany(tab => tab.DownloadSources).ToArray());
            if (activeDownloads is { Length: > 0 })
            {
                string message = activeDownloads.Length == 1
                    ? "\"" + activeDownloads[0] + "\" is still downloading."
                    : activeDownloads.Length + " files are still downloading.";
                // No is the default button, and any answer but Yes keeps the window and its
                // downloads.
                if (LorrolixMessageBox.Show(this,
                    message + "\n\nClosing this window stops " +
                    (activeDownloads.Length == 1 ? "the download" : "the downloads") + ". Close it anyway?",
                    "Close window?", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                    e.Cancel = true;
            }
        }
        // Base Closing handlers run before the cancel check, so they can cancel as well.
        base.OnClosing(e);
        if (e.Cancel) return;
        // Even when the close goes ahead, this pass is cancelled; the real close comes after the
        // native views have shut down.
        e.Cancel = true;
        closingNativeViews = true;
        // Only the last non-private window writes the startup snapshot, and the flag passed is
        // true only when startup behavior is "restore" and the current profile has no pin.
        if (!IsPrivateWindow && application.BrowserWindows.Count(window => !window.IsPrivateWindow) <= 1)
            StartupSnapshot.SaveOrClear(this,
                settings.Current.StartupBehavior == "restore" &&
                    !ProfileRules.HasPin(ProfileRules.KeyFor(ProfilePaths.CurrentId)));
        RefreshMusicWatchVisibility();
        WatchOwnerState(this, EventArgs.Empty);
        _ = CloseNativeWindowAsync();
    }

    /// <summary>
    /// The window is disabled for the whole close. Tabs already dormant are recorded first so a
    /// failed close wakes only tabs whose browsers this attempt disposed.
    /// </summary>
    private async Task CloseNativeWindowAsync()
    {
        bool wasEnabled = IsEnabled;
        BrowserTab[] closingTabs = tabs.ToArray();
        HashSet<BrowserTab> dormant = closingTabs.Where(tab => tab.IsDormant).ToHashSet();
        IsEnabled = false;
        try
        {
            // Yields so queued Normal priority work runs before the session snapshot is taken.
            await Dispatcher.Yield(DispatcherPriority.Normal);
            SaveSessionSnapshot();
            // If the user keeps a page open, the flags and enabled state are restored and the
            // window stays.
            if (!await UserLetsPagesCloseAsync(closingTabs))
            {
                closingNativeViews = false;
                closedAllTabs = false;
                IsEnabled = wasEnabled;
                return;
            }
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
            await Task.WhenAll(closingTabs.Select(tab => CloseNativeWindowViewAsync(tab, timeout.Token)));
            nativeWindowCloseCompleted = true;
            closingNativeViews = false;
            // Re-enters OnClosing, which now passes straight through because the completion flag
            // is set.
            Close();
        }
        catch (Exception ex)
        {
            closingNativeViews = false;
            closedAllTabs = false;
            IsEnabled = wasEnabled;
            // Wakes only tabs that were awake before, are still in this window, and whose browsers
            // were disposed and fully closed.
            foreach (BrowserTab tab in closingTabs.Where(tab => !dormant.Contains(tab) && tabs.Contains(tab) &&
                tab.Browser.IsDisposed && tab.AllBrowsersClosed.IsCompletedSuccessfully))
                WakeTab(tab);
            RefreshWorkspaceViews();
            CrashLog.Write("Native window close did not finish", ex);
            LorrolixMessageBox.Show(this,
                "Chromium is still finishing a browser operation. This window was kept open. Try closing it again shortly.",
                "Lorrolix", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// A view whose native creation was requested is waited for first, since it cannot be closed
    /// before it exists; views with extension support are then force-closed and waited on. Every
    /// path ends by disposing the browser and waiting for all its browsers to close, and the token
    /// can end any wait.
    /// </summary>
    private async Task CloseNativeWindowViewAsync(BrowserTab tab, CancellationToken cancellationToken)
    {
        ChromiumWebBrowser browser = tab.Browser;
        if (!browser.IsDisposed && !tab.BrowserClosed.Task.IsCompleted)
        {
            if (browser is TabWebBrowser { NativeCreationRequested: true } view)
            {
                await view.WaitForNativeCreationAsync(cancellationToken);
                if (view.SupportsExtensions && !tab.BrowserClosed.Task.IsCompleted)
                {
                    browser.GetBrowser().CloseBrowser(true);
                    await tab.BrowserClosed.Task.WaitAsync(cancellationToken);
                }
            }
        }
        DisposeTabBrowser(tab);
        await tab.AllBrowsersClosed.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Call once; a second call would subscribe the handlers twice.
    /// </summary>
    private void InitializeTabSearch()
    {
        tabs.CollectionChanged += TabSearchMembershipChanged;
        TabSearchPopup.Closed += ClearTabSearch;
    }

    /// <summary>
    /// Keeps each tab's PropertyChanged subscription in step with the collection, so removed tabs
    /// stop triggering refreshes.
    /// </summary>
    private void TabSearchMembershipChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (BrowserTab tab in e.OldItems)
                tab.PropertyChanged -= TabSearchTabChanged;
        if (e.NewItems != null)
            foreach (BrowserTab tab in e.NewItems)
                tab.PropertyChanged += TabSearchTabChanged;
        RefreshTabSearchResults();
    }

    /// <summary>
    /// Property changes can come from other threads, so they are run on the UI thread, at once if
    /// already there.
    /// </summary>
    private void TabSearchTabChanged(object? sender, PropertyChangedEventArgs e)
    {
        Action refresh = () => RefreshTabSearchWhenVisible(sender as BrowserTab, e);
        if (Dispatcher.CheckAccess())
        {
            refresh();
            return;
        }
        QueueUi(refresh, DispatcherPriority.Normal);
    }

    /// <summary>
    /// A tab counts if it is in this window, not burning, has no burn error, and is not closing,
    /// unless it is dormant.
    /// </summary>
    private bool IsNavigableTab(BrowserTab tab) => tabs.Contains(tab) && !tab.IsBurning && tab.BurnError == null &&
        !(tab.BrowserClosing && !tab.IsDormant);

    private void ToggleTabSearchClick(object sender, RoutedEventArgs e) => ToggleTabSearch();

    private void ToggleTabSearch()
    {
        if (closed || clearingBrowsingData) return;
        // The overlay should never be hidden behind full screen chrome.
        if (isFullscreen) ChangeFullscreen(false);
        keyboardFocusTarget = null;
        // Focus is taken before the toggle and kept only when the popup opened, so it can be
        // handed back later.
        IInputElement? focusedBeforeSearch = Keyboard.FocusedElement;
        ToggleToolbarPopup(TabSearchPopup, TabSearchButton, () => TabSearchQuery.Clear());
        if (!TabSearchPopup.IsOpen) return;
        tabSearchReturnFocus = focusedBeforeSearch;
        RefreshTabSearchResults();
        // Focus is deferred and checked again, since the popup may have closed by the time the
        // queued work runs.
        QueueUi(() =>
        {
            if (!TabSearchPopup.IsOpen) return;
            TabSearchQuery.Focus();
            Keyboard.Focus(TabSearchQuery);
        });
    }

    private void TabSearchQueryChanged(object sender, TextChangedEventArgs e)
    {
        if (TabSearchPopup?.IsOpen != true) return;
        // Clearing the selection lets the refresh pick the active tab for an empty query or the
        // top match otherwise.
        TabSearchResults.SelectedItem = null;
        RefreshTabSearchResults();
    }

    private void RefreshTabSearchResults()
    {
        if (closed || TabSearchPopup?.IsOpen != true) return;
        BrowserTab? selected = (TabSearchResults.SelectedItem as OpenTabResult)?.Tab;
        // Numbers come from position among navigable tabs before filtering, so the third tab shows
        // "3" wherever it ranks. A negative score drops a tab, and the stable sort keeps tab order
        // between equal scores.
        OpenTabResult[] results = tabs.Where(IsNavigableTab).ToArray()
            .Select((tab, index) => DescribeTab(tab, index + 1)).Select(result => new
            {
                Result = result,
                Score = TabSearch.Score(result.Title, result.DisplayAddress, result.State, TabSearchQuery.Text)
            })
            .Where(entry => entry.Score >= 0).OrderByDescending(entry => entry.Score)
            .Select(entry => entry.Result).ToArray();
        TabSearchResults.ItemsSource = results;
        // The selection keeps the previously selected tab if it is still listed; otherwise, with a
        // blank query, the active tab; otherwise the first result.
        TabSearchResults.SelectedItem = results.FirstOrDefault(result => ReferenceEquals(result.Tab, selected)) ??
            (string.IsNullOrWhiteSpace(TabSearchQuery.Text)
                ? results.FirstOrDefault(result => ReferenceEquals(result.Tab, activeTab))
                : null) ?? results.FirstOrDefault();
        TabSearchCount.Text = results.Length == 1 ? "1 tab" : $"{results.Length} tabs";
        TabSearchEmpty.Visibility = results.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (TabSearchResults.SelectedItem != null) TabSearchResults.ScrollIntoView(TabSearchResults.SelectedItem);
    }

    /// <summary>
    /// Internal pages get fixed addresses and titles; details are joined with a middle dot, as in
    /// "Active · Pinned · Muted".
    /// </summary>
    private OpenTabResult DescribeTab(BrowserTab tab, int number)
    {
        string address = IsStartPage(tab.Address) ? "lorrolix://start"
            : IsSettingsPage(tab.Address) ? "lorrolix://settings"
            : ExtensionSupport.IsManagerPage(tab.Address) ? "lorrolix://extensions"
            : DescribeSearchAddress(tab.Address);
        // The private start page is checked before the normal one, and a blank title falls back to
        // the shown address.
        string title = IsPrivateStartPage(tab.Address) ? "Private Tab" :
            IsNormalStartPage(tab.Address) ? "New tab" :
            IsSettingsPage(tab.Address) ? "Settings" :
            ExtensionSupport.IsManagerPage(tab.Address) ? "Extensions" :
            string.IsNullOrWhiteSpace(tab.DisplayTitle) ? address : tab.DisplayTitle;
        var details = new List<string>();
        if (ReferenceEquals(tab, activeTab)) details.Add("Active");
        if (tab.IsPrivate) details.Add("Private");
        if (tab.IsPinned) details.Add("Pinned");
        if (tab.IsDormant) details.Add("Sleeping");
        if (tab.IsMuted) details.Add("Muted");
        return new OpenTabResult(tab, number.ToString(System.Globalization.CultureInfo.InvariantCulture), title, address,
            string.Join(" · ", details), TabSearchIcon(tab));
    }

    /// <summary>
    /// Icon order: the app icon for internal addresses, then the tab's own favicon unless it is a
    /// placeholder, then a cached favicon, then a bundled site icon, and finally the cached globe.
    /// </summary>
    private ImageSource TabSearchIcon(BrowserTab tab)
    {
        if (FaviconService.IsInternalAddress(tab.Address)) return FaviconService.LorrolixIcon;
        if (!ReferenceEquals(tab.Favicon, FaviconService.GlobeIcon) &&
            !ReferenceEquals(tab.Favicon, FaviconService.LorrolixIcon))
            return tab.Favicon;
        var cached = services.Favicons.GetCached(tab.Address, tab.IsPrivate, tab.Session.SessionId);
        if (!ReferenceEquals(cached, FaviconService.GlobeIcon)) return cached;
        return SuggestionIcons.BundledWebsiteIcon(tab.Address) ?? cached;
    }

    private static string DescribeSearchAddress(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)) return "New tab";
        if (uri.IsFile) return "Local file";
        return uri.Scheme switch
        {
            "http" or "https" => uri.IsDefaultPort ? uri.IdnHost : uri.IdnHost + ":" + uri.Port,
            "about" => "New tab",
            _ => uri.Scheme + ":"
        };
    }

    /// <summary>
    /// Up and Down move the selection through the results; a negative index means there is no
    /// target.
    /// </summary>
    private void TabSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        if (Keyboard.Modifiers == ModifierKeys.None && e.Key is Key.Up or Key.Down)
        {
            int next = TabNavigation.GetRelativeIndex(TabSearchResults.Items.Count,
                TabSearchResults.SelectedIndex, e.Key == Key.Down ? 1 : -1);
            TabSearchResults.SelectedIndex = next;
            if (next >= 0) TabSearchResults.ScrollIntoView(TabSearchResults.Items[next]);
            e.Handled = true;
            return;
        }
        if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Enter)
        {
            ActivateSelectedSearchTab();
            e.Handled = true;
            return;
        }
        // These shortcuts stay available while the keyboard owns the result list.
        ShellShortcut shortcut = ResolveWpfShortcut(e);
        if (shortcut.Action == ShellAction.None) return;
        e.Handled = true;
        // Shortcuts are marked handled even when a repeat is ignored, so held keys do not reach
        // the query box.
        if (!e.IsRepeat || shortcut.AllowsRepeat) HandleShellShortcut(shortcut);
    }

    private void ActivateSearchTabClick(object sender, MouseButtonEventArgs e)
    {
        // Maps the click to its ListBoxItem, so a click anywhere in a row selects that row's tab.
        if (e.ChangedButton != MouseButton.Left ||
            e.OriginalSource is not DependencyObject source ||
            ItemsControl.ContainerFromElement(TabSearchResults, source) is not ListBoxItem
            { DataContext: OpenTabResult result }) return;
        ActivateSearchTab(result.Tab);
        e.Handled = true;
    }

    private void ActivateSelectedSearchTab()
    {
        if (TabSearchResults.SelectedItem is OpenTabResult result) ActivateSearchTab(result.Tab);
    }

    private void ActivateSearchTab(BrowserTab tab)
    {
        // A tab that stopped being navigable since the list was built is not selected; the list is
        // rebuilt.
        if (!IsNavigableTab(tab)) { RefreshTabSearchResults(); return; }
        SelectTab(tab, false);
        RequestSelectedPageFocus();
    }

    /// <summary>
    /// A number of 0 moves by direction from the active tab; any other number picks a numbered
    /// slot. Both count only navigable tabs, matching the search numbers.
    /// </summary>
    private void SwitchTabByKeyboard(int direction, int number = 0)
    {
        if (closed || clearingBrowsingData) return;
        BrowserTab[] navigable = tabs.Where(IsNavigableTab).ToArray();
        int next = number == 0
            ? TabNavigation.GetRelativeIndex(navigable.Length, Array.IndexOf(navigable, activeTab), direction)
            : TabNavigation.GetNumberedIndex(navigable.Length, number);
        if (next < 0) return;
        SelectTab(navigable[next], false);
        RequestSelectedPageFocus();
    }

    /// <summary>
    /// Records the tab to focus, then queues the focus attempt for the UI thread.
    /// </summary>
    private void RequestSelectedPageFocus()
    {
        keyboardFocusTarget = activeTab;
        QueueUi(TryFocusRequestedTab);
    }
}
