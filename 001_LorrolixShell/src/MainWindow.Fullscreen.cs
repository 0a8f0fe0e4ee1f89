/*
 * Switches the shell window between its normal chrome and a borderless window covering its
 * monitor, keeping DWM transitions, rounded corners and the border out of the way, and also holds
 * the window-button handlers and the Search History lock flow. ChangeFullscreen and
 * RestoreRememberedFullscreen both set windowStateChanging around ApplyFullscreenChange. That
 * method either saves placement, style and resize mode and enters fullscreen, or calls
 * RestoreShell to put them back. The history lock methods compare each tab's recorded unlock with
 * the lock service's current generation, so a generation change relocks a tab.
 */
namespace Lorrolix.Shell;

using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using CefSharp;

/// <summary>Whole-window fullscreen and suppression of DWM window transitions.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Attribute ids and values passed to DwmSetWindowAttribute. The two colour values exceed
    /// int.MaxValue as unsigned numbers, so unchecked casts keep their bit patterns in an int.
    /// </summary>
    private const int DwmWindowTransitionsDisabled = 3;
    private const int DwmWindowCornerPreferenceAttribute = 33;
    private const int DwmBorderColorAttribute = 34;
    private const int DwmCornerDoNotRound = 1;
    private const int DwmCornerRound = 2;
    private const int DwmColorDefault = unchecked((int)0xFFFFFFFF);
    private const int DwmColorNone = unchecked((int)0xFFFFFFFE);

    /// <summary>Stops draft captures in every browser window, optionally only those for one field.</summary>
    private void StopDraftCaptures(DraftFieldKey? key = null)
    {
        // Each window's captures are copied with ToArray because entries are removed inside the
        // loop. With key null every capture stops; otherwise only those whose Key equals key.
        // Retired is written with an atomic exchange so other threads reading it see the change.
        // The page call is skipped for disposed browsers, and the optional call does nothing if
        // the page never defined the stop function.
        foreach (var window in application.BrowserWindows)
        foreach (var item in window.draftCaptures.ToArray())
        {
            if (key is not null && item.Value.Key != key)
                continue;
            Interlocked.Exchange(ref item.Value.Retired, 1);
            window.draftCaptures.Remove(item.Key);
            if (!item.Key.Browser.IsDisposed)
                item.Key.Browser.ExecuteScriptAsync("window.__lorrolixDraftStop?.();");
        }
    }

    /// <summary>
    /// toggle true flips the current state, while toggle false only leaves fullscreen. With toggle
    /// false and isFullscreen false the call does nothing. A call during another window-state
    /// change is ignored.
    /// </summary>
    private void ChangeFullscreen(bool toggle)
    {
        if (closed || windowStateChanging
            || (!toggle && !isFullscreen))
            return;
        // If EndPageFullscreen reports true, ending that page-level fullscreen is the whole action
        // and the window itself is left as it is.
        if (EndPageFullscreen(true))
            return;

        // The flag is cleared in finally so a throwing ApplyFullscreenChange cannot leave later
        // button clicks ignored; in that case the exception propagates and nothing is saved.
        windowStateChanging = true;
        try
        {
            ApplyFullscreenChange();
        }
        finally
        {
            windowStateChanging = false;
        }
        // Private windows never write the remembered fullscreen state.
        if (!IsPrivateWindow)
            WindowStateStore.SaveFullscreen(isFullscreen);
    }

    /// <summary>
    /// Enters fullscreen only when the store's flag is set, never for private windows or a window
    /// already fullscreen. Unlike ChangeFullscreen, failures are logged instead of thrown and
    /// nothing is saved back.
    /// </summary>
    internal void RestoreRememberedFullscreen()
    {
        if (closed || isFullscreen || IsPrivateWindow
            || !WindowStateStore.LoadFullscreen())
            return;
        windowStateChanging = true;
        try
        {
            ApplyFullscreenChange();
        }
        catch (Exception error)
        {
            CrashLog.Write("Remembered fullscreen could not be applied", error);
        }
        finally
        {
            windowStateChanging = false;
        }
    }

    /// <summary>
    /// Acts on the current isFullscreen value: true restores the shell, false enters fullscreen.
    /// Animations are suppressed first so the style and placement changes below are not animated.
    /// </summary>
    private void ApplyFullscreenChange()
    {
        var handle = new WindowInteropHelper(this).Handle;
        SuppressWindowAnimations(handle);

        if (isFullscreen)
        {
            RestoreShell(handle);
            return;
        }

        // Popups, inspector, website panel and find bar are closed before entering fullscreen.
        CloseAllPopups();
        CloseInspector();
        CloseWebsitePanel();
        CloseFind(false);
        // Placement, monitor bounds, style and resize mode are captured before anything changes,
        // and RestoreShell puts them back. The bounds are read while the window is still on its
        // current monitor.
        savedPlacement = NativeWindowBounds.CapturePlacement(handle);
        var targetBounds = NativeWindowBounds.GetMonitorBounds(handle);
        savedWindowStyle = WindowStyle;
        savedResizeMode = ResizeMode;
        // The flag is set before these refreshes, just as RestoreShell clears it before the same
        // calls. framelessRevealed starts false on each entry.
        isFullscreen = true;
        framelessRevealed = false;
        ApplyVerticalSidebarVisibility();
        RefreshWorkspaceViews();
        RefreshBookmarksBar();
        UpdateSidePeekWatch();
        try
        {
            WindowChrome.SetWindowChrome(this, null);
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShellFrame.BorderThickness = new Thickness(0);
            // A maximized window is first taken out of maximized onto the target bounds, and a
            // minimized one is set Normal, so FillMonitor always sizes a normal window.
            if (WindowState == WindowState.Maximized)
                NativeWindowBounds.UnmaximizeOnto(handle, targetBounds);
            else if (WindowState != WindowState.Normal)
                WindowState = WindowState.Normal;
            NativeWindowBounds.FillMonitor(handle, targetBounds);
            UpdateLayout();
            SetWindowsFrameEdge(handle, fullscreen: true);
        }
        catch
        {
            // Any failure rolls back to the saved placement and chrome, which also clears
            // isFullscreen, and then rethrows.
            RestoreShell(handle);
            throw;
        }
    }

    /// <summary>
    /// Undoes the entry step of ApplyFullscreenChange from the fields it saved, so it only makes
    /// sense after that step has run. The border goes back to 1 and browser layout is forced before
    /// the shared refreshes.
    /// </summary>
    private void RestoreShell(IntPtr handle)
    {
        NativeWindowBounds.RestorePlacement(handle, savedPlacement);
        WindowChrome.SetWindowChrome(this, normalChrome);
        WindowStyle = savedWindowStyle;
        ResizeMode = savedResizeMode;
        ShellFrame.BorderThickness = new Thickness(1);
        isFullscreen = false;
        ApplyBrowserLayout(force: true);
        ApplyVerticalSidebarVisibility();
        RefreshWorkspaceViews();
        RefreshBookmarksBar();
        UpdateSidePeekWatch();
        UpdateLayout();
        SetWindowsFrameEdge(handle, fullscreen: false);
    }

    /// <summary>
    /// Turns off rounded corners and the DWM border while fullscreen and restores them afterwards.
    /// </summary>
    private static void SetWindowsFrameEdge(IntPtr handle, bool fullscreen)
    {
        // A zero handle means there is no native window yet, so nothing is set.
        if (handle == IntPtr.Zero)
            return;
        // Fullscreen asks for square corners and no border colour; leaving asks for rounded
        // corners and the default colour. The calls' return codes are ignored and only exceptions
        // are logged.
        var corners = fullscreen ? DwmCornerDoNotRound : DwmCornerRound;
        var border = fullscreen ? DwmColorNone : DwmColorDefault;
        try
        {
            DwmSetWindowAttribute(handle, DwmWindowCornerPreferenceAttribute,
                ref corners, sizeof(int));
            DwmSetWindowAttribute(handle, DwmBorderColorAttribute,
                ref border, sizeof(int));
        }
        catch (Exception error)
        {
            CrashLog.Write("Fullscreen window edge", error);
        }
    }

    /// <summary>
    /// Disables DWM minimize/maximize/restore/close transitions for this window only, until the
    /// dispatcher is idle again. Flyouts, tooltips and other HWNDs keep their normal animations.
    /// </summary>
    private void SuppressWindowAnimations(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
            return;
        // A nonzero result from the call means it failed, and then no re-enable is queued.
        var disabled = 1;
        if (DwmSetWindowAttribute(
                handle,
                DwmWindowTransitionsDisabled,
                ref disabled,
                sizeof(int)) != 0)
            return;

        // Re-enabling is queued at ApplicationIdle, below layout and render priority, so it runs
        // after the work queued by the state change. It is skipped once the window is closed.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            var enabled = 0;
            if (!closed)
                DwmSetWindowAttribute(
                    handle,
                    DwmWindowTransitionsDisabled,
                    ref enabled,
                    sizeof(int));
        }));
    }

    private void MinimizeWindow(object sender, RoutedEventArgs e)
    {
        if (closed || windowStateChanging)
            return;
        SystemCommands.MinimizeWindow(this);
    }

    /// <summary>
    /// In fullscreen the maximize button leaves fullscreen instead of maximizing, and
    /// ChangeFullscreen sets the guard flag itself.
    /// </summary>
    private void ToggleMaximizeWindow(object sender, RoutedEventArgs e)
    {
        if (closed || windowStateChanging)
            return;
        if (isFullscreen)
        {
            ChangeFullscreen(false);
            return;
        }

        // The guard is held only while popups close and the system restore or maximize command is
        // issued.
        windowStateChanging = true;
        try
        {
            CloseAllPopups();
            if (WindowState == WindowState.Maximized)
                SystemCommands.RestoreWindow(this);
            else
                SystemCommands.MaximizeWindow(this);
        }
        finally
        {
            windowStateChanging = false;
        }
    }

    private void CloseWindow(object sender, RoutedEventArgs e)
    {
        SystemCommands.CloseWindow(this);
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // State changes that arrive before the button exists are ignored. The glyph, tooltip and
        // automation name change together, so screen readers announce the same action the button
        // performs.
        if (closed || MaximizeButton is null)
            return;
        CloseAllPopups();
        var maximized = WindowState == WindowState.Maximized;
        MaximizeButton.Content = maximized ? "\uE923" : "\uE922";
        MaximizeButton.ToolTip = maximized ? "Restore" : "Maximize";
        AutomationProperties.SetName(MaximizeButton, maximized ? "Restore" : "Maximize");
    }

    private bool CanViewSettingsHistory(BrowserTab tab)
    {
        // Private tabs never see history. With the lock off, every other tab may. With it on, the
        // lock must have loaded, the tab must be the active tab showing the history section, its
        // settings document must be the unlocked one, and the unlock must come from the current
        // generation. Example: a tab unlocked at generation 5 fails the check once the generation
        // becomes 6, until it is unlocked again.
        return !tab.IsPrivate
               && (!services.HistoryLock.IsEnabled
                   || (services.HistoryLock.LoadError is null
                       && ReferenceEquals(tab, activeTab)
                       && tab.IsHistorySection
                       && tab.SettingsDocumentId is not null
                       && tab.HistoryUnlockedDocumentId == tab.SettingsDocumentId
                       && tab.HistoryLockGeneration == services.HistoryLock.Generation));
    }

    private void RelockSettingsHistory(BrowserTab tab, bool send = true)
    {
        // Clears the unlock, with -1 as the no-unlock generation, and bumps HistoryAccessRevision.
        // With send false no new settings snapshot is pushed.
        tab.HistoryUnlockedDocumentId = null;
        tab.HistoryLockGeneration = -1;
        tab.HistoryAccessRevision++;
        if (send)
            SendSettingsSnapshot(tab, string.Empty, includeHistory: true);
    }

    private void HistoryLockChanged()
    {
        if (closed)
            return;
        // Tabs are copied first, then every tab is relocked and sent a snapshot, and its research
        // view is relocked too.
        foreach (var tab in tabs.ToArray())
        {
            RelockSettingsHistory(tab);
            RelockResearch(tab);
        }
    }

    private async Task ManageHistoryLockAsync(BrowserTab tab, CefSharp.Wpf.HwndHost.ChromiumWebBrowser browser, string action)
    {
        // Private tabs, a running clear and an open passcode dialog are refused with exceptions
        // for the caller to report. The lock action needs no passcode and works from any tab.
        if (tab.IsPrivate)
            throw new InvalidOperationException("Open normal Settings to manage the Search History lock.");
        if (clearingBrowsingData || historyPasscodeDialogOpen)
            throw new InvalidOperationException("Another privacy action is running.");
        if (action == "lock")
        {
            RelockSettingsHistory(tab);
            return;
        }
        // Every other action needs the active tab on the history section.
        if (!ReferenceEquals(tab, activeTab) || !tab.IsHistorySection)
            throw new InvalidOperationException("Open Search History before changing its lock.");
        // Document id, lock generation and section epoch are captured now. CurrentHistoryAccess
        // compares against them later, so a navigation or lock change during an await makes the
        // action stop.
        var documentId = tab.SettingsDocumentId;
        var expectedGeneration = services.HistoryLock.Generation;
        var expectedEpoch = tab.HistorySectionEpoch;
        // Reset needs only the Yes confirmation. It passes empty passcodes, the access check and
        // searchHistory.Clear to the lock service.
        if (action == "reset")
        {
            if (LorrolixMessageBox.Show(
                    this,
                    "Forgotten passcode or unreadable lock? Resetting permanently deletes ALL saved " +
                    "searches, including address-bar recent searches, before removing the lock.\n\n" +
                    "Your bookmarks, Favourites, saved logins and open tabs are kept. This cannot " +
                    "be undone.",
                    "Reset Search History lock",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            await services.HistoryLock.ApplyAsync(
                HistoryPasscodeAction.Reset,
                string.Empty,
                string.Empty,
                () => CurrentHistoryAccess(tab, documentId, expectedGeneration, expectedEpoch),
                searchHistory.Clear);
            return;
        }
        // Unknown action strings throw before any dialog opens, and a lock that failed to load
        // throws with its load error message.
        var mode = action switch
        {
            "enable" => HistoryPasscodeAction.Enable,
            "unlock" => HistoryPasscodeAction.Unlock,
            "change" => HistoryPasscodeAction.Change,
            "disable" => HistoryPasscodeAction.Disable,
            _ => throw new ArgumentException("Unknown history lock action."),
        };
        if (services.HistoryLock.LoadError is not null)
            throw new InvalidOperationException(services.HistoryLock.LoadError);
        // historyPasscodeDialogOpen blocks a second privacy action while the modal dialog is up,
        // and it is cleared in finally.
        historyPasscodeDialogOpen = true;
        try
        {
            long? verifiedGeneration = null;
            // The dialog calls this for each attempt. Access is checked again before every call,
            // and a successful call records the generation the service returned.
            var dialog = new HistoryPasscodeWindow(mode, async (currentPasscode, newPasscode) =>
            {
                if (!CurrentHistoryAccess(tab, documentId, expectedGeneration, expectedEpoch))
                    throw new InvalidOperationException("Open Search History before changing its lock.");
                verifiedGeneration = await services.HistoryLock.ApplyAsync(
                    mode,
                    currentPasscode,
                    newPasscode,
                    () => CurrentHistoryAccess(tab, documentId, expectedGeneration, expectedEpoch));
            });
            dialog.Owner = this;
            var changed = dialog.ShowDialog() == true;
            // Only a confirmed Unlock records the unlock, and only if the same document is still
            // open and the generation still equals the verified one. If the generation moved
            // before the dialog closed, the tab stays locked.
            if (changed && mode == HistoryPasscodeAction.Unlock
                && CurrentHistoryAccess(tab, documentId, expectedGeneration, expectedEpoch)
                && services.HistoryLock.Generation == verifiedGeneration)
            {
                tab.HistoryUnlockedDocumentId = documentId;
                tab.HistoryLockGeneration = verifiedGeneration!.Value;
                tab.HistoryAccessRevision++;
            }
        }
        finally
        {
            historyPasscodeDialogOpen = false;
        }
    }

    /// <summary>
    /// Accepts non-negative whole numbers up to 2^53 − 1, the largest integer a JavaScript number
    /// holds exactly, whether they arrive as int, long or double. Example: 3.0 gives 3, while 3.5,
    /// -1, a string or null give null.
    /// </summary>
    private static long? ReadHistoryEpoch(object? value)
    {
        return value switch
        {
            int number when number >= 0 => number,
            long number when number is >= 0 and <= 9007199254740991L => number,
            double number when number is >= 0d and <= 9.007199254740991e+15
                               && Math.Truncate(number) == number => (long)number,
            _ => null,
        };
    }
}
