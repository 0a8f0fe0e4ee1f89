/*
 * Freezes browser views while the window is hidden behind other windows, and drives the start-page
 * dashboard by running guarded scripts in it and accepting its preference replies. CheckCovered
 * uses IsFullyCovered to test the window against the windows above it, freezes eligible tabs once
 * cover has lasted CoveredFreezeAfter, and thaws them when the window is uncovered or minimized.
 * Dashboard scripts all go through ExecuteDashboardScript, which checks the page's address and
 * optional document id inside the page. SendDashboardCommand records a request id, sender address
 * and source id, and ReceiveDashboardPreferences accepts a reply only if it matches them and
 * carries a higher revision. The rest defers idle-time maintenance and draws the animated
 * downloads panel.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using CefSharp;
using CefSharp.Wpf.HwndHost;
using Microsoft.Win32;
using Path = System.Windows.Shapes.Path;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    /// <summary>
    /// Passed to GetWindow to step to the window above the current one in z-order.
    /// </summary>
    private const uint GWHwndPrev = 3;
    /// <summary>
    /// Extended-style bits; a window above us with any of these bits set is left out of the cover
    /// test.
    /// </summary>
    private const long CoveringStylesToIgnore = 0x80020;
    /// <summary>
    /// CombineRgn mode that subtracts the second region from the first.
    /// </summary>
    private const int RgnDiff = 4;

    /// <summary>
    /// A minimized window or one that is not fully covered thaws at once, and the cover timer
    /// restarts. Freezing happens only after the window has stayed covered for CoveredFreezeAfter
    /// and no browsing-data clear is running. A failed cover test counts as uncovered.
    /// </summary>
    private void CheckCovered()
    {
        if (closed)
            return;
        if (WindowState == WindowState.Minimized)
        {
            // Clearing the start time means the next cover must last the full delay again.
            coveredSince = null;
            ThawCovered();
            return;
        }
        bool covered;
        try { covered = IsFullyCovered(new WindowInteropHelper(this).Handle); }
        catch (Exception) { covered = false; }
        // Optional diagnostic trace, appended to a file in the temp folder on each check.
        if (CoverTrace)
            File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lorrolix-cover-trace.txt"),
                $"{DateTime.Now:HH:mm:ss.fff} check covered={covered} state={WindowState} frozen={coveredFrozen.Count} since={coveredSince:HH:mm:ss}\n");
        if (!covered)
        {
            coveredSince = null;
            ThawCovered();
            return;
        }
        // The first covered check records the start time; later checks compare against it.
        if (coveredSince is null)
            coveredSince = DateTime.UtcNow;
        if (DateTime.UtcNow - coveredSince < CoveredFreezeAfter || clearingBrowsingData)
            return;
        // Iterates a copy so the tab list can change during freezing without breaking the loop.
        // Non-active tabs are kept only when they are split tabs that are presented, because &&
        // binds tighter than ||. Tabs that are loading, pinned, private, playing audio or media,
        // downloading, or whose Activity is null are never frozen.
        foreach (BrowserTab tab in tabs.ToArray())
        {
            if (tab.Browser is not TabWebBrowser target || target.IsFrozen || !target.IsBrowserInitialized
                || target.IsDisposed || target.IsLoading || tab != activeTab
                    && (!IsSplitTab(tab) || !IsTabPresented(tab)) || tab.IsDormant || tab.BrowserClosing
                    || tab.IsBurning || tab.IsTransferring || tab.IsPinned || tab.KeepAwake
                    || tab.IsFloatingMedia || tab.IsPrivate || tab.IsAudioPlaying
                    || tab.Activity is null || tab.Activity.HasActiveDownloads
                    || tab.Activity.HasAudioOrMediaActivity)
                continue;
            target.SetFrozen(true);
            // Each frozen browser is recorded so ThawCovered undoes only the freezes made here.
            coveredFrozen.Add(target);
        }
    }
    /// <summary>
    /// Unfreezes only the browsers this cover check froze, skipping disposed ones and any already
    /// unfrozen. It passes ReshowNativeView to SetFrozen, then empties the list so a later thaw
    /// does nothing.
    /// </summary>
    private void ThawCovered()
    {
        if (coveredFrozen.Count == 0)
            return;
        foreach (TabWebBrowser target in coveredFrozen)
            if (!target.IsDisposed && target.IsFrozen)
                target.SetFrozen(false, target.ReshowNativeView);
        coveredFrozen.Clear();
    }
    /// <summary>
    /// True when the union of visible, non-minimized same-level windows above us
    /// completely covers our own rectangle (checked as regions, so windows that merely
    /// overlap us, side by side, or with a gap do not count).
    /// </summary>
    private static bool IsFullyCovered(nint hwnd)
    {
        // A null handle, a hidden window or a failed rectangle read counts as not covered.
        if (hwnd == nint.Zero || !IsWindowVisible(hwnd) || !GetWindowRect(hwnd, out CoverRect own))
            return false;
        // Starts with our own rectangle as the remaining visible area and subtracts each
        // qualifying window above it. Example: own 0,0–100,100; a window at 0,0–60,100 leaves the
        // strip 60–100; a second at 50,0–120,100 empties it, so CombineRgn reports an empty region
        // and the method returns true.
        nint resultRegion = CreateRectRgn(own.Left, own.Top, own.Right, own.Bottom);
        // A reusable scratch region, reset to each window's rectangle in turn.
        nint aboveRegion = CreateRectRgn(0, 0, 0, 0);
        try
        {
            for (nint found = GetWindow(hwnd, GWHwndPrev); found != nint.Zero; found = GetWindow(found, GWHwndPrev))
            {
                // Hidden and minimized windows cover nothing on screen.
                if (!IsWindowVisible(found) || IsIconic(found))
                    continue;
                nint styles = GetWindowLongPtr(found, GwlExStyle);
                if (((long)styles & CoveringStylesToIgnore) != 0)
                    continue;
                // A window that DWM reports as cloaked is skipped; a failed attribute read leaves
                // the window in the test.
                if (DwmGetWindowAttribute(found, DwmwaCloaked, out int cloaked, 4) == 0 && cloaked != 0)
                    continue;
                // Windows whose rectangle can't be read or has no width or height are skipped.
                if (!GetWindowRect(found, out CoverRect above) || above.Right <= above.Left || above.Bottom <= above.Top)
                    continue;
                SetRectRgn(aboveRegion, above.Left, above.Top, above.Right, above.Bottom);
                // NULLREGION means the remaining area was completely emptied.
                if (CombineRgn(resultRegion, resultRegion, aboveRegion, RgnDiff) == 1)
                    return true;
            }
            return false;
        }
        finally
        {
            // Both GDI regions are freed on every exit path, including the early true return.
            DeleteObject(aboveRegion);
            DeleteObject(resultRegion);
        }
    }

    private void ShowNativeCustomization()
    {
        OpenLiveModsEditor();
    }
    private void ResetDashboardContext()
    {
        // Clearing the pending request and sender fields makes any late dashboard reply fail the
        // checks in ReceiveDashboardPreferences.
        dashboardDocumentId = dashboardPendingRequestId = null;
        dashboardSenderAddress = dashboardSenderSourceId = null;
        // -1 lets the next reply with any revision from 0 upward be accepted.
        dashboardRevision = -1;
        RetireInactiveShortcutMedia();
    }
    /// <summary>
    /// Returns false without running anything unless the tab's browser is current, initialized, on
    /// the start page and able to run scripts. True means only that the script was handed to the
    /// browser, not that it ran. Inside the page the script runs only if the live location matches
    /// startPage by protocol, host and decoded path, all compared case-insensitively. When
    /// documentId is given it must also equal window.lorrolixPresentation.documentId. Errors inside
    /// the page are swallowed.
    /// </summary>
    private bool ExecuteDashboardScript(BrowserTab tab, string script, string? documentId = null)
    {
        if (!IsCurrentBrowser(tab, tab.Browser) || tab.IsBurning || !tab.Browser.IsBrowserInitialized
            || !IsNormalStartPage(tab.Browser.Address) || !NativeRenderer.LorrolixCanRunScripts(tab.Browser))
            return false;
        try
        {
            // JSON serialization turns the address and document id into quoted JavaScript string
            // literals.
            string expected = JsonSerializer.Serialize(startPage.AbsoluteUri);
            string bound = documentId is null ? string.Empty
                : " && window.lorrolixPresentation?.documentId === " + JsonSerializer.Serialize(documentId);
            CefSharp.WebBrowserExtensions.ExecuteScriptAsync(tab.Browser,
                "(() => { try { const current = new URL(window.location.href); const expected = new URL(" + expected + ");" +
                " if (current.protocol === expected.protocol && current.hostname.toLowerCase() === expected.hostname.toLowerCase()" +
                " && decodeURIComponent(current.pathname).toLowerCase() === decodeURIComponent(expected.pathname).toLowerCase()" + bound + ") { " + script + " } } catch (_) { } })();");
            return true;
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("Dashboard command skipped: {0}", exception.Message);
            return false;
        }
    }
    /// <summary>
    /// Works out which start-page tabs are on screen now: the active tab and both split panes,
    /// de-duplicated because the active tab can also be a split pane. Only an active, visible,
    /// non-minimized window yields any tabs. Tabs that dropped out are deactivated first; each
    /// visible one then gets the owner flag, true only for the active tab, and the battery flag
    /// before its activity is set.
    /// </summary>
    private void RefreshStartPageVisibility()
    {
        RefreshMusicWatchVisibility();
        RefreshModsVisibility();
        RetireInactiveShortcutMedia();
        bool windowActive = !closed && IsVisible && IsActive && WindowState != WindowState.Minimized;
        bool motion = MotionEnabled;
        BrowserTab[] visible = new[] { activeTab, splitLeft, splitRight }.OfType<BrowserTab>()
            .Distinct()
            .Where(tab => windowActive && IsTabPresented(tab) && IsNormalStartPage(tab.Browser.Address)).ToArray();
        foreach (BrowserTab tab in activeStartPageTabs.Where(tab => !visible.Contains(tab)).ToArray())
        {
            SetStartPageActivity(tab, false, motion);
            activeStartPageTabs.Remove(tab);
        }
        foreach (BrowserTab tab in visible)
        {
            BrowserTab shortcutTab = tab;
            string owner = "window.lorrolixDashboard?.setShortcutOwner(" + (tab == activeTab ? "true" : "false") + ");";
            ExecuteDashboardScript(shortcutTab, owner, (tab.Browser as TabWebBrowser)?.Presentation.DocumentId);
            BrowserTab powerTab = tab;
            string power = "window.lorrolixDashboard?.setShortcutPower(" + (ShortcutOnBattery() ? "true" : "false") + ");";
            ExecuteDashboardScript(powerTab, power, (tab.Browser as TabWebBrowser)?.Presentation.DocumentId);
            // A tab stays in activeStartPageTabs only while SetStartPageActivity reports success.
            if (SetStartPageActivity(tab, true, motion))
                activeStartPageTabs.Add(tab);
            else
                activeStartPageTabs.Remove(tab);
        }
    }
    /// <summary>
    /// Guards the same conditions as ExecuteDashboardScript, and also requires a TabWebBrowser that
    /// is not waiting and whose address matches the presentation's expected address. The
    /// presentation version is read before the change so a failed script can roll back exactly that
    /// change. When TrySetHomepageActivity declines, no script is sent and the method still returns
    /// true.
    /// </summary>
    private bool SetStartPageActivity(BrowserTab tab, bool active, bool motion)
    {
        if (!IsCurrentBrowser(tab, tab.Browser) || tab.IsBurning || !tab.Browser.IsBrowserInitialized
            || !NativeRenderer.LorrolixCanRunScripts(tab.Browser) || !IsNormalStartPage(tab.Browser.Address)
            || tab.Browser is not TabWebBrowser browser || browser.Presentation.IsWaiting
            || !SamePresentationAddress(tab.Browser.Address, browser.Presentation.ExpectedAddress))
            return false;
        TabPresentationState presentation = browser.Presentation;
        int version = presentation.Version;
        if (presentation.TrySetHomepageActivity(version, active, motion)
            && !ExecuteDashboardScript(tab, "window.lorrolixDashboard?.setActive("
                + (active ? "true" : "false") + ", " + (motion ? "true" : "false") + ");", presentation.DocumentId))
        {
            presentation.ResetHomepageActivity(version);
            return false;
        }
        return true;
    }
    /// <summary>
    /// Each call makes a fresh request id and overwrites the pending one, so only the latest
    /// command's reply can be accepted. argument is spliced into the script verbatim, so it must
    /// already be a valid JavaScript expression. A rejected script clears the pending id. No
    /// document id is passed, so only the page-location check applies.
    /// </summary>
    private void SendDashboardCommand(BrowserTab tab, string method, string? argument = null)
    {
        string requestId = Guid.NewGuid().ToString("N");
        dashboardPendingRequestId = requestId;
        // The reply counts only from this page's address and this reveal of it.
        (dashboardSenderAddress, dashboardSenderSourceId) = (tab.Browser.Address, (tab.Browser as TabWebBrowser)?.Presentation.PublishedSourceId);
        string suffix = argument is null ? string.Empty : argument + ", ";
        if (!ExecuteDashboardScript(tab, $"window.lorrolixDashboard?.{method}({suffix}{JsonSerializer.Serialize(requestId)});"))
            dashboardPendingRequestId = null;
    }
    /// <summary>
    /// The preference request carries a request id so its reply can be matched; the shortcut
    /// request goes out without one.
    /// </summary>
    private void PublishDashboardPreferences(BrowserTab tab)
    {
        SendDashboardCommand(tab, "publishPreferences");
        ExecuteDashboardScript(tab, "window.lorrolixDashboard?.requestNativeShortcuts();");
    }
    private void DismissDashboardPanels()
    {
        if (activeTab is { } owner)
            ExecuteDashboardScript(owner, "window.lorrolixDashboard?.dismissPanels();");
    }
    /// <summary>
    /// Availability is measured before RefreshStartPageVisibility runs, and the refresh runs in
    /// every case. The dashboard context is cleared only when the active tab cannot host the
    /// dashboard.
    /// </summary>
    private void UpdateDashboardAvailability()
    {
        BrowserTab tab = activeTab;
        bool available = tab is not null && IsCurrentBrowser(tab, tab.Browser) && !tab.IsBurning
            && tab.Browser.IsBrowserInitialized && IsNormalStartPage(tab.Browser.Address)
            && tab.Browser is TabWebBrowser visibleDashboard && !visibleDashboard.Presentation.IsWaiting
            && SamePresentationAddress(tab.Browser.Address, visibleDashboard.Presentation.ExpectedAddress)
            && NativeRenderer.LorrolixCanRunScripts(tab.Browser);
        RefreshStartPageVisibility();
        if (available)
            return;
        ResetDashboardContext();
    }
    /// <summary>
    /// Runs in two stages. It first checks the message's shape: a document id of 1 to 80
    /// characters, a request id of at most 64, a readable revision, and wallpaper, clock font and
    /// quickbar position each from a fixed set. Any missing or out-of-range field drops the
    /// message.
    /// </summary>
    private void ReceiveDashboardPreferences(BrowserTab tab, ChromiumWebBrowser browser, IDictionary<string, object> message)
    {
        if (!message.TryGetValue("documentId", out object? documentValue) || documentValue is not string documentId
            || documentId.Length is 0 or > 80
            || !message.TryGetValue("requestId", out object? requestValue) || requestValue is not string requestId
            || requestId.Length > 64 || !message.TryGetValue("revision", out object? revisionValue)
            || !TryReadDashboardRevision(revisionValue, out long revision)
            || !message.TryGetValue("wallpaper", out object? wallpaperValue) || wallpaperValue is not string wallpaper
            || wallpaper is not ("hunt" or "horse" or "boar")
            || !message.TryGetValue("clockFont", out object? clockValue) || clockValue is not string font
            || font is not ("modern" or "mono" or "serif")
            || !message.TryGetValue("quickbarPosition", out object? quickValue) || quickValue is not string position
            || position is not ("pos-center" or "pos-top-left" or "pos-bottom-left" or "pos-right"))
            return;
        // On the UI queue the reply must still come from the active tab's current browser, at the
        // recorded sender address, with matching document id, published source id and pending
        // request id. Its revision must be strictly above dashboardRevision, so a repeated or
        // older reply is ignored.
        QueueUi(() =>
        {
            if (!IsCurrentBrowser(tab, browser) || tab != activeTab
                || browser.Address != dashboardSenderAddress
                || !SamePresentationAddress(browser.Address, tab.ExpectedAddress)
                || !SamePresentationAddress(browser.Address, startPage.AbsoluteUri)
                || !NativeRenderer.LorrolixCanRunScripts(browser)
                || browser is not TabWebBrowser candidate || candidate.IsDisposed
                || candidate.Presentation.ExpectedAddress != dashboardSenderAddress
                || candidate.Presentation.DocumentId != documentId
                || candidate.Presentation.PublishedSourceId != dashboardSenderSourceId
                || dashboardPendingRequestId != requestId || revision <= dashboardRevision
                || !IsNormalStartPage(browser.Address))
                return;
            // The clock is refreshed only when ApplyDashboardPreferences reports success.
            if (!ApplyDashboardPreferences(wallpaper, font, position, revision))
                return;
            RefreshClockStandby();
        }, System.Windows.Threading.DispatcherPriority.Normal);
    }
    /// <summary>
    /// Accepts non-negative integers up to 2^53−1, the largest integer a JavaScript number holds
    /// exactly, whether they arrive as int, long or whole-valued double. Example: 3.0 gives 3 and
    /// true; 3.5, -1, NaN or a string gives -1 and false.
    /// </summary>
    private static bool TryReadDashboardRevision(object value, out long revision)
    {
        revision = value switch
        {
            int number when number >= 0 => number,
            long number when number is >= 0 and <= 9_007_199_254_740_991 => number,
            double number when double.IsFinite(number) && number >= 0
                && number <= 9_007_199_254_740_991 && number == Math.Truncate(number) => (long)number,
            _ => -1
        };
        return revision >= 0;
    }
    /// <summary>
    /// The queued flag keeps more than one run from being scheduled. In a private window or tab,
    /// browser updates start at once and no maintenance is queued.
    /// </summary>
    private void QueueDefaultSpeedMaintenance()
    {
        if (closed || closingNativeViews || defaultSpeedMaintenanceQueued)
            return;
        if (activeTab?.Browser is not TabWebBrowser browser || browser.Presentation.IsWaiting)
            return;
        if (IsPrivateWindow || activeTab.IsPrivate)
        {
            StartBrowserUpdates();
            return;
        }
        // On the successful path the flag is not cleared here, so later calls return at the first
        // check.
        defaultSpeedMaintenanceQueued = true;
        // After present + focus + first render, with inputs queued — that is all.
        defaultSpeedMaintenance = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(async () =>
        {
            defaultSpeedMaintenance = null;
            if (closed || closingNativeViews)
                return;
            // If the active tab is waiting again, the flag is cleared so a later call can queue
            // the work anew.
            if (activeTab?.Browser is not TabWebBrowser visibleBrowser || visibleBrowser.Presentation.IsWaiting)
            {
                defaultSpeedMaintenanceQueued = false;
                return;
            }
            StartBrowserUpdates();
            // Privacy is checked again because the active tab may have changed while the work was
            // queued.
            if (IsPrivateWindow || activeTab.IsPrivate)
            {
                defaultSpeedMaintenanceQueued = false;
                return;
            }
            services.StartOptionalMaintenance();
            // The lambda is async void, so failures in either await are caught and logged here,
            // not left to escape.
            try
            {
                await PrimeVisibleFaviconsAsync();
                // The watch schedule is skipped if the window closed while favicons were being
                // primed.
                if (!closed)
                    await RefreshWatchScheduleAsync();
            }
            catch (Exception exception) { CrashLog.Write("Deferred browser maintenance", exception); }
        }));
    }
    private void DisposeDefaultSpeedMaintenance()
    {
        // Abort cancels the queued work only if it has not started yet.
        defaultSpeedMaintenance?.Abort();
        defaultSpeedMaintenance = null;
    }

    /// <summary>
    /// Builds a rounded card with the cave stage and a caption laid over its top-right corner.
    /// </summary>
    private FrameworkElement CreateDownloadHunt()
    {
        downloadHunt = new CaveStage(404, 112, 98, DrawDownloadHunt, "bhimbetka-hunt.jpg")
        {
            ManScale = .5
        };
        downloadHuntLine = new TextBlock
        {
            FontSize = 12, Foreground = CaveStage.Cream, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 9, 13, 0),
            FontWeight = FontWeights.SemiBold
        };
        // The stage's background is moved onto the border and then cleared on the stage, so it is
        // painted once beneath both the stage and the caption.
        Border border = new()
        {
            CornerRadius = new CornerRadius(12), Background = downloadHunt.Background,
            Height = 112, Margin = new Thickness(0, 0, 0, 10)
        };
        CaveStage.RoundCorners(border);
        downloadHunt.Background = null;
        Grid content = new();
        content.Children.Add(downloadHunt);
        content.Children.Add(downloadHuntLine);
        border.Child = content;
        return border;
    }
    /// <summary>
    /// Compares the new snapshots with the previous ones: a download that was active before and is
    /// now Complete starts a 4-second cheer. The caption gives a count when several are active, the
    /// single active item's state when one is, and otherwise the first item's final state.
    /// </summary>
    private void UpdateDownloadHunt(IReadOnlyList<DownloadSnapshot> items)
    {
        if (downloadHunt is null || downloadHuntLine is null)
            return;
        HashSet<DownloadIdentity> activeBefore = downloadHuntItems.Where(item => item.IsActive).Select(item => item.Identity).ToHashSet();
        if (items.Any(item => item.State == DownloadState.Complete && activeBefore.Contains(item.Identity)))
            downloadCheerUntil = Environment.TickCount64 + 4_000;
        downloadHuntItems = items;
        DownloadSnapshot[] active = items.Where(item => item.IsActive).ToArray();
        DownloadSnapshot? focused = items.FirstOrDefault();
        downloadHuntLine.Text = active.Length > 1
            ? $"Dragging {active.Length} catches home"
            : active.Length == 1 ? active[0].State switch
            {
                DownloadState.ChoosingLocation => "Where should it go?",
                DownloadState.Paused => "Resting",
                _ => "Dragging it home"
            }
            : focused is null ? "Nothing hunted yet"
            : focused.State == DownloadState.Complete ? "Home with the catch"
            : focused.State == DownloadState.Cancelled ? "Let it go" : "Dropped it";
        // The scene animates while anything downloads, during a cheer, or while the first item is
        // complete.
        downloadHunt.Moving = active.Any(item => item.State == DownloadState.Downloading)
            || Environment.TickCount64 < downloadCheerUntil || focused?.State == DownloadState.Complete;
        downloadHunt.Redraw();
    }
    /// <summary>
    /// Draws ground, fire, up to four finished-file icons stacked leftward from the fire, and a
    /// figure for one item. That item is the first downloading entry, else the first active one,
    /// else the first of all. Progress moves the figure between x=60 and end. Example: span 350,
    /// one finished file, 250 of 1000 bytes gives end=268 and x=60+208×0.25=112.
    /// </summary>
    private void DrawDownloadHunt(CaveStage stage)
    {
        double width = stage.Width, span = width - 54;
        stage.Children.Add(new Path { Data = Geometry.Parse(string.Create(CultureInfo.InvariantCulture, $"M0,{stage.Ground} C80,{stage.Ground - 3} 200,{stage.Ground + 3} {width},{stage.Ground} L{width},{stage.Height} L0,{stage.Height} Z")), Fill = CaveStage.Dark });
        DownloadSnapshot[] active = downloadHuntItems.Where(item => item.IsActive).ToArray();
        DownloadSnapshot? hunted = active.FirstOrDefault(entry => entry.State == DownloadState.Downloading)
            ?? active.FirstOrDefault() ?? downloadHuntItems.FirstOrDefault();
        int safe = downloadHuntItems.Count(entry => entry.State == DownloadState.Complete);
        // The fire burns lower when there are no active or finished downloads.
        stage.Fire(span, .5, active.Length == 0 && safe == 0 ? .25 : .75);
        for (int index = 0; index < Math.Min(safe, 4); index++)
            Catch(stage, downloadHuntItems.Where(entry => entry.State == DownloadState.Complete).ElementAt(index).FileName,
                span - 46 - index * 22, 18);
        if (hunted is null)
        {
            stage.Man(CavePoses.Look(stage.Two % 16 < 8), 70, 0, false);
            return;
        }
        // An unknown total size draws the figure halfway.
        double progress = hunted.TotalBytes > 0 ? Math.Clamp((double)hunted.ReceivedBytes / hunted.TotalBytes, 0, 1) : .5;
        const double start = 60;
        double end = span - 60 - Math.Min(safe, 4) * 22, x = start + (end - start) * progress, bob = stage.Two % 2 * 2;
        switch (hunted.State)
        {
            case DownloadState.Downloading:
                CavePose[] carry = CavePoses.Carry();
                // Five dashes trail the walking figure, fading from 0.62 to 0.10 opacity.
                for (int trail = 1; trail <= 5; trail++)
                    stage.Children.Add(new Path
                    {
                        Data = Geometry.Parse(string.Create(CultureInfo.InvariantCulture, $"M{x - 26 - trail * 15},{stage.Ground + 5} l7,0")),
                        Stroke = CaveStage.Ochre, StrokeThickness = 1.6, Opacity = .75 - trail * .13
                    });
                stage.Man(carry[stage.Two % carry.Length], x);
                Catch(stage, hunted.FileName, x - 12, 24, 60 + bob);
                break;
            case DownloadState.Paused:
                Catch(stage, hunted.FileName, x + 18, 24);
                stage.Man(CavePoses.Slump(), x - 18);
                break;
            case DownloadState.ChoosingLocation:
                Catch(stage, hunted.FileName, start + 34, 24);
                stage.Man(CavePoses.Look(true), start);
                break;
            case DownloadState.Complete:
                stage.Man(Environment.TickCount64 < downloadCheerUntil
                    ? stage.Two % 4 < 2 ? CavePoses.CheerCrouch() : CavePoses.Cheer()
                    : CavePoses.Stand(), end - 6);
                break;
            default:
                Catch(stage, hunted.FileName, x - 34, 24, tilt: 24);
                stage.Man(CavePoses.Sad(), x + 16);
                break;
        }
    }
    /// <summary>
    /// Places a file icon centred on x with its bottom just below ground level, raised by lift and
    /// rotated about its centre by tilt degrees.
    /// </summary>
    private static void Catch(CaveStage stage, string file, double x, double size, double lift = 0, double tilt = 0)
    {
        Image image = new()
        {
            Source = FileIcons.For(file), Width = size, Height = size,
            RenderTransformOrigin = new Point(.5, .5), RenderTransform = new RotateTransform(tilt)
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        stage.Add(image, x - size / 2, stage.Ground - size - lift + 2);
    }
    /// <summary>
    /// Retries only in the active tab, and only when its privacy matches the download's, it is
    /// awake and initialized, and the download's address is known. The finished entry is removed
    /// only after StartDownload returns without one of the listed exceptions.
    /// </summary>
    private bool RetryDownload(DownloadSnapshot item)
    {
        if (closed || activeTab is not { } tab || tab.IsPrivate != item.IsPrivate || tab.IsDormant
            || !tab.Browser.IsBrowserInitialized || !services.Downloads.TryGetAddress(item.Identity, out string address))
            return false;
        try { tab.Browser.StartDownload(address); }
        catch (Exception exception) when (exception is ObjectDisposedException or InvalidOperationException or NullReferenceException) { return false; }
        services.Downloads.RemoveFinished(item.Identity);
        return true;
    }
    private Button CreateDownloadIcon(string geometry, string name)
    {
        Path icon = new() { Data = Geometry.Parse(geometry), Width = 13, Height = 13, Stretch = System.Windows.Media.Stretch.Uniform, StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        // The stroke follows the ChromeText resource, so the icon picks up theme changes.
        icon.SetResourceReference(Shape.StrokeProperty, "ChromeText");
        Button button = new()
        {
            Content = icon, Style = (Style)FindResource("ToolbarButton"), Width = 30, Height = 30,
            ToolTip = name, FocusVisualStyle = (Style)FindResource("KeyboardFocusCue")
        };
        // The automation name matches the tooltip, so assistive tools announce the same label.
        AutomationProperties.SetName(button, name);
        return button;
    }
}
