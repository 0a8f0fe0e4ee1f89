/*
 * Arranges the window's top chrome for each layout string ("classic" by default, "compact",
 * "dynamic", "vertical", "right") and handles the pieces tied to it: frameless auto-reveal, the
 * address-bar progress line and minimal URL, rounded clipping of browser windows, the leave-page
 * question before tabs close, and the network error page. ApplyBrowserLayout is the central pass.
 * It rebuilds placement from settings.Current, and EnsureLayoutParts has already built the extra
 * elements once. CheckCompactWidth and SetFramelessRevealed change shared flags (compactTooNarrow,
 * framelessRevealed) and then call ApplyBrowserLayout again. appliedBrowserLayout holds the layout
 * actually drawn, which can differ from the preference.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using CefSharp;
using Microsoft.Win32;

using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell
{
/// <summary>Top-chrome placement and navigation surfaces: Compact, Dynamic Top,
/// Classic Top and Left Side Tabs only rearrange elements of the same chrome.</summary>
public partial class MainWindow : Window, IPageNotesController
{
    /// <summary>
    /// Runs on every ApplyBrowserLayout pass but builds its parts only once; the flag is set first,
    /// so every later call returns at once.
    /// </summary>
    void EnsureLayoutParts()
    {
        if (layoutPartsReady) return;
        layoutPartsReady = true;
        // The web frame gets a star column and a zero-width column, and every existing child spans
        // both. The children keep the full frame width whatever split ratio Compact sets.
        var webFrame = (Grid)ShellFrame.Child;
        webFrame.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        webFrame.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        foreach (UIElement child in webFrame.Children) Grid.SetColumnSpan(child, 2);

        var nav = (Grid)NavigationToolbar.Child;
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A 44-wide transparent drag area is excluded from WindowChrome hit-testing, so it handles
        // dragging itself: a double click toggles maximize, otherwise DragMove. DragMove throws
        // InvalidOperationException when the left button is no longer down, and that is ignored.
        navigationDragGap = new Border { Width = 44, Background = Brushes.Transparent, ToolTip = null };
        WindowChrome.SetIsHitTestVisibleInChrome(navigationDragGap, false);
        navigationDragGap.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) ToggleMaximizeWindow(this, new RoutedEventArgs());
            else { try { DragMove(); } catch (InvalidOperationException) { } }
            e.Handled = true;
        };
        // The negative margins pull the host, and any caption buttons moved into it, toward the
        // window's corner. The host stays collapsed until a dynamic-style layout shows it.
        navigationCaptionHost = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, -5, -8, -6), Visibility = Visibility.Collapsed };
        navigationCaptionHost.Children.Add(navigationDragGap);
        Grid.SetColumn(navigationCaptionHost, nav.ColumnDefinitions.Count - 1);
        nav.Children.Add(navigationCaptionHost);

        var surface = (Grid)AddressSurface.Child;
        // ScaleX starts at 0 with the origin at the left edge, so the 2-pixel line grows
        // rightwards as the scale rises.
        addressProgressScale = new ScaleTransform(0, 1);
        addressProgressBar = new Border
        {
            Height = 2, CornerRadius = new CornerRadius(1), VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(14, 0, 14, 0), Opacity = 0, IsHitTestVisible = false,
            RenderTransform = addressProgressScale, RenderTransformOrigin = new Point(0, .5)
        };
        // A resource reference rather than a fixed brush, so the line follows a ChromeText change.
        addressProgressBar.SetResourceReference(Border.BackgroundProperty, "ChromeText");
        // A Grid with no column definitions reports a count of 0, and a span must be at least 1.
        Grid.SetColumnSpan(addressProgressBar, Math.Max(1, surface.ColumnDefinitions.Count));
        surface.Children.Add(addressProgressBar);

        // When the box shows only the host, focusing it restores the full address and selects it
        // all. updatingAddressText is raised around the swap so code that reads it can tell this
        // edit came from here.
        AddressBar.GotKeyboardFocus += (_, _) =>
        {
            if (!addressShowsMinimal) return;
            addressShowsMinimal = false;
            updatingAddressText = true;
            try { AddressBar.Text = addressFullText; AddressBar.SelectAll(); }
            finally { updatingAddressText = false; }
        };
        // Deferred to Input priority so focus has settled. The minimal form comes back only if
        // focus stayed away, MinimalUrl is still on, and the text is unedited (still equal to the
        // full address).
        AddressBar.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (closed || AddressBar.IsKeyboardFocusWithin || !settings.Current.MinimalUrl || AddressBar.Text != addressFullText) return;
            UpdateAddressText(true);
        });
        BrowserHost.SizeChanged += (_, _) => QueueWebFrameRegions();
        SizeChanged += (_, _) => CheckCompactWidth();
        Activated += (_, _) => { UpdateFramelessTimer(); UpdateSidePeekWatch(); };
        Deactivated += (_, _) => { UpdateFramelessTimer(); UpdateSidePeekWatch(); };
    }

    /// <summary>
    /// "vertical" and "right" are both side-tab layouts and differ only in which edge holds the
    /// strip.
    /// </summary>
    static bool IsSideTabsLayout(string layout) => layout is "vertical" or "right";

    /// <summary>
    /// Heights for TabRow and NavigationRow, whichever elements sit in them. A zero navigation
    /// height means the toolbar shares row 0 with nothing else in its row pair. For example,
    /// classic and dynamic both total 76, split 36+40 or 40+36.
    /// </summary>
    static (double TabHeight, double NavigationHeight) LayoutRowHeights(string layout) => layout switch
    {
        // Caption buttons join the tab row and stay clear of the outside corner;
        // in Dynamic Top they move into the toolbar, where they look a little larger.
        "right" => (40, 0),
        "dynamic" => (40, 36),
        "compact" => (42, 0),
        "vertical" => (40, 0),
        _ => (36, 40)
    };

    /// <summary>Arrange top chrome by user preference. There is always exactly one tab
    /// element and one navigation element: every change rearranges those same children
    /// (their tooltips, context menus and bindings included).</summary>
    void ApplyBrowserLayout(bool force = false)
    {
        // Calls from other threads are re-posted to the dispatcher with the same force argument.
        if (!Dispatcher.CheckAccess()) { QueueUi(() => ApplyBrowserLayout(force), DispatcherPriority.Normal); return; }
        if (closed) return;
        EnsureLayoutParts();
        BrowserPreferences preferences = settings.Current;
        string layout = preferences.BrowserLayout;
        // Compact falls back to classic while compactTooNarrow holds; choosing any other layout
        // clears the fallback.
        if (layout != "compact") compactTooNarrow = false;
        else if (compactTooNarrow) layout = "classic";
        // The previous effective layout is kept so the change into or out of side tabs can be
        // detected below.
        string previous = appliedBrowserLayout;
        appliedBrowserLayout = layout;
        UpdateAddressText();
        UpdateAddressProgress();

        // Centered Address Bar width cap: its own preference, on in every layout.
        AddressSurface.HorizontalAlignment = HorizontalAlignment.Center;
        // 720 is the cap when CenteredAddressBar is on; otherwise the surface is uncapped.
        AddressSurface.MaxWidth = preferences.CenteredAddressBar ? 720 : double.PositiveInfinity;
        // Called before revealed is computed below, because turning frameless off here also clears
        // framelessRevealed.
        UpdateFramelessTimer();

        UpdateSidePeekWatch();

        RefreshWorkspaceViews();

        // The side strip swaps between the window's two vertical edges.
        ApplySideTabsEdge(layout == "right");
        // Tabs move only when crossing into or out of side tabs; switching between vertical and
        // right only flips the edge.
        if (IsSideTabsLayout(previous) != IsSideTabsLayout(layout)) ApplyVerticalLayoutTabs(IsSideTabsLayout(layout), IsSideTabsLayout(previous));

        bool compact = layout == "compact";
        var webFrame = (Grid)ShellFrame.Child;
        // In Compact the first column takes 45 of 100 star parts, bounded 380 to 760. A 1200-wide
        // frame gives 540; a 2000-wide frame gives 900, capped at 760.
        webFrame.ColumnDefinitions[0].Width = compact ? new GridLength(45, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
        webFrame.ColumnDefinitions[0].MinWidth = compact ? 380 : 0;
        webFrame.ColumnDefinitions[0].MaxWidth = compact ? 760 : double.PositiveInfinity;
        webFrame.ColumnDefinitions[1].Width = compact ? new GridLength(55, GridUnitType.Star) : new GridLength(0);

        Grid.SetRow(TabStrip, layout == "dynamic" ? 1 : 0);
        Grid.SetRow(NavigationToolbar, layout is "dynamic" or "compact" or "vertical" or "right" ? 0 : 1);
        Grid.SetColumn(NavigationToolbar, 0);
        Grid.SetColumnSpan(NavigationToolbar, compact ? 1 : 2);
        Grid.SetColumn(TabStrip, compact ? 1 : 0);
        Grid.SetColumnSpan(TabStrip, compact ? 1 : 2);
        TabStrip.BorderThickness = compact ? new Thickness(0, 0, 0, 1) : new Thickness(0);
        // This flag covers Dynamic Top and both side-tab layouts. In each of them the caption
        // buttons leave tab-strip column 3 for the toolbar's caption host.
        bool dynamic = layout == "dynamic" || layout == "vertical" || layout == "right";
        var tabMetrics = (Grid)TabStrip.Child;
        // The Parent checks make the move happen once per change. An element has one parent, so
        // WPF requires removing it before adding it elsewhere.
        if (dynamic && CaptionButtons.Parent == tabMetrics)
        {
            tabMetrics.Children.Remove(CaptionButtons);
            navigationCaptionHost.Children.Add(CaptionButtons);
        }
        else if (!dynamic && CaptionButtons.Parent == navigationCaptionHost)
        {
            navigationCaptionHost.Children.Remove(CaptionButtons);
            Grid.SetColumn(CaptionButtons, 3);
            tabMetrics.Children.Add(CaptionButtons);
        }
        // Column 3 reserves 138 for the caption buttons only while they sit in the tab strip.
        tabMetrics.ColumnDefinitions[3].Width = new GridLength(dynamic ? 0 : 138);
        navigationCaptionHost.Visibility = dynamic ? Visibility.Visible : Visibility.Collapsed;
        navigationDragGap.Visibility = IsSideTabsLayout(layout) ? Visibility.Visible : Visibility.Collapsed;
        // The chrome rows collapse to zero while a page is fullscreen, or while frameless mode is
        // on and the chrome is not revealed.
        bool revealed = pageFullscreenTab == null && (!preferences.FramelessMode || framelessRevealed);
        (double tabHeight, double navigationHeight) = LayoutRowHeights(layout);
        TabRow.Height = new GridLength(revealed ? tabHeight : 0);
        NavigationRow.Height = new GridLength(revealed ? navigationHeight : 0);
        TabStrip.Visibility = revealed && !IsSideTabsLayout(layout) ? Visibility.Visible : Visibility.Collapsed;
        NavigationToolbar.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
        // A frozen WindowChrome cannot be changed, so it is skipped; any InvalidOperationException
        // from the setter is ignored so the rest of the layout still applies.
        try
        {
            if (!normalChrome.IsFrozen) normalChrome.CaptionHeight = layout == "dynamic" ? 72 : compact ? 36 : 30;
        }
        catch (InvalidOperationException)
        {
        }
        // This checks the preference, not the effective layout, so the classic fallback is
        // rechecked too. Loaded priority runs the check after layout, when ActualWidth values are
        // current.
        if (preferences.BrowserLayout == "compact")
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, CheckCompactWidth);
    }

    /// <summary>Compact mode's fallback: when the 45%-wide column cannot hold the
    /// Address Gauge, the window keeps that width and returns to Classic Top behind
    /// it, staying there until the window is at least that much wider again.</summary>
    void CheckCompactWidth()
    {
        // A minimized window or a hidden toolbar gives no usable widths.
        if (closed || !layoutPartsReady || settings.Current.BrowserLayout != "compact"
            || WindowState == WindowState.Minimized || !NavigationToolbar.IsVisible) return;
        double gauge = AddressBar.ActualWidth;
        if (!compactTooNarrow)
        {
            // The check runs while Compact is drawn: a gauge narrower than CompactAddressMin sets
            // the fallback.
            if (appliedBrowserLayout != "compact" || gauge >= CompactAddressMin) return;
            compactTooNarrow = true;
        }
        else
        {
            // Estimates what Compact would give the gauge. Take 45% of the frame, clamp it to 380
            // to 760, and subtract what the other toolbar items use now. Example: frame 1400 gives
            // 630; toolbar 1400, gauge 700 and free 300 give others 400; min(700, 630-400) = 230.
            // Compact returns only if 230 reaches CompactAddressRestore.
            double content = ((Grid)ShellFrame.Child).ActualWidth * .45;
            Rect slot = System.Windows.Controls.Primitives.LayoutInformation.GetLayoutSlot(AddressSurface);
            double free = Math.Max(0, slot.Width - AddressSurface.Margin.Left - AddressSurface.Margin.Right - AddressSurface.ActualWidth);
            double others = NavigationToolbar.ActualWidth - gauge - free;
            // The centered surface is no wider than its content, so Compact cannot give the gauge more
            // than it has now; else Compact would come back only to fall back again.
            if (Math.Min(gauge, Math.Clamp(content, 380, 760) - others) < CompactAddressRestore) return;
            compactTooNarrow = false;
        }
        // Re-runs the layout with the changed flag.
        ApplyBrowserLayout();
    }
    /// <summary>
    /// Swaps which column is Auto (the sidebar) and which is star (the tools). The border goes on
    /// the sidebar's inner edge, facing the content.
    /// </summary>
    void ApplySideTabsEdge(bool right)
    {
        var columns = BrowserWorkspace.ColumnDefinitions;
        columns[0].Width = right ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        columns[1].Width = right ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(VerticalSidebar, right ? 1 : 0);
        Grid.SetColumn(BrowserToolsGrid, right ? 0 : 1);
        VerticalSidebar.BorderThickness = right ? new Thickness(1, 0, 0, 0) : new Thickness(0, 0, 1, 0);
    }

    /// <summary>
    /// Does nothing unless side tabs are being entered or left.
    /// </summary>
    void ApplyVerticalLayoutTabs(bool vertical, bool leavingVertical)
    {
        if (!vertical && !leavingVertical) return;
        // Every tab that CanUseWorkspaceTab accepts moves to the new form and leaves its group.
        // Tabs it rejects keep both.
        foreach (BrowserTab tab in tabs.ToArray())
            if (tab.IsVertical != vertical && CanUseWorkspaceTab(tab))
            {
                tab.IsVertical = vertical;
                tab.Group = null;
            }
        SetVerticalSidebarOpen(vertical);
        RefreshTabGroupStrip();
        RefreshVerticalTabs();
        // The moved tabs are saved to the session at once.
        SaveSessionSnapshot();
    }

    static string MinimalAddress(string text)
    {
        return Uri.TryCreate(text, UriKind.Absolute, out Uri? address)
            && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps)
            && address.Host.Length > 0
            ? address.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? address.Host[4..] : address.Host
            : text;
    }
    void UpdateAddressProgress()
    {
        if (!layoutPartsReady || addressProgressBar == null || addressProgressScale == null) return;
        bool running = settings.Current.AddressLoadingProgress && activeTab is { IsLoading: true, IsDormant: false };
        // Acts only when the running state flips, so repeated calls during one load do not restart
        // the animation.
        if (running == addressProgressRunning) return;
        addressProgressRunning = running;
        if (!MotionEnabled)
        {
            // A null animation clears the running one; the plain values set next then take effect.
            addressProgressScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            addressProgressBar.BeginAnimation(OpacityProperty, null);
            // With motion off, loading shows a fixed 60% line at 0.7 opacity, and idle hides it.
            addressProgressScale.ScaleX = running ? .6 : 0;
            addressProgressBar.Opacity = running ? .7 : 0;
            return;
        }
        if (running)
        {
            addressProgressBar.BeginAnimation(OpacityProperty, null);
            addressProgressBar.Opacity = .75;
            // The bar creeps from 6% to 90% over 7 seconds with a strong ease-out, fast at first.
            // It never reaches the end until loading stops.
            addressProgressScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(.06, .9, TimeSpan.FromSeconds(7))
            {
                EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 4 }
            });
            return;
        }
        // Finishing grows the bar from its current scale to full in 180 ms. The fade starts at 170
        // ms and lasts 260 ms, so it begins about as the fill completes.
        double start = addressProgressScale.ScaleX;
        addressProgressScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(start, 1, TimeSpan.FromMilliseconds(180)));
        addressProgressBar.BeginAnimation(OpacityProperty, new DoubleAnimation(addressProgressBar.Opacity, 0, TimeSpan.FromMilliseconds(260))
        {
            BeginTime = TimeSpan.FromMilliseconds(170)
        });
    }

    void UpdateFramelessTimer()
    {
        if (settings.Current.FramelessMode && !closed)
        {
            if (framelessTimer == null)
            {
                // The timer is created on first need and polls the cursor every 90 ms at Input
                // priority.
                framelessTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher) { Interval = TimeSpan.FromMilliseconds(90) };
                framelessTimer.Tick += (_, _) => FramelessTick();
            }
            // Polling runs only while the window is active; Activated and Deactivated call this
            // again.
            if (IsActive) framelessTimer.Start();
            else framelessTimer.Stop();
            return;
        }
        framelessTimer?.Stop();
        // Clears the reveal without a relayout; ApplyBrowserLayout calls this before it reads the
        // flag.
        if (framelessRevealed) framelessRevealed = false;
    }
    void FramelessTick()
    {
        // PointFromScreen requires a connected PresentationSource, so the tick waits until there
        // is one.
        if (closed || !settings.Current.FramelessMode || !IsLoaded || PresentationSource.FromVisual(this) == null) return;
        if (!LayoutGetCursorPos(out LayoutPoint screenPoint)) return;
        Point local = PointFromScreen(new Point(screenPoint.X, screenPoint.Y));
        // The top edge allows 2 units above the window so a cursor pressed against the screen's
        // top still counts.
        bool inside = local.X >= 0 && local.X <= ActualWidth && local.Y >= -2 && local.Y <= ActualHeight;
        (double tabHeight, double navigationHeight) = LayoutRowHeights(appliedBrowserLayout);
        // The keep-open zone is the chrome height plus 18. For classic with a zero bookmarks row
        // that is 36+40+18 = 94.
        double chromeBottom = tabHeight + navigationHeight + BookmarksRow.Height.Value;
        if (!framelessRevealed)
        {
            // Hidden chrome is revealed only when the cursor is within 4 units of the top and no
            // page is fullscreen.
            if (inside && local.Y <= 4 && pageFullscreenTab == null) SetFramelessRevealed(true);
            return;
        }
        if (AddressBar.IsKeyboardFocusWithin || HasOpenToolbarFlyout || ContextMenuIsOpen() || (inside && local.Y <= chromeBottom + 18))
        {
            // DateTime.MaxValue means "not leaving": while the cursor stays in the zone or the
            // chrome is in use, the hide clock resets.
            framelessLeftAt = DateTime.MaxValue;
            return;
        }
        // The first tick outside records the time; the chrome hides once the cursor has been away
        // more than 450 ms.
        if (framelessLeftAt == DateTime.MaxValue) framelessLeftAt = DateTime.UtcNow;
        else if (DateTime.UtcNow - framelessLeftAt > TimeSpan.FromMilliseconds(450)) SetFramelessRevealed(false);
    }

    bool ContextMenuIsOpen() => TabStrip.ContextMenu?.IsOpen == true || NavigationToolbar.ContextMenu?.IsOpen == true;
    /// <summary>
    /// Unchanged values are ignored. A real change resets the leave clock and relays out.
    /// </summary>
    void SetFramelessRevealed(bool revealed)
    {
        if (framelessRevealed == revealed) return;
        framelessRevealed = revealed;
        framelessLeftAt = DateTime.MaxValue;
        ApplyBrowserLayout();
    }

    void ApplyWebFrame(bool split)
    {
        // The rounded frame applies only when the preference is on and the window is not
        // fullscreen.
        bool frame = settings.Current.RoundedWebFrame && !isFullscreen;
        foreach (BrowserTab tab in tabs)
        {
            bool visible = split ? IsSplitTab(tab) : tab == activeTab;
            // The 6/4/6/6 margin is set on the visible container only outside split view; other
            // containers get zero, and split view leaves margins untouched.
            if (!split) tab.Container.Margin = frame && visible ? new Thickness(6, 4, 6, 6) : new Thickness(0);
        }
        QueueWebFrameRegions();
    }
    void QueueWebFrameRegions()
    {
        // Deferred to Loaded priority so native window sizes have settled after layout.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, ApplyWebFrameRegions);
    }
    void ApplyWebFrameRegions()
    {
        if (closed) return;
        bool frame = settings.Current.RoundedWebFrame && !isFullscreen;
        foreach (BrowserTab tab in tabs)
        {
            if (tab.BrowserClosing) continue;
            ChromiumWebBrowser? browser = tab.Browser;
            if (browser == null || browser.IsDisposed) continue;
            // The browser's native window is clipped directly, since WPF rounding does not reach a
            // hosted HWND.
            nint hWnd = browser.Handle;
            if (hWnd == IntPtr.Zero) continue;
            // The set gives each browser one SizeChanged subscription; disposed browsers are
            // pruned at the end.
            if (framedBrowsers.Add(browser)) browser.SizeChanged += (_, _) => QueueWebFrameRegions();
            if (!frame)
            {
                // A zero region removes any clipping.
                LayoutSetWindowRgn(hWnd, IntPtr.Zero, true);
                continue;
            }
            if (!LayoutGetClientRect(hWnd, out LayoutRect rect) || rect.Right <= 0 || rect.Bottom <= 0) continue;
            double scale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            // The 20-unit corner diameter is scaled to device pixels: at 150% scale M11 is 1.5,
            // which gives 30.
            int diameter = (int)Math.Round(20 * scale);
            // The +1 on the right and bottom keeps the region covering the last pixel column and
            // row.
            nint region = LayoutCreateRoundRectRgn(0, 0, rect.Right + 1, rect.Bottom + 1, diameter, diameter);
            // After a successful SetWindowRgn the system owns the region. When the call fails it
            // returns 0, and the region is deleted here.
            if (region != IntPtr.Zero && LayoutSetWindowRgn(hWnd, region, true) == 0) LayoutDeleteObject(region);
        }
        framedBrowsers.RemoveWhere(browser => browser.IsDisposed);
    }

    /// <summary>
    /// Only a live, initialized TabWebBrowser that supports extensions, showing an http, https or
    /// file page, takes the leave-page path.
    /// </summary>
    static bool CanHoldClose(BrowserTab tab) =>
        !tab.IsDormant && !tab.BrowserClosing && !tab.BrowserClosed.Task.IsCompleted
        && !tab.Browser.IsDisposed && tab.Browser is TabWebBrowser browser
        && browser.NativeCreationRequested && browser.SupportsExtensions && browser.IsBrowserInitialized
        && Uri.TryCreate(tab.Address, UriKind.Absolute, out Uri? address)
        && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps
            || address.Scheme == Uri.UriSchemeFile);
    /// <summary>The page's own OnBeforeUnload answer, or false if there is none
    /// or the page ignored the probe — in both cases the caller's CloseBrowser
    /// path applies.</summary>
    static async Task<bool> HasLeaveGuardAsync(BrowserTab tab)
    {
        if (!CanHoldClose(tab)) return false;
        try
        {
            var browser = (TabWebBrowser)tab.Browser;
            // Unfrozen first so the page can answer. WaitAsync throws after 1 second, and the
            // catch turns that into "no guard".
            browser.SetFrozen(false, null);
            return await OnBeforeUnloadIsPresent(browser).WaitAsync(TimeSpan.FromSeconds(1));
        }
        catch (Exception error)
        {
            Trace.TraceWarning("Leave-page check skipped: {0}", error.Message);
            return false;
        }
    }
    async Task<bool> ClosePageUnlessUserStaysAsync(BrowserTab tab)
    {
        if (!CanHoldClose(tab)) return true;
        var question = new LeaveQuestion();
        // Registered per tab so the question can be matched to this close while it is pending.
        leaveQuestions[tab] = question;
        try
        {
            // A non-forced close lets the page's unload handling run.
            tab.Browser.GetBrowser().CloseBrowser(false);
            Task<Task> finished = Task.WhenAny(tab.BrowserClosed.Task, question.Stay.Task);
            // Stop waiting only if the page let the close through without ever being asked.
            if (await Task.WhenAny(finished, Task.Delay(TimeSpan.FromSeconds(10))) != finished
                && !question.Asked) return true;
            // True if the browser closed, false if Stay completed first.
            return await finished != question.Stay.Task;
        }
        finally { leaveQuestions.TryRemove(tab, out _); }
    }
    void AskToLeave(BrowserTab tab, LeaveQuestion question, IJsDialogCallback callback)
    {
        // The callback is disposed when this returns. Continue is called in finally, so CEF gets
        // an answer even if the dialog throws.
        using (callback)
        {
            bool leave = false;
            try
            {
                if (!closed && tabs.Contains(tab))
                {
                    // The tab is selected first so the user sees the page being asked about. The
                    // dialog defaults to No.
                    if (tab != activeTab) SelectTab(tab);
                    leave = LorrolixMessageBox.Show(this,
                        "Changes you made on this page may not be saved. Leave it anyway?",
                        "Leave site?", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No, MessageBoxOptions.None) == MessageBoxResult.Yes;
                }
            }
            finally
            {
                // false cancels the close; the page carries on.
                callback.Continue(leave);
                if (!leave) question.Stay.TrySetResult(false);
            }
        }
    }

    async Task CloseTabAfterLeaveCheckAsync(BrowserTab tab, bool stopAccepted)
    {
        // A second call for a tab whose check is still running returns at once.
        if (!leaveChecks.Add(tab)) return;
        try
        {
            bool blocked = await HasLeaveGuardAsync(tab);
            // The user gets the question, and may stay — see ClosePageUnlessUserStaysAsync.
            if (blocked && !await ClosePageUnlessUserStaysAsync(tab)) return;
            // The window, tab list and tab state may have changed during the awaits, so they are
            // checked again before the close finishes.
            if (closed || clearingBrowsingData || !tabs.Contains(tab) || tab.IsBurning
                || tab.IsTransferring) return;
            FinishCloseTab(tab, stopAccepted);
        }
        finally
        {
            leaveChecks.Remove(tab);
        }
    }
    /// <summary>Asks each closing page that guards its leave. A Stay stops the whole
    /// close, and the pages already let go before it are brought back.</summary>
    async Task<bool> UserLetsPagesCloseAsync(IReadOnlyList<BrowserTab> closingTabs)
    {
        // Pages are asked one at a time; the ones that agreed are kept so a later Stay can bring
        // them back.
        var left = new List<BrowserTab>();
        foreach (BrowserTab tab in closingTabs)
        {
            if (!await HasLeaveGuardAsync(tab)) continue;
            if (await ClosePageUnlessUserStaysAsync(tab))
            {
                left.Add(tab);
                continue;
            }
            // Only tabs still listed whose browsers already closed are restored: the old browser
            // is disposed and fully closed before WakeTab.
            foreach (BrowserTab gone in left.Where(gone => tabs.Contains(gone) && gone.BrowserClosed.Task.IsCompleted))
            {
                DisposeTabBrowser(gone);
                await gone.AllBrowsersClosed;
                WakeTab(gone);
            }
            RefreshWorkspaceViews();
            // False after any Stay; true when every page agreed or had no guard.
            return false;
        }
        return true;
    }

    /// <summary>
    /// File URI of Pages/error.html under the application directory.
    /// </summary>
    string ErrorPageAddress => new Uri(Path.Combine(AppContext.BaseDirectory, "Pages", "error.html")).AbsoluteUri;
    bool IsErrorPage(string address) => SameLocalPage(address, ErrorPageAddress);
    void ShowNavigationError(BrowserTab tab, ChromiumWebBrowser browser, string address, CefErrorCode code)
    {
        // Only http and https failures for the tab's current browser are shown. The error page
        // itself is excluded so its own failure cannot loop.
        if (!IsCurrentBrowser(tab, browser) || tab.IsBurning || IsErrorPage(address)
            || !Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not "http" and not "https") return;
        tab.FailedAddress = address;
        // A new 32-hex-digit token ties the error page to this failure; it goes in the fragment
        // along with the escaped address and error name.
        tab.ErrorDocumentId = Guid.NewGuid().ToString("N");
        tab.IsLoading = false;
        string details = "token=" + tab.ErrorDocumentId + "&url=" + Uri.EscapeDataString(address)
            + "&code=" + Uri.EscapeDataString(code.ToString());
        Navigate(tab, ErrorPageAddress + "#" + details);
    }
    void ReceiveErrorRetry(BrowserTab tab, ChromiumWebBrowser browser, string address, IDictionary<string, object> message)
    {
        // A retry message is accepted only with a string token.
        if (!IsErrorPage(address) || !message.TryGetValue("token", out object? value) || value is not string token) return;
        QueueUi(() =>
        {
            // Checked again on the UI thread: a stale error page whose token no longer matches
            // ErrorDocumentId is ignored.
            if (!IsCurrentBrowser(tab, browser) || !IsErrorPage(browser.Address) || tab.ErrorDocumentId != token || tab.IsBurning || clearingBrowsingData) return;
            RetryNavigation(tab, ignoreCache: false);
        }, DispatcherPriority.Normal);
    }

    /// <summary>
    /// A pending address wins; while the browser still shows the bootstrap address, the tab's
    /// recorded Address is used instead.
    /// </summary>
    bool IsHomepageTab(BrowserTab tab) => IsStartPage(tab.PendingAddress ?? (IsBootstrapAddress(tab.Browser.Address) ? tab.Address : tab.Browser.Address));

    /// <summary>
    /// True for a plain reload (core type from SourceMask, not back/forward) whose target is the
    /// start page.
    /// </summary>
    bool CancelHomepageReload(string address, TransitionType transition) =>
        (transition & TransitionType.SourceMask) == TransitionType.Reload
        && !transition.HasFlag(TransitionType.ForwardBack) && IsStartPage(address);
}
}
