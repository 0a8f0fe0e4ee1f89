/*
 * Implements the main window's page tools: revealing a saved page annotation (optionally in a
 * newly opened tab), reloading tabs after a renderer crash, debounced find-in-page, per-site page
 * zoom, and the performance, phone handoff and toolbar panels. Most entry points run on the WPF
 * dispatcher and share the closed and clearingBrowsingData flags with CanUsePageTools, which
 * rejects tabs that are purging, moving, sleeping, closing or uninitialized. Each find request
 * carries the findEpoch value at submission, and any later edit, restart or close increments it so
 * late native work for an older query is dropped. Zoom flows from ChangeZoom or navigation through
 * ApplyZoom into the browser and, for saved sites, into the SiteZoom store, whose Changed event
 * reapplies the level to matching tabs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CefSharp;

namespace Lorrolix.Shell;

public partial class MainWindow : IPageNotesController
{
    /// <summary>
    /// Must run on the UI thread and returns false instead of throwing when a check fails, though
    /// cancellation surfaces as an exception from ThrowIfCancellationRequested or Task.Delay. The
    /// ClearGeneration snapshot lets every later step notice that annotations were cleared
    /// meanwhile. With openSource, a new tab is polled up to 60 times at 250 ms (about 15 seconds)
    /// until the page can run scripts, and the first matching page seen is claimed in ownedPage.
    /// </summary>
    async Task<bool> IPageNotesController.RevealAsync(PageAnnotation annotation, bool openSource, CancellationToken cancellationToken)
    {
        Dispatcher.VerifyAccess();
        int generation = services.PageAnnotations.ClearGeneration;
        // Every later address comparison uses the form produced by TryAddress, so an unparsable
        // source address ends the reveal here.
        if (closed || clearingBrowsingData || !PageAnnotationStore.TryAddress(annotation.Source.Address, out var address)) return false;
        var tab = activeTab;
        using var navigationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        EventHandler<CefSharp.FrameLoadStartEventArgs>? observer = null;
        TabWebBrowser? observedBrowser = null;
        PageIdentity? ownedPage = null;
        try
        {
            if (openSource)
            {
                tab = AddTab(address, true, pageNotesWindow?.Temporary == true, null, false, false, false, false, false, null);
                if (tab?.Browser is not TabWebBrowser created) return false;
                observedBrowser = created;
                var sessionId = tab.Session.SessionId;
                // May still be null if the new tab has no page yet; the first matching page seen
                // later by the observer or the poll then claims the slot.
                ownedPage = CurrentPage(sessionId);
                observer = (_, e) =>
                {
                    // FrameLoadStart is raised by CefSharp off the WPF thread, so ownedPage is
                    // written with CompareExchange and read with Volatile.Read; subframe loads and
                    // about:blank are ignored.
                    if (!e.Frame.IsMain || e.Url == "about:blank") return;
                    var replacement = services.Documents.CurrentPage(sessionId);
                    if (PageAnnotationStore.TryAddress(e.Url, out var candidate) && candidate == address && replacement is not null)
                    {
                        // A main-frame load of the annotation's address either claims an empty
                        // slot or matches the page already claimed; any other address, a missing
                        // page, or a different page falls through to cancel the wait.
                        var existing = Interlocked.CompareExchange(ref ownedPage, replacement, null);
                        if (existing is null || existing == replacement) return;
                    }
                    // An event already in flight when the handler is removed can call Cancel after
                    // the using scope has disposed the source, so that exception is ignored.
                    try { navigationCancellation.Cancel(); } catch (ObjectDisposedException) { }
                };
                created.FrameLoadStart += observer;
                for (int attempt = 0; attempt < 60; attempt++)
                {
                    navigationCancellation.Token.ThrowIfCancellationRequested();
                    // Gives up if the window closed, data clearing began, annotations were
                    // cleared, the tab is gone, purging or no longer active, or the claimed page
                    // is no longer current for the browser's native navigation version.
                    if (closed || clearingBrowsingData || generation != services.PageAnnotations.ClearGeneration || !tabs.Contains(tab) || tab.IsBurning || tab != activeTab
                        || Volatile.Read(in ownedPage) is { } ownedBeforeReady && !services.Documents.IsCurrent(ownedBeforeReady, created.NativeNavigationVersion)) return false;
                    // Ready means scripts can run and loading has stopped; a current page
                    // different from the one already claimed means the tab moved on, so the reveal
                    // fails rather than marking the wrong page.
                    if (NativeRenderer.LorrolixCanRunScripts(tab.Browser) && !tab.Browser.IsLoading)
                    {
                        var current = CurrentPage(sessionId);
                        if (current is not null)
                        {
                            var existing = Interlocked.CompareExchange(ref ownedPage, current, null);
                            if (existing is null || existing == current) break;
                            return false;
                        }
                    }
                    // Once loading has stopped at another address, more waiting cannot bring the
                    // page back. If all 60 attempts pass, control reaches the final checks below,
                    // which fail for a page that is still not ready.
                    if (tab.Address != address && !tab.Browser.IsLoading) return false;
                    await Task.Delay(250, navigationCancellation.Token);
                }
            }
            // Without openSource this uses the tab that was active on entry. The final gate
            // requires an annotatable, loaded, scriptable page at the annotation's address, an
            // unchanged generation, and for an opened tab exactly the claimed page.
            var page = tab is null ? null : CurrentPage(tab.Session.SessionId);
            if (tab is null || page is null || !CanAnnotate(tab, page) || !PageAnnotationStore.TryAddress(page.Address, out var currentAddress) || currentAddress != address
                || tab.Browser.IsLoading || !NativeRenderer.LorrolixCanRunScripts(tab.Browser) || generation != services.PageAnnotations.ClearGeneration
                || (openSource && Volatile.Read(in ownedPage) != page)) return false;
            var resolver = CreateAnnotationResolver(tab, page, generation, navigationCancellation.Token);
            // The tab and generation are checked again after the await because the page can
            // navigate or annotations can be cleared while the anchor is being revealed.
            return await resolver.RevealAsync(page, annotation.Anchor, navigationCancellation.Token)
                && CanAnnotate(tab, page) && generation == services.PageAnnotations.ClearGeneration;
        }
        finally { if (observedBrowser is not null && observer is not null) observedBrowser.FrameLoadStart -= observer; }
    }

    /// <summary>
    /// Cancels any capture in progress, closes the notes window, and clears the in-memory temporary
    /// notes.
    /// </summary>
    private void DisposePageNotes()
    {
        annotationCapture?.Cancel();
        pageNotesWindow?.CloseForOwner();
        temporaryPageNotes.Clear();
    }

    /// <summary>
    /// The termination report is marshalled through QueueUi because the handler reads tabs and
    /// shows WPF notices. Browsers that belong to no tab, and tabs purging or closing, are ignored;
    /// every other termination is logged with its status, code, site and rescue level.
    /// </summary>
    private void PageEnded(CefSharp.Wpf.HwndHost.ChromiumWebBrowser browser, CefSharp.CefTerminationStatus status, int code, string words)
        => QueueUi(() =>
        {
            if (closed || tabs.FirstOrDefault(entry => entry.Browser == browser) is not { } tab || tab.IsBurning || tab.BrowserClosing) return;
            bool renderCrash = code == 3 || words.Contains("BAD_MESSAGE", StringComparison.OrdinalIgnoreCase);
            int previous = PageRescue.Level(tab.Address);
            CrashLog.Write("Page process ended", null, status + ", code " + code + " " + words + "; " + (TrackerProtection.GetSiteKey(tab.Address) ?? "internal page") + "; rescue level " + previous + "; Shield " + protection.GetSiteProtectionEnabled(tab.Address).ToString());
            // Code 3 means the browser detected a bad renderer protocol message rather than ordinary page failure.
            if (!renderCrash || previous >= 2) return;
            // Only a render crash at rescue level 0 or 1 reaches here; Worse raises the site's
            // level, and a result above 2 stops the automatic reload.
            int nextLevel = PageRescue.Worse(tab.Address);
            if (nextLevel > 2) return;
            _ = Dispatcher.BeginInvoke(async () =>
            {
                // After 400 ms the tab must still hold this same initialized, undisposed browser,
                // since it may have been closed or given a new browser during the wait.
                await Task.Delay(400);
                if (closed || !tabs.Contains(tab) || tab.Browser != browser || browser.IsDisposed || !browser.IsBrowserInitialized) return;
                browser.Reload(ignoreCache: false);
                // The notice appears only for the active tab; nextLevel 1 selects the first
                // message and level 2 the second.
                if (tab == activeTab) ShowTabNote(tab, "Loaded again", nextLevel == 1
                    ? "Chromium stopped this page. It now runs without Shield's page scripts; ads are still blocked."
                    : "Chromium stopped this page again. Shield rests on this site until you restart Lorrolix.");
            });
        }, System.Windows.Threading.DispatcherPriority.Normal);

    // Ctrl+F, page zoom, and zoom restoration perform browser-process work.
    // Decline them while Purge owns every affected tab's destructive lifecycle,
    // including its close-during-burn recovery.
    private void InitializePageTools()
    {
        // Edits restart this 120 ms timer, and each tick stops it and runs one restarting search,
        // so a burst of typing produces a single native find.
        findDebounce = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(120) };
        findDebounce.Tick += (_, _) => { findDebounce.Stop(); SearchPage(previous: false, restart: true); };
        services.SiteZoom.Changed += SiteZoomChanged;
    }

    /// <summary>
    /// Null, closed or untracked tabs fail, as do tabs purging, moving, sleeping, closing, with a
    /// burn error, or whose browser is disposed or not yet initialized.
    /// </summary>
    private bool CanUsePageTools(BrowserTab? tab)
        => tab is not null && !closed && !clearingBrowsingData && tabs.Contains(tab) && !tab.IsBurning && !tab.IsTransferring
           && tab.BurnError is null && !tab.IsDormant && !tab.BrowserClosing && !tab.Browser.IsDisposed && tab.Browser.IsBrowserInitialized;

    /// <summary>
    /// Returns true once the script is dispatched, not once the box is found; the script focuses
    /// the box only when the path still ends in /settings.html, in case the page navigated after
    /// the check.
    /// </summary>
    private bool FocusSettingsSearch()
    {
        if (closed || clearingBrowsingData) return false;
        var tab = activeTab;
        if (tab is null || !IsSettingsPage(tab.Browser.Address) || !CanUsePageTools(tab) || !NativeRenderer.LorrolixCanRunScripts(tab.Browser)) return false;
        if (findOpen) CloseFind(false);
        tab.Browser.Focus();
        tab.Browser.ExecuteScriptAsync("(() => { const box = document.getElementById('settings-search'); if (box && /\\/settings\\.html$/i.test(decodeURIComponent(location.pathname))) { box.focus(); box.select(); } })();");
        return true;
    }

    private void ShowFind() => ShowFind(false);

    /// <summary>
    /// Leaves fullscreen, closes popups and ends address editing first. A find bar still bound to
    /// another tab is closed so its query is stopped there, and the cover animation plays only when
    /// the bar was closed. Win32 focus is set on the window hosting FindBox before the WPF focus
    /// calls.
    /// </summary>
    private void ShowFind(bool previous)
    {
        if (closed || clearingBrowsingData || activeTab is null) return;
        if (isFullscreen) ChangeFullscreen(false);
        CloseAllPopups();
        keyboardFocusTarget = null;
        addressEditing = false;
        if (!ReferenceEquals(findTab, activeTab)) CloseFind(false);
        findTab = activeTab;
        var reveal = findOpen ? null : ChromeSweep.Cover(this, MotionEnabled);
        findOpen = true;
        FindBar.Visibility = Visibility.Visible;
        FindRow.Height = new GridLength(42);
        reveal?.Fade();
        var hostedChrome = PresentationSource.FromVisual(FindBox) as System.Windows.Interop.HwndSource;
        if (hostedChrome is not null) SetNativeFocus(hostedChrome.Handle);
        FindBox.Focus();
        Keyboard.Focus(FindBox);
        FindBox.SelectAll();
        SearchPage(previous, restart: true);
    }

    /// <summary>
    /// Incrementing findEpoch before anything else makes pending find work for the old query stale.
    /// The query text is cleared only for a private or purging tab or during data clearing;
    /// otherwise it stays for the next opening.
    /// </summary>
    private void CloseFind(bool focusPage = true)
    {
        findDebounce?.Stop();
        Interlocked.Increment(ref findEpoch);
        var owner = findTab;
        var hide = findOpen && !closed ? ChromeSweep.Cover(this, MotionEnabled) : null;
        findTab = null;
        findOpen = false;
        FindBar.Visibility = Visibility.Collapsed;
        FindRow.Height = new GridLength(0);
        hide?.Fade();
        findSubmittedText = string.Empty;
        if (CanUsePageTools(owner)) { try { owner!.Browser.StopFinding(true); } catch (ObjectDisposedException) { } }
        FindCount.Text = "0 / 0";
        if (owner?.IsPrivate == true || owner?.IsBurning == true || clearingBrowsingData) FindBox.Clear();
        if (focusPage && CanUsePageTools(activeTab)) RequestSelectedPageFocus();
    }

    private void CloseFindClick(object sender, RoutedEventArgs e) => CloseFind(true);
    private void FindTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => QueueFind();
    private void FindCaseChanged(object sender, RoutedEventArgs e) => QueueFind();

    /// <summary>
    /// Stop followed by Start resets the interval, so the search runs 120 ms after the last edit;
    /// the epoch bump stops an older query's result from overwriting the Searching text.
    /// </summary>
    private void QueueFind()
    {
        if (!findOpen || findDebounce is null) return;
        Interlocked.Increment(ref findEpoch); // Expire an older exact query before its retained callback is delivered.
        FindCount.Text = FindBox.Text.Length == 0 ? "0 / 0" : "Searching…";
        findDebounce.Stop();
        findDebounce.Start();
    }

    private void FindPrevious(object sender, RoutedEventArgs e) => SearchPage(true, false);
    private void FindNext(object sender, RoutedEventArgs e) => SearchPage(false, false);

    /// <summary>
    /// Enter moves to the next match and Shift+Enter to the previous; marking it handled keeps
    /// Enter from reaching other handlers.
    /// </summary>
    private void FindKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        SearchPage(Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift), false);
    }

    /// <summary>
    /// When the bar is closed, ShowFind opens it and starts the first search itself.
    /// </summary>
    private void NextFindMatch(bool previous)
    {
        if (!findOpen) { ShowFind(previous); return; }
        SearchPage(previous, false);
    }

    /// <summary>
    /// Runs only for the tab the bar was opened on while it is still active and usable. Example:
    /// after searching cat with matches, Enter with unchanged text and case is a repeat that keeps
    /// the epoch and steps to the next match; if that search found nothing, or restart is set, the
    /// same text becomes incremental with a new epoch; different text or case is neither.
    /// </summary>
    private void SearchPage(bool previous, bool restart)
    {
        findDebounce?.Stop();
        if (!findOpen || !ReferenceEquals(findTab, activeTab) || !CanUsePageTools(findTab))
        {
            if (findOpen) FindCount.Text = "Not ready";
            return;
        }

        var tab = findTab!;
        string query = FindBox.Text;
        bool matchCase = FindMatchCase.IsChecked == true;
        try
        {
            if (query.Length == 0)
            {
                // Invalidate an older submitted query even for synchronous zero results; its native callback must
                // not repaint a blank field later.
                Interlocked.Increment(ref findEpoch);
                tab.Browser.StopFinding(true);
                findSubmittedText = string.Empty;
                FindCount.Text = "0 / 0";
                return;
            }
            bool repeat = !restart && findSubmittedText == query && findSubmittedCase == matchCase && findLastHadMatches;
            bool incremental = !repeat && findSubmittedText == query && findSubmittedCase == matchCase;
            if (!repeat)
            {
                Interlocked.Increment(ref findEpoch);
                findLastHadMatches = false;
                findSelectFirst = true; // Native selection now targets the new first, not a stale current match.
            }
            findSubmittedText = query;
            findSubmittedCase = matchCase;
            // repeat is passed as the next flag and incremental as reset; the task is not awaited,
            // and stale results are filtered by the epoch it carries.
            _ = ExecuteFindAsync(tab, tab.Browser, query, previous, matchCase, repeat, findEpoch, incremental);
        }
        catch (ObjectDisposedException) { FindCount.Text = "Not ready"; }
    }

    /// <summary>
    /// The native navigation version is captured before switching to the CEF UI thread, where
    /// epoch, tab and window state are checked again because a newer query or navigation may have
    /// arrived. A reset repaints the view before the request runs. Disposal, invalid state or
    /// cancellation shows Not ready only if this request is still the current one.
    /// </summary>
    private async Task ExecuteFindAsync(BrowserTab tab, CefSharp.Wpf.HwndHost.ChromiumWebBrowser view, string query, bool previous, bool matchCase, bool next, long epoch, bool reset = false)
    {
        var navigation = (view as TabWebBrowser)?.NativeNavigationVersion;
        if (view.FindHandler is not PageFindHandler handler) return;
        try { await Cef.UIThreadTaskFactory.StartNew(() =>
        {
            if (epoch != findEpoch || closed || clearingBrowsingData || !ReferenceEquals(findTab, tab) || !findOpen || !ReferenceEquals(activeTab, tab)
                || navigation is not { } owned || clearingBrowsingData || !NativeRenderer.LorrolixCanInputBrowser(view, navigation)) return;
            if (reset) view.GetBrowser().GetHost().Invalidate(CefSharp.PaintElementType.View);
            new PageFindRequest { owner = this, view = view, epoch = epoch, navigation = navigation, reset = reset, handler = handler,
                query = query, previous = previous, matchCase = matchCase, next = next }.Run();
        }); }
        catch (Exception exception) when (exception is ObjectDisposedException || exception is InvalidOperationException || exception is TaskCanceledException) { if (findEpoch == epoch && ReferenceEquals(findTab, tab) && findOpen) FindCount.Text = "Not ready"; }
    }

    /// <summary>
    /// The popup is built once and kept in zoomPopup; later clicks only toggle it and refresh its
    /// values. Round makes a 36 px button with a stroked path icon drawn from the given geometry.
    /// </summary>
    private void OpenZoomPopover(object sender, RoutedEventArgs e)
    {
        Button Round(string glyph, Action action)
        {
            var icon = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(glyph),
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.7,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "ChromeText");
            var button = new Button
            {
                Content = icon,
                Width = 36,
                Height = 36,
                Style = (Style)FindResource("AddressEndButton"),
                BorderThickness = new Thickness(1)
            };
            button.SetResourceReference(Control.BorderBrushProperty, "ChromeDivider");
            button.Click += (_, _) => action();
            return button;
        }

        if (zoomPopup is null)
        {
            var panel = new StackPanel();
            panel.Children.Add(FlyoutText("Page zoom", true));
            var controls = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            controls.ColumnDefinitions.Add(new ColumnDefinition());
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            zoomMinus = Round("M2,8 L14,8", () => ChangeZoom(-1));
            zoomPlus = Round("M2,8 L14,8 M8,2 L8,14", () => ChangeZoom(1));
            zoomValue = FlyoutText("100%", false);
            zoomValue.Margin = new Thickness(0);
            zoomValue.FontSize = 22;
            zoomValue.FontWeight = FontWeights.SemiBold;
            zoomValue.SetResourceReference(TextBlock.ForegroundProperty, "ChromeText");
            zoomValue.TextAlignment = TextAlignment.Center;
            zoomValue.VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Automation.AutomationProperties.SetName(zoomMinus, "Zoom out");
            System.Windows.Automation.AutomationProperties.SetName(zoomPlus, "Zoom in");
            Grid.SetColumn(zoomValue, 1);
            Grid.SetColumn(zoomPlus, 2);
            controls.Children.Add(zoomMinus);
            controls.Children.Add(zoomValue);
            controls.Children.Add(zoomPlus);
            panel.Children.Add(controls);
            var reset = new Button
            {
                Content = "Reset to 100%",
                Style = (Style)FindResource("FlyoutRowButton"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };
            reset.Click += (_, _) => ChangeZoom(0);
            System.Windows.Automation.AutomationProperties.SetName(reset, "Reset zoom");
            panel.Children.Add(reset);
            zoomNotice = FlyoutText(string.Empty, false);
            zoomNotice.Margin = new Thickness(0, 10, 0, 0);
            zoomNotice.TextAlignment = TextAlignment.Center;
            panel.Children.Add(zoomNotice);
            var find = FlyoutButton("Find in page · Ctrl+F", ShowFind);
            find.HorizontalContentAlignment = HorizontalAlignment.Center;
            panel.Children.Add(find);
            zoomPopup = CreateShellFlyout(ZoomButton, panel, 250);
        }
        ToggleToolbarPopup(zoomPopup, ZoomButton, RefreshZoomDisplay);
    }

    /// <summary>
    /// Direction 0 resets to 100; positive picks the first step above the current value, or 300 if
    /// none; negative picks the last step below, or 50. At 300, zooming in yields 300 again.
    /// Private tabs remember only the site key so navigation elsewhere resets them, and only
    /// non-private tabs with a site key are saved; a failed save is logged while the zoom still
    /// applies.
    /// </summary>
    private void ChangeZoom(int direction)
    {
        if (!CanUsePageTools(activeTab)) return;
        var tab = activeTab!;
        string location = tab.Browser.Address;
        int current = tab.ZoomPercent;
        int percent = direction == 0 ? 100 : direction > 0
            ? ZoomSteps.FirstOrDefault(value => value > current, 300)
            : ZoomSteps.LastOrDefault(value => value < current, 50);
        tab.ZoomPercent = percent;
        if (tab.IsPrivate) tab.PrivateZoomSite = SiteZoomStore.SiteKey(location) ?? location;
        ApplyZoom(tab, percent);
        if (!tab.IsPrivate && SiteZoomStore.SiteKey(location) is not null)
        {
            try { services.SiteZoom.Set(location, percent); }
            catch (IOException exception) { CrashLog.Write("Site zoom save unavailable", exception, null); }
        }
        RefreshZoomDisplay();
    }

    private void ApplyZoom(BrowserTab tab, int percent)
    {
        if (!CanUsePageTools(tab)) return;
        // Chromium zoom levels are powers of 1.2: 100% gives level 0, 120% gives 1, and 50% gives
        // about -3.8.
        try { tab.Browser.SetZoomLevel(Math.Log(percent / 100.0) / Math.Log(1.2)); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// A private tab keeps its zoom only while it stays on the remembered site key, otherwise 100;
    /// other tabs read the saved value. Settings and research pages follow the accessibility text
    /// scale instead, so a scale of 1.25 gives 125.
    /// </summary>
    private void ApplyNavigationZoom(BrowserTab tab, CefSharp.Wpf.HwndHost.ChromiumWebBrowser view)
    {
        if (!IsCurrentBrowser(tab, view) || !CanUsePageTools(tab)) return;
        string location = view.Address;
        string key = SiteZoomStore.SiteKey(location) ?? location;
        int percent = tab.IsPrivate ? tab.PrivateZoomSite == key ? tab.ZoomPercent : 100 : services.SiteZoom.Get(location);
        if (IsSettingsPage(location) || IsResearchPage(location))
            percent = (int)Math.Round(100 * NativeToolAccessibility.TextScale);
        tab.ZoomPercent = percent;
        if (tab.IsPrivate) tab.PrivateZoomSite = key;
        ApplyZoom(tab, percent);
        if (ReferenceEquals(activeTab, tab)) RefreshZoomDisplay();
    }

    /// <summary>
    /// Private tabs are skipped so their unsaved zoom is left alone; the work runs through QueueUi
    /// because Changed may be raised off the UI thread.
    /// </summary>
    private void SiteZoomChanged(string key)
        => QueueUi(() =>
        {
            foreach (var tab in tabs.Where(entry => !entry.IsPrivate && SiteZoomStore.SiteKey(entry.Browser.Address) == key))
                ApplyNavigationZoom(tab, tab.Browser);
        }, System.Windows.Threading.DispatcherPriority.Normal);

    /// <summary>
    /// The toolbar button updates even before the popup exists; the minus and plus limits of 50 and
    /// 300 match ChangeZoom's fallbacks. The notice checks private tabs first, then store load or
    /// save errors, then pages without a site key.
    /// </summary>
    private void RefreshZoomDisplay()
    {
        bool ready = CanUsePageTools(activeTab);
        int percent = activeTab?.ZoomPercent ?? 100;
        ZoomButton.IsEnabled = ready;
        ZoomButton.ToolTip = "Page zoom · " + percent + "% (Ctrl+plus/minus/0)";
        System.Windows.Automation.AutomationProperties.SetName(ZoomButton, "Page zoom " + percent + " percent");
        if (zoomValue is null || zoomNotice is null) return;
        zoomValue.Text = percent + "%";
        zoomMinus!.IsEnabled = ready && percent > 50;
        zoomPlus!.IsEnabled = ready && percent < 300;
        zoomNotice.Text = activeTab?.IsPrivate == true ? "Private tab: zoom is not saved."
            : services.SiteZoom.LoadError is not null || services.SiteZoom.SaveError is not null ? "Zoom changed; saving is unavailable. See crash.log."
            : SiteZoomStore.SiteKey(activeTab?.Address ?? string.Empty) is null ? "Internal page: zoom is temporary."
            : "Remembered for this site.";
    }

    /// <summary>
    /// Closes a find bar bound to this tab, then increments ReaderRequestEpoch and clears
    /// ReaderExtractionPending for the tab.
    /// </summary>
    private void RetirePageTools(BrowserTab tab)
    {
        if (ReferenceEquals(findTab, tab)) CloseFind(false);
        tab.ReaderRequestEpoch++;
        tab.ReaderExtractionPending = false;
    }

    /// <summary>
    /// Unsubscribing from SiteZoom and detaching the popup's child and placement target leave the
    /// store and popup holding no references into this window.
    /// </summary>
    private void DisposePageTools()
    {
        findDebounce?.Stop();
        services.SiteZoom.Changed -= SiteZoomChanged;
        CloseFind(false);
        if (zoomPopup is not null) { zoomPopup.IsOpen = false; zoomPopup.Child = null; zoomPopup.PlacementTarget = null; }
    }

    /// <summary>
    /// Keeps a single panel, reshowing and restoring it if hidden or minimized. Its refresh
    /// callback schedules memory measurement of awake tabs and returns the current rows, and the
    /// Closed handler clears the field only while it still refers to that panel.
    /// </summary>
    internal void OpenPerformancePanel()
    {
        if (IsShellClosed || clearingBrowsingData) return;
        CloseAllPopups();
        if (performancePanel is null)
        {
            var panel = new PerformancePanelWindow(this, () =>
            {
                MeasureAwakeTabsSoon();
                return ReadPerformanceTabs();
            }, () => OpenSettingsTab("performance"));
            performancePanel = panel;
            panel.Closed += (_, _) => { if (ReferenceEquals(performancePanel, panel)) performancePanel = null; };
            panel.Show();
        }
        else if (!performancePanel.IsVisible) performancePanel.Show();
        if (performancePanel.WindowState == System.Windows.WindowState.Minimized) performancePanel.WindowState = System.Windows.WindowState.Normal;
        performancePanel.Activate();
    }

    private void OpenPerformancePanel(object sender, RoutedEventArgs e)
        => OpenPerformancePanel();


    /// <summary>
    /// Status text takes the first match in the order Purging, Moving, Sleeping, Closing, Loading,
    /// Starting; sleeping tabs report no heap size.
    /// </summary>
    private IReadOnlyList<PerformanceTabRow> ReadPerformanceTabs()
        => tabs.Select(tab => new PerformanceTabRow(
            tab.DisplayTitle,
            (tab.IsPrivate ? "Private · " : string.Empty) + (tab.IsBurning ? "Purging" : tab.IsTransferring ? "Moving" : tab.IsDormant ? "Sleeping" : tab.BrowserClosing ? "Closing" : tab.IsLoading ? "Loading" : !tab.InitializationComplete ? "Starting" : "Ready"),
            tab.IsDormant ? null : tab.JsHeapBytes)).ToArray();

    private void DisposePerformancePanel()
    {
        performancePanel?.Close();
        performancePanel = null;
    }

    private void ClosePhoneHandoff(BrowserTab? source = null)
    {
        // Only the tab that opened the panel can say it is obsolete.
        if (source is null || ReferenceEquals(source, phoneHandoffTab)) phoneHandoffWindow?.Close();
    }

    /// <summary>
    /// Replaces any open handoff window. The dialog's validity callback checks that the tab is
    /// still usable and shows the same page, and an address listener refreshes its preview. On
    /// close the listener is removed and the fields are cleared only if no newer dialog replaced
    /// this one.
    /// </summary>
    private void SharePageToPhone(BrowserTab? source = null)
    {
        var tab = source ?? activeTab;
        if (!CanUsePageTools(tab)) return;
        var page = CurrentPage(tab!.Session.SessionId);
        if (page is null) return;
        CloseAllPopups();
        phoneHandoffWindow?.Close();
        var browser = tab.Browser;
        var dialog = new PhoneHandoffWindow(this, PhoneHandoffService.Preview(page.Address),
            () => CanUsePageTools(tab) && CurrentPage(tab.Session.SessionId) == page,
            CopyBrowserToolText, tab.IsPrivate);
        phoneHandoffWindow = dialog;
        phoneHandoffTab = tab;
        EventHandler changed = (_, _) => dialog.RefreshPreview(browser.Address);
        BrowserAddressDescriptor.AddValueChanged(browser, changed);
        dialog.Closed += (_, _) =>
        {
            BrowserAddressDescriptor.RemoveValueChanged(browser, changed);
            dialog.DisposeCapture();
            if (ReferenceEquals(phoneHandoffWindow, dialog))
            {
                phoneHandoffWindow = null;
                phoneHandoffTab = null;
            }
        };
        dialog.Show();
    }

    /// <summary>
    /// The global input hooks record toolbar mouse-downs before processing and finish the gesture
    /// after, and each toolbar popup shares the same opened and closed handlers.
    /// </summary>
    private void InitializeToolbarPopups()
    {
        InputManager.Current.PreProcessInput += SnapshotToolbarMouseDown;
        InputManager.Current.PostProcessInput += FinishToolbarMouseGesture;
        Deactivated += ToolbarWindowDeactivated;
        ShieldPopup.Closed += ToolbarPopupClosed;
        NotesTray.Closed += ToolbarPopupClosed;
        TabSearchPopup.Closed += ToolbarPopupClosed;
        ShieldPopup.Opened += (_, _) => UpdateProtection();
        ProtectionButton.Click += (_, _) => ToggleToolbarPopup(ShieldPopup, ProtectionButton);
        // The panel's switch saves this site's choice and reloads the site, or on an internal page
        // sets the default; a refused or failed save shows in the panel.
        ShieldSiteToggle.Click += (_, _) =>
        {
            bool enabled = ShieldSiteToggle.IsChecked == true;
            shieldSaveError = null;
            try
            {
                // Turning protection on always proceeds, while turning it off is skipped when the
                // profile refuses shield; UpdateProtection then redraws the panel so the switch
                // shows the real state.
                if (enabled || !ProfileRules.Refuses("shield"))
                {
                    if (TrackerProtection.GetSiteKey(activeTab?.Browser.Address) is null) protection.IsEnabled = enabled;
                    else { protection.SetSiteProtectionEnabled(activeTab!.Browser.Address, enabled, ActivePrivateSessionId); RetryNavigation(activeTab); }
                }
            }
            catch (Exception error) when (error is ArgumentException or IOException or InvalidDataException or UnauthorizedAccessException) { shieldSaveError = error.Message; }
            UpdateProtection();
        };
        ShieldPopup.Opened += ToolbarPopupOpened;
        NotesTray.Opened += ToolbarPopupOpened;
        TabSearchPopup.Opened += ToolbarPopupOpened;
    }

    private bool HasOpenToolbarFlyout => toolbarFlyoutOpen;
}
