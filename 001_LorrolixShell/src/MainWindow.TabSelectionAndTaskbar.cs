/*
 * Manages the browser window's multi-tab selection, the bulk actions and cross-window moves that
 * use it, taskbar history and recently-closed records, shared notes and bookmarks sync, and the
 * native window hook for taskbar identity. Selection state lives in selectedTabs, each member's
 * IsMultiSelected flag, and tabSelectionAnchor; a handler on the tabs collection prunes entries
 * for tabs that leave the window. Moves send a lead tab first through TransferTabToWindowAsync,
 * locate the window that now holds it, place the rest around it, and then call
 * FinishTransferredSelection to rebuild groups and selection there. Taskbar writes go through
 * services.Taskbar, and storage failures are kept in taskbarRecordError instead of being thrown.
 * OnSourceInitialized attaches a message hook that replays taskbar setup when the taskbar is
 * recreated and clears the window's app id on WM_DESTROY.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Shell;
using System.Runtime.Versioning;
using Brushes = System.Windows.Media.Brushes;
using Colors = System.Windows.Media.Colors;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using Image = System.Windows.Controls.Image;
using RichTextBox = System.Windows.Controls.RichTextBox;
using NotifyCollectionChangedEventArgs = System.Collections.Specialized.NotifyCollectionChangedEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using CefSharp;
using CefSharp.Wpf.HwndHost;
using Lorrolix.WindowsIntegration;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    /// <summary>
    /// True while this window is receiving a tab or any of its tabs is burning or being
    /// transferred.
    /// </summary>
    internal bool HasBurningTabs => receivingTab || tabs.Any(t => t.IsBurning || t.IsTransferring);

    /// <summary>
    /// Focus is moved only when every condition holds. An inactive window drops the pending
    /// request, while any other unmet condition leaves keyboardFocusTarget set so a later call can
    /// still complete it.
    /// </summary>
    private void TryFocusRequestedTab()
    {
        if (!IsActive)
        {
            keyboardFocusTarget = null;
            return;
        }
        if (keyboardFocusTarget is not { } target || activeTab != target
            || !IsNavigableTab(target) || HasOpenToolbarFlyout || findOpen
            || !IsCurrentBrowser(target, target.Browser) || !IsTabPresented(target)
            || !target.Browser.IsBrowserInitialized)
        {
            return;
        }
        // The request is cleared before Focus is called, so it is consumed once.
        keyboardFocusTarget = null;
        target.Browser.Focus();
    }

    private void DismissTabSearchWithFocus()
    {
        // The focus target is read first because closing the popup runs ClearTabSearch through the
        // Closed event, which resets tabSearchReturnFocus to null.
        IInputElement? returnFocus = tabSearchReturnFocus;
        CloseAllPopups();
        if (returnFocus is System.Windows.UIElement { IsVisible: true, IsEnabled: true } element)
            element.Focus();
        else
            RequestSelectedPageFocus();
    }

    /// <summary>
    /// Runs on TabSearchPopup.Closed and resets the results, the query and the remembered focus
    /// element.
    /// </summary>
    private void ClearTabSearch(object? sender, EventArgs e)
    {
        TabSearchResults.ItemsSource = null;
        TabSearchQuery.Clear();
        tabSearchReturnFocus = null;
    }

    private void DisposeTabSearch()
    {
        keyboardFocusTarget = null;
        // Detach both sides of the monitoring contract before the window reference is abandoned.
        tabs.CollectionChanged -= TabSearchMembershipChanged;
        foreach (var tab in tabs)
            tab.PropertyChanged -= TabSearchTabChanged;
        TabSearchPopup.Closed -= ClearTabSearch;
        // Called directly because the Closed handler was just detached and would no longer reset
        // the popup state.
        ClearTabSearch(this, EventArgs.Empty);
    }

    /// <summary>
    /// On any change to the tabs collection, selected tabs that are no longer in this window lose
    /// their flag and are removed, and an anchor that left is forgotten. ToArray takes a snapshot
    /// because selectedTabs is modified inside the loop.
    /// </summary>
    private void InitializeTabSelection() => tabs.CollectionChanged += (_, _) =>
    {
        foreach (var removed in selectedTabs.Where(tab => !tabs.Contains(tab)).ToArray())
        {
            removed.IsMultiSelected = false;
            selectedTabs.Remove(removed);
        }
        if (tabSelectionAnchor is not null && !tabs.Contains(tabSelectionAnchor))
            tabSelectionAnchor = null;
    };

    /// <summary>
    /// Also makes the tab the anchor for later Shift-click ranges.
    /// </summary>
    private void SetSingleTabSelection(BrowserTab tab)
    {
        foreach (var selected in selectedTabs) selected.IsMultiSelected = false;
        selectedTabs.Clear();
        selectedTabs.Add(tab);
        tab.IsMultiSelected = true;
        tabSelectionAnchor = tab;
    }

    private void SelectTabFromPointer(BrowserTab tab)
    {
        if (!CanUseWorkspaceTab(tab)) return;
        var modifiers = Keyboard.Modifiers;
        // A Shift range needs an anchor that is still in this window and in the same lane,
        // vertical or horizontal, as the clicked tab. Otherwise the click falls through to the
        // Ctrl or plain branches. The anchor does not move on a Shift click.
        if ((modifiers & ModifierKeys.Shift) is not 0
            && tabSelectionAnchor is { } anchor && tabs.Contains(anchor)
            && anchor.IsVertical == tab.IsVertical)
        {
            // Positions are counted within the lane only, so a vertical range ignores horizontal
            // tabs that sit between its members in the collection.
            var lane = tabs.Where(candidate => candidate.IsVertical == tab.IsVertical).ToArray();
            int from = Array.IndexOf(lane, anchor), to = Array.IndexOf(lane, tab);
            // With Shift alone the range replaces the current selection; Ctrl+Shift adds the range
            // to it.
            if ((modifiers & ModifierKeys.Control) is 0)
            {
                foreach (var selected in selectedTabs) selected.IsMultiSelected = false;
                selectedTabs.Clear();
            }
            // Example: anchor at lane index 5 and click at index 2 gives Skip(2).Take(4), which
            // selects lane indexes 2 through 5. Tabs that cannot be used are skipped.
            foreach (var candidate in lane.Skip(Math.Min(from, to)).Take(Math.Abs(from - to) + 1))
                if (CanUseWorkspaceTab(candidate)) { selectedTabs.Add(candidate); candidate.IsMultiSelected = true; }
        }
        else if ((modifiers & ModifierKeys.Control) is not 0)
        {
            // Remove returns false when the tab was not selected, so this toggles membership.
            if (!selectedTabs.Remove(tab)) selectedTabs.Add(tab);
            tab.IsMultiSelected = selectedTabs.Contains(tab);
            tabSelectionAnchor = tab;
        }
        else if (!selectedTabs.Contains(tab) || selectedTabs.Count < 2)
            SetSingleTabSelection(tab);
        // The flag is raised only for the SelectTab call and is reset in finally, even if
        // SelectTab throws.
        preserveTabSelection = true;
        try { SelectTab(tab); }
        finally { preserveTabSelection = false; }
    }

    /// <summary>
    /// Right-clicking or acting on a tab outside the selection first makes it the sole selection.
    /// The result follows window order, not the order of selection, and leaves out unusable tabs.
    /// </summary>
    private BrowserTab[] TabActionTargets(BrowserTab tab)
    {
        if (!selectedTabs.Contains(tab))
            SetSingleTabSelection(tab);
        return tabs.Where(candidate => selectedTabs.Contains(candidate) && CanUseWorkspaceTab(candidate)).ToArray();
    }

    private void SetTabsPinned(IEnumerable<BrowserTab> targets, bool pinned)
    {
        // The targets are snapshotted before toggling. Only tabs whose pinned state differs are
        // toggled, so repeated calls are harmless.
        foreach (var tab in targets.ToArray())
            if (CanUseWorkspaceTab(tab) && tab.IsPinned != pinned) TogglePinned(tab);
    }

    private void SetTabsMuted(IEnumerable<BrowserTab> targets, bool muted)
    {
        foreach (var tab in targets.ToArray())
            if (CanUseWorkspaceTab(tab)) { tab.IsMuted = muted; ApplyMute(tab); }
    }

    private void CloseSelectedTabs()
    {
        var targets = tabs.Where(tab => selectedTabs.Contains(tab) && CanUseWorkspaceTab(tab)).ToArray();
        // When nothing usable is selected, the active tab is closed instead.
        if (targets.Length == 0 && activeTab is { } fallback) targets = [fallback];
        foreach (var tab in targets) CloseTab(tab);
    }

    private async Task MoveTabsToNewWindowAsync(BrowserTab[] targets)
    {
        if (closed || clearingBrowsingData || targets.Length == 0) return;
        // The whole move is refused if any tab is unusable, has no Activity, or has downloads in
        // progress.
        if (targets.Any(tab => !CanUseWorkspaceTab(tab) || tab.Activity is null || tab.Activity.HasActiveDownloads))
        {
            LorrolixMessageBox.Show(this, "Wait for selected tabs and their downloads to finish before moving them.", "Move selected tabs", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The new window is private only when every target is private.
        var destination = application.CreateDetachedBrowserWindow(targets.All(tab => tab.IsPrivate));
        if (destination is null) return;
        // Groups are recorded before the transfer, because FinishTransferredSelection rebuilds
        // them from this map.
        var groups = targets.ToDictionary(tab => tab, tab => tab.Group);
        destination.receivingTab = false;
        try
        {
            foreach (var tab in targets)
            {
                if (closed || destination.closed || !CanUseWorkspaceTab(tab)) break;
                await TransferTabToWindowAsync(tab, new(destination, null, 0));
                // If the tab is still here after the await, the transfer did not happen, so the
                // remaining tabs stay as well.
                if (tabs.Contains(tab)) break;
            }
        }
        finally
        {
            // An empty destination is closed. Otherwise the tabs that arrived are regrouped and
            // selected, with the first target preferred as the active tab.
            if (!destination.closed && destination.tabs.Count == 0) destination.Close();
            else if (!destination.closed) FinishTransferredSelection(destination, targets, groups, targets[0]);
        }
    }

    private async Task TransferTabSelectionAsync(
        BrowserTab lead,
        TabDropTarget? mergeTarget = null,
        Point screenPoint = default,
        double gripX = 0,
        TabDragInput? input = null)
    {
        var batch = TabActionTargets(lead);
        var groups = batch.ToDictionary(tab => tab, tab => tab.Group);
        // The lead is exempt from this download check; only the other tabs in the batch are
        // checked here.
        if (batch.Any(tab => tab != lead && (tab.Activity is null || tab.Activity.HasActiveDownloads)))
        {
            LorrolixMessageBox.Show(this, "A selected tab has an active download. Finish it before moving the selection.", "Lorrolix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Merging into a private window is silently skipped when any selected tab is not private.
        if (mergeTarget is { Window.IsPrivateWindow: true } && batch.Any(tab => !tab.IsPrivate)) return;
        await TransferTabToWindowAsync(lead, mergeTarget, screenPoint, gripX, input, batch.All(tab => tab.IsPrivate));
        // The destination is whichever other window now contains the lead. If the lead did not
        // move, nothing else is transferred.
        var destination = application.BrowserWindows.FirstOrDefault(window => window != this && window.tabs.Contains(lead));
        if (destination is null || destination.closed) return;
        // Batch tabs that come after the lead are inserted before this anchor. The anchor is the
        // drop target's BeforeTab or, failing that, the first non-batch tab after the lead with
        // the same lane and pin state.
        BrowserTab? destinationAnchor = mergeTarget?.BeforeTab
            ?? destination.tabs.Skip(destination.tabs.IndexOf(lead) + 1).FirstOrDefault(tab =>
                batch.Contains(tab) is false && tab.IsVertical == lead.IsVertical && tab.IsPinned == lead.IsPinned);
        foreach (var tab in batch.Where(tab => tab != lead))
        {
            if (closed || destination.closed || !CanUseWorkspaceTab(tab)) break;
            // Tabs that came before the lead are each inserted before the lead, and later tabs
            // before destinationAnchor, so the original relative order holds. Example: batch A, B,
            // L, C lands as A, B, L, C.
            var anchor = Array.IndexOf(batch, tab) < Array.IndexOf(batch, lead) ? lead : destinationAnchor;
            await TransferTabToWindowAsync(tab, new(destination, anchor, 0));
        }
        if (!destination.closed)
            FinishTransferredSelection(destination, batch, groups, lead);
    }

    private static void FinishTransferredSelection(
        MainWindow destination,
        BrowserTab[] order,
        Dictionary<BrowserTab, TabGroup?> originalGroups,
        BrowserTab preferredActive)
    {
        // Only tabs that actually arrived in the destination are regrouped and selected.
        var transferred = order.Where(destination.tabs.Contains).ToArray();
        var rebuilt = new Dictionary<TabGroup, TabGroup>();
        foreach (var tab in transferred)
        {
            // Ungrouped and pinned tabs keep whatever group they arrived with. Each original group
            // maps to one new group with a fresh id and the same name, so former group mates stay
            // together; that group's privacy comes from its first tab.
            if (originalGroups[tab] is not { } original || tab.IsPinned) continue;
            if (!rebuilt.TryGetValue(original, out var group))
                rebuilt[original] = group = new(Guid.NewGuid().ToString("N"), original.Name, tab.IsPrivate);
            tab.Group = group;
        }
        destination.RefreshTabGroupStrip();
        if (transferred.Any(tab => tab.IsVertical)) destination.SetVerticalSidebarOpen(true);
        // If the preferred tab did not arrive, the first transferred tab is used. When none
        // arrived, the method returns without selecting or saving.
        if (preferredActive is null || !transferred.Contains(preferredActive))
            preferredActive = transferred.FirstOrDefault()!;
        if (preferredActive is null) return;
        destination.SelectTab(preferredActive);
        foreach (var tab in transferred)
        {
            destination.selectedTabs.Add(tab);
            tab.IsMultiSelected = true;
        }
        destination.SaveSessionSnapshot();
    }

    private void ReorderSelectedTabs(BrowserTab lead, int targetIndex)
    {
        // Only selected horizontal tabs with the same pinned state as the lead move together. With
        // fewer than two, this becomes a plain single move.
        var batch = tabs.Where(tab => selectedTabs.Contains(tab) && !tab.IsVertical && tab.IsPinned == lead.IsPinned && CanUseWorkspaceTab(tab)).ToArray();
        if (batch.Length < 2) { tabs.Move(tabs.IndexOf(lead), targetIndex); return; }
        foreach (var tab in batch) tab.Group = null;
        int oldIndex = tabs.IndexOf(lead);
        // fullGap is the slot in the full list where the lead lands; moving right adds one because
        // Move's targetIndex counts after the lead's removal. Subtracting the batch tabs in front
        // of that slot turns it into an index in the remaining list.
        int fullGap = targetIndex + (targetIndex >= oldIndex ? 1 : 0);
        int desiredGap = fullGap - batch.Count(tab => tabs.IndexOf(tab) < fullGap);
        var remaining = tabs.Where(tab => !batch.Contains(tab)).ToList();
        int pinnedLimit = remaining.Count(tab => !tab.IsVertical && tab.IsPinned);
        int laneLimit = remaining.Count(tab => !tab.IsVertical);
        // Example with no pinned tabs: tabs A, B, C, D, E, batch B, C, lead at 1, target 3. This
        // gives fullGap 4 and desiredGap 4 - 2 = 2; remaining A, D, E becomes A, D, B, C, E. The
        // clamp keeps a pinned batch within the pinned run and an unpinned batch between the
        // pinned run and the end of the horizontal tabs.
        desiredGap = Math.Clamp(
            desiredGap,
            lead.IsPinned ? 0 : pinnedLimit,
            lead.IsPinned ? pinnedLimit : laneLimit);
        remaining.InsertRange(desiredGap, batch);
        // Each pass fixes position i, and earlier positions already match, so one forward pass
        // reaches the target order.
        for (int i = 0; i < remaining.Count; i++)
            if (tabs[i] != remaining[i]) tabs.Move(tabs.IndexOf(remaining[i]), i);
        RefreshTabGroupStrip();
    }

    public bool IsPrivateWindow { get; }
    internal bool IsShellClosed => closed;

    private string WindowTitle(BrowserTab tab) =>
        DescribeTab(tab, 0).Title + (IsPrivateWindow ? " — Lorrolix (Private window)" : " — Lorrolix")
        + (ProfilePaths.IsDefault ? string.Empty : $" - {ProfilePaths.CurrentDisplayName}");

    /// <summary>
    /// Private, burning, transferring, failed-burn and reader tabs are not saved. Error pages are
    /// saved under the failed address when one is known, and settings and start pages under their
    /// canonical internal address. The last value is 1 for the left split pane, 2 for the right,
    /// and 0 otherwise.
    /// </summary>
    internal IEnumerable<SavedTab> ExportSessionTabs() => tabs
        .Where(t => !t.IsPrivate && !t.IsBurning && !t.IsTransferring && t.BurnError is null && !IsReaderPage(t.Address))
        .Select(t => new SavedTab(
            IsErrorPage(t.Address) && t.FailedAddress is not null ? t.FailedAddress
                : IsSettingsPage(t.Address) ? "lorrolix://settings"
                : IsStartPage(t.Address) ? "lorrolix://start"
                : t.Address,
            t.Session.SessionId, t.IsPinned, t.KeepAwake,
            t.Group?.Id, t.Group?.Name, t.Group?.IsCollapsed ?? false, t.IsVertical, t == activeTab,
            t == splitLeft ? 1 : t == splitRight ? 2 : 0));

    internal void OpenExternalAddress(string url)
    {
        // Ignored while browsing data is being cleared or after the window has closed. Otherwise
        // it also leaves fullscreen.
        if (clearingBrowsingData || closed) return;
        AddTab(url, true);
        if (isFullscreen) ChangeFullscreen(false);
    }

    internal void OpenTaskbarDestination(string url)
    {
        if (clearingBrowsingData || closed) return;
        AddTab(TaskbarStore.NormalizeUrl(url), true);
        if (isFullscreen) ChangeFullscreen(false);
    }

    internal void OpenTaskbarSettings() => OpenSettingsTab("taskbar");

    internal void OpenTaskbarNewTab()
    {
        if (clearingBrowsingData || closed) return;
        NewTab();
        if (isFullscreen) ChangeFullscreen(false);
    }

    internal void CompleteBrowsingPurge()
    {
        // The close is queued on the dispatcher only when closeAfterPurge is set.
        if (closeAfterPurge) QueueUi(Close, DispatcherPriority.Normal);
    }

    internal void RefreshTaskbarStatus() => TaskbarStoreChanged();

    private void RecordTaskbarVisit(BrowserTab tab, ChromiumWebBrowser browser, string url, int status)
    {
        // Reports for an address the browser has already left are ignored.
        if (!SamePresentationAddress(browser.Address, url)) return;
        // Holds the last address that loaded with a 2xx or 3xx status, and is null after a failed
        // load. RecordTaskbarClosed records a tab only while this still matches the tab's address.
        tab.TaskbarDocumentAddress = status is >= 200 and < 400 ? url : null;
        if (tab.IsPrivate || tab.IsBurning || clearingBrowsingData
            || !settings.Current.ShowTaskbarHistory || status is < 200 or >= 400
            || !SamePresentationAddress(browser.Address, url)) return;
        try { url = TaskbarStore.NormalizeUrl(url); }
        catch (ArgumentException) { return; }
        try
        {
            // A suppressed address is consumed by the next recorded visit. If that visit matches
            // it, nothing is written to history.
            var previousHistorySuppression = tab.HistorySuppressedAddress;
            if (previousHistorySuppression is not null)
            {
                tab.HistorySuppressedAddress = null;
                if (SamePresentationAddress(previousHistorySuppression, url)) return;
            }
            services.Taskbar.RecordVisit(url, browser.Title, tab.Session.SessionId);
            taskbarRecordError = null;
        }
        catch (Exception ex) when (TaskbarStore.IsStorageFailure(ex))
        {
            // Browsing must never stall on failed archival.
            taskbarRecordError = $"Taskbar history could not be saved. {ex.Message}";
        }
    }

    private void RecordTaskbarClosed(IEnumerable<BrowserTab> entries)
    {
        if (clearingBrowsingData || !settings.Current.ShowTaskbarHistory) return;
        // Tabs whose current address is not the last successfully loaded document are skipped, as
        // are addresses that NormalizeUrl rejects. RecordClosed is still called with an empty
        // list.
        List<TaskbarClosed> closedEntries = [];
        foreach (var tab in entries.Where(tab =>
                     tab is { IsPrivate: false, IsBurning: false, BurnError: null }))
        {
            if (tab.TaskbarDocumentAddress is null
                || !SamePresentationAddress(tab.TaskbarDocumentAddress, tab.Address)) continue;
            try
            {
                var address = TaskbarStore.NormalizeUrl(tab.Address);
                closedEntries.Add(new TaskbarClosed(
                    Guid.NewGuid().ToString("N"), address,
                    TaskbarStore.CleanTitle(tab.Title, address), tab.Session.SessionId,
                    DateTimeOffset.UtcNow));
            }
            catch (ArgumentException) { }
        }
        try
        {
            services.Taskbar.RecordClosed(closedEntries);
            taskbarRecordError = null;
        }
        catch (Exception ex) when (TaskbarStore.IsStorageFailure(ex))
        {
            taskbarRecordError = $"Recently closed tabs could not be saved. {ex.Message}";
        }
    }

    private void TaskbarStoreChanged()
    {
        // Refreshes are coalesced: while one is pending, further changes are ignored. The callback
        // clears the field first, so a change arriving during the refresh schedules another.
        if (closed || taskbarSettingsRefresh is { Status: DispatcherOperationStatus.Pending })
            return;
        taskbarSettingsRefresh = Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            () =>
            {
                taskbarSettingsRefresh = null;
                if (closed) return;
                // Only tabs showing a settings document receive the new snapshot that includes the
                // taskbar data.
                foreach (var tab in tabs.ToArray())
                    if (tab.SettingsDocumentId is not null)
                        SendSettingsSnapshot(tab, "", includeTaskbar: true);
            });
    }

    private void InitializeSharedUserData()
    {
        PageNotesTrayButton.Click += PageNotesTrayClicked;
        NotesBox.Text = services.Notes;
        // Only user modification writes, and apply is guarded, so both paths
        // converge without an echo loop: another window's edit of equal text
        // reasserts nothing here.
        NotesBox.TextChanged += SharedNotesEdited;
        services.NotesChanged += ApplySharedNotes;
        services.BookmarksChanged += SharedBookmarksChanged;
    }

    private void SharedNotesEdited(object sender, TextChangedEventArgs e)
    {
        // Edits made while ApplySharedNotes is writing the box are not sent back to the shared
        // store.
        if (!updatingSharedNotes) services.SetNotes(NotesBox.Text);
    }

    private void ApplySharedNotes()
    {
        // Equal text is not reassigned, so the caret and undo history stay untouched.
        if (closed || NotesBox.Text == services.Notes) return;
        updatingSharedNotes = true;
        try { NotesBox.Text = services.Notes; }
        finally { updatingSharedNotes = false; }
    }

    private void SharedBookmarksChanged()
    {
        if (closed) return;
        UpdateBookmarkIndicator();
        RefreshBookmarksBar();
        BookmarkUiChanged?.Invoke();
    }

    private void DisposeSharedUserData()
    {
        // Mirrors InitializeSharedUserData, so the shared services keep no reference to this
        // window.
        PageNotesTrayButton.Click -= PageNotesTrayClicked;
        NotesBox.TextChanged -= SharedNotesEdited;
        services.NotesChanged -= ApplySharedNotes;
        services.BookmarksChanged -= SharedBookmarksChanged;
    }

    private void PageNotesTrayClicked(object sender, RoutedEventArgs e) => OpenPageNotes();

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        RoundWindowCorners(handle);
        try
        {
            ShortcutIdentity.SetWindowAppId(handle, TaskbarJumpList.CurrentAppId);
            // The flag records success, so WM_DESTROY clears only an app id this window set.
            ownsTaskbarWindowIdentity = true;
        }
        catch (Exception ex) when (ex is COMException or ArgumentException)
        {
            CrashLog.Write("Taskbar window identity unavailable", ex);
        }
        // The HwndSource is the formal OS-lifetime boundary; attaching the
        // hook callback to it releases that callback if the source is disposed
        // while the shell-owned window handle still exists.
        taskbarWindowSource = System.Windows.Interop.HwndSource.FromHwnd(handle);
        if (taskbarWindowSource is null) return;
        taskbarButtonCreatedMessage = RegisterTaskbarWindowMessage("TaskbarButtonCreated");
        // A result of zero means registration failed. That is logged, but the hook is still
        // attached for the other messages it handles.
        if (taskbarButtonCreatedMessage == 0)
            CrashLog.Write("Taskbar recreation notification unavailable",
                new Win32Exception(Marshal.GetLastWin32Error()));
        taskbarWindowSource.AddHook(TaskbarWindowMessage);
        taskbarWindowSource.Disposed += TaskbarWindowSourceDisposed;
        QueueTaskbarReconnect();
    }

    private IntPtr TaskbarWindowMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The low four bits of wParam are reserved by the system for WM_SYSCOMMAND, so the value
        // is masked before it is compared. Maximize and restore reset the covered state, thaw the
        // window and notify the memory cap; minimize only resets and thaws.
        if (message == 0x0112 /* WM_SYSCOMMAND */ && ((int)wParam & 0xfff0) is 0xf030 or 0xf120 /* SC_MAXIMIZE, SC_RESTORE */)
        {
            coveredSince = null;
            ThawCovered();
            ElasticMemoryCap.WindowRestoring();
        }
        if (message == 0x0112 /* WM_SYSCOMMAND */ && ((int)wParam & 0xfff0) == 0xf020 /* SC_MINIMIZE */)
        {
            coveredSince = null;
            ThawCovered();
        }
        if (taskbarButtonCreatedMessage != 0 && message == (int)taskbarButtonCreatedMessage)
        {
            QueueTaskbarReconnect();
        }
        else if (message == 0x0002 /* WM_DESTROY */ && ownsTaskbarWindowIdentity)
        {
            ownsTaskbarWindowIdentity = false;
            try { ShortcutIdentity.ClearWindowAppId(handle); }
            catch (Exception ex) when (ex is COMException or ArgumentException)
            { CrashLog.Write("Taskbar window identity release unavailable", ex); }
        }
        // Returning zero without setting handled lets WPF process every message normally.
        return IntPtr.Zero;
    }

    private void QueueTaskbarReconnect()
    {
        // The recreation notification can arrive through native callback
        // context. Coalesce it, then let Taskbar own the actual button replay.
        if (taskbarReconnectQueued || IsShellClosed || Dispatcher.HasShutdownStarted) return;
        // The flag is set before posting and cleared first in the callback, so later notifications
        // schedule a fresh replay.
        taskbarReconnectQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            taskbarReconnectQueued = false;
            if (!IsShellClosed && !Dispatcher.HasShutdownStarted)
            {
                try
                {
                    // Reads the app id back and logs it for diagnosis; only COMException is caught
                    // here.
                    var appId = ShortcutIdentity.ReadWindowAppId(
                        new System.Windows.Interop.WindowInteropHelper(this).Handle);
                    CrashLog.Write("Taskbar window identity", null, "windowAppID=" + appId);
                }
                catch (COMException ex) { CrashLog.Write("Taskbar window identity inspection unavailable", ex); }
                application.Taskbar?.RefreshAfterTaskbarCreated();
            }
        });
    }

    private void TaskbarWindowSourceDisposed(object? sender, EventArgs e)
    {
        // Unsubscribes and drops the reference, so no later code hooks or reads a disposed source.
        if (taskbarWindowSource is not null)
            taskbarWindowSource.Disposed -= TaskbarWindowSourceDisposed;
        taskbarWindowSource = null;
    }

    private static void RoundWindowCorners(nint handle)
    {
        // Windows 11 rounds the uncomposited window. Older systems ignore this.
        try
        {
            int value = DwmCornerRound;
            // A missing DWM library or entry point is swallowed, leaving square corners.
            DwmSetWindowAttribute(handle, DwmWindowCornerPreferenceAttribute, ref value, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    /// <summary>
    /// Toolbar customization is disallowed in private windows and while a private tab is active. It
    /// is allowed when there is no active tab.
    /// </summary>
    private bool CanCustomizeToolbar => !IsPrivateWindow && activeTab?.IsPrivate != true;
}
