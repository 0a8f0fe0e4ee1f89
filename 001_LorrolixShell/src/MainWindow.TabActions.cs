/*
 * Handles dragging tab headers in a browser window's tab strip, and moving tabs between windows.
 * ContinueTabDrag runs on each mouse move and picks one of three paths: a live reorder preview
 * inside the strip, dragging the whole window when only one tab is open, or tearing the tab off
 * into a transfer. EndTabDrag runs on release and turns the pointer position into a new index or a
 * move to the vertical sidebar. Both rely on CancelTabDrag to reset the shared drag fields
 * (draggedTab, dragCapture, dragVisual, dragTranslation, tabDragStarted). TransferTabToWindowAsync
 * records the page's scroll position, closes the source browser, and lets the receiver's
 * AdoptTransferredTab build a new browser on the same session; RecoverTabAfterTransferAsync
 * rebuilds the browser in place when a move fails. The file also runs a timer that freezes idle
 * background tabs and coalesces group-strip refreshes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// Mouse-move handler. draggedTab, dragStart, dragGripX and dragScrollOffset must already be
    /// set when the drag begins; when no tab is being dragged the move is ignored.
    /// </summary>
    private async void ContinueTabDrag(object sender, MouseEventArgs e)
    {
        if (draggedTab is not { } tab)
        {
            return;
        }

        // A released button, a closing window, data clearing, or the tab leaving the list mid-drag
        // all abort the drag and clear its state.
        if (e.LeftButton != MouseButtonState.Pressed || closed || clearingBrowsingData || !tabs.Contains(tab))
        {
            CancelTabDrag();
            return;
        }

        var position = e.GetPosition(TabStrip);
        // Movement below the system drag threshold on both axes still counts as a click, so
        // tabDragStarted stays false and EndTabDrag will just select the tab.
        if (Math.Abs(position.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // When the guard refuses, the drag is dropped and the move is consumed, so nothing else
        // reacts to it.
        if (!GuardModsIntent(() => { }))
        {
            CancelTabDrag();
            e.Handled = true;
            return;
        }

        // Over the workspace drag area the drag counts as started but no header is lifted;
        // EndTabDrag then cancels it there without reordering.
        if (IsInsideWorkspaceDragArea(TabStrip.PointToScreen(position)))
        {
            tabDragStarted = true;
            e.Handled = true;
            return;
        }

        var pointer = TabStrip.PointToScreen(position);
        var grip = dragGripX;
        // With a single tab there is nothing to split off, so the window itself follows the
        // pointer. Pointer and grip are read before CancelTabDrag runs; if the release lands on
        // another window, the tab selection is handed to that target.
        if (tabs.Count == 1)
        {
            using var input = new TabDragInput();
            CancelTabDrag();
            var transferred = MoveWindowFromTab(pointer, grip, tab, input);
            input.Dispose();
            e.Handled = true;
            if (transferred.Target is { } mergeTarget)
            {
                await TransferTabSelectionAsync(tab, mergeTarget);
            }

            return;
        }

        // The in-strip preview continues within a margin of 18 units above and below the strip and
        // 24 to either side of the layout. For example, with a strip 32 high, Y values from -18 to
        // 50 keep the preview.
        if (position.Y >= -18
            && position.Y <= TabStrip.ActualHeight + 18
            && position.X >= -24
            && position.X <= TabStripLayout.ActualWidth + 24)
        {
            // On the first move past the threshold the header is lifted: it gets its own
            // TranslateTransform, z-index 1 so it draws over its neighbours, and open popups are
            // closed.
            if (dragVisual is null
                && TabHeaders.ItemContainerGenerator.ContainerFromItem(tab) is FrameworkElement header)
            {
                dragVisual = header;
                dragTranslation = new TranslateTransform();
                header.SetCurrentValue(UIElement.RenderTransformProperty, dragTranslation);
                Panel.SetZIndex(header, 1);
                CloseAllPopups();
            }

            tabDragStarted = true;
            if (dragTranslation is not null)
            {
                // The offset is pointer travel plus the scroll change since the drag began, so the
                // header stays under the pointer while the strip auto-scrolls. For example,
                // dragStart.X 100, pointer 160, scroll 40 against 20 at start gives 60 + 20 = 80.
                dragTranslation.X = position.X - dragStart.X
                    + TabScroll.HorizontalOffset - dragScrollOffset;
            }

            var descriptor = DescribeTabDrop(tab, TabStrip.PointToScreen(position));
            if (descriptor is not null)
            {
                ShowTabDropMarker(descriptor);
            }
            else
            {
                HideTabDropMarker();
            }

            // Within 28 units of either viewport edge the strip scrolls 12 units per move toward
            // that edge; the left scroll is clamped at 0.
            var edge = e.GetPosition(TabScroll);
            if (edge.X < 28)
            {
                TabScroll.ScrollToHorizontalOffset(Math.Max(0, TabScroll.HorizontalOffset - 12));
            }
            else if (edge.X > TabScroll.ViewportWidth - 28)
            {
                TabScroll.ScrollToHorizontalOffset(TabScroll.HorizontalOffset + 12);
            }

            e.Handled = true;
            return;
        }

        // Beyond the margin the tab is torn off. The point and grip are read before the drag state
        // is cleared, and the window holds mouse capture for the whole awaited transfer; the
        // finally block releases it even if the transfer throws.
        var draggedPoint = TabStrip.PointToScreen(position);
        var draggedGrip = dragGripX;
        using var transferInput = new TabDragInput();
        CancelTabDrag();
        e.Handled = true;
        CaptureMouse();
        try
        {
            await TransferTabSelectionAsync(tab, null, draggedPoint, draggedGrip, transferInput);
        }
        finally
        {
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
        }
    }

    /// <summary>
    /// Mouse-up handler. Without a started drag this was a click, so only this tab becomes
    /// selected.
    /// </summary>
    private void EndTabDrag(object sender, MouseButtonEventArgs e)
    {
        if (draggedTab is not { } tab)
        {
            return;
        }

        if (!tabDragStarted)
        {
            SetSingleTabSelection(tab);
        }

        // A drop over the vertical sidebar moves every entry from TabActionTargets into the
        // vertical list instead of reordering.
        if (tabDragStarted && IsOverVerticalSidebar(TabStrip.PointToScreen(e.GetPosition(TabStrip))))
        {
            CancelTabDrag();
            foreach (var entry in TabActionTargets(tab))
            {
                MoveToVertical(entry, true);
            }

            e.Handled = true;
            return;
        }

        // A drop on the workspace drag area ends the drag with no change to order.
        if (tabDragStarted && IsInsideWorkspaceDragArea(TabStrip.PointToScreen(e.GetPosition(TabStrip))))
        {
            CancelTabDrag();
            e.Handled = true;
            return;
        }

        // Stores each realized header's left edge before the reorder, for the settle animation.
        // When the drag never started or was refused, the dictionary stays empty and the method
        // exits after cancelling.
        var centers = new Dictionary<BrowserTab, double>();
        int destination = tabs.IndexOf(tab);
        if (tabDragStarted && !closed && !clearingBrowsingData && !tab.IsBurning && destination >= 0)
        {
            var position = e.GetPosition(TabStrip);
            double center = position.X;
            foreach (var item in tabs)
            {
                if (TabHeaders.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement candidate)
                {
                    centers[item] = candidate.TranslatePoint(new Point(), TabStrip).X;
                }
            }

            // Count the entries whose headers lie left of the pointer; a group
            // is counted as a whole by the midpoint of its headers.
            int rowsBefore = 0;
            var countedGroups = new HashSet<TabGroup>();
            // Only horizontal tabs in the same pinned state as the dragged tab are counted,
            // because the destination is later clamped to that range.
            foreach (var entry in tabs.Where(
                candidate => candidate != tab
                    && !candidate.IsVertical
                    && candidate.IsPinned == tab.IsPinned))
            {
                // A grouped tab dragged on its own only counts its own group mates, since it
                // cannot leave its group.
                if (tab.Group is not null && selectedTabs.Count < 2)
                {
                    if (entry.Group == tab.Group && HeaderMidpoint(entry) < center)
                    {
                        rowsBefore++;
                    }
                    continue;
                }

                // Other groups count as a block. Their span runs from the group header's left edge
                // to the farthest member's right edge. If the midpoint lies left of the pointer,
                // all members except the dragged tab are added. For example, a span of 200 to 400
                // has midpoint 300, so a pointer at 350 adds the members.
                if (entry.Group is { } group)
                {
                    if (countedGroups.Add(group))
                    {
                        var members = tabs.Where(member => member.Group == group).ToArray();
                        if (TabHeaders.ItemContainerGenerator.ContainerFromItem(group)
                            is FrameworkElement groupHeader)
                        {
                            var start = groupHeader.TranslatePoint(new Point(), TabStrip).X;
                            var end = start + groupHeader.ActualWidth;
                            foreach (var member in members)
                            {
                                if (TabHeaders.ItemContainerGenerator.ContainerFromItem(member) is FrameworkElement memberHeader)
                                {
                                    end = Math.Max(end, memberHeader.TranslatePoint(new Point(), TabStrip).X
                                        + memberHeader.ActualWidth);
                                }
                            }

                            if ((start + end) / 2 < center)
                            {
                                rowsBefore += members.Count(member => !ReferenceEquals(member, tab));
                            }
                        }
                    }
                }
                else if (HeaderMidpoint(entry) < center)
                {
                    rowsBefore++;
                }
            }

            // A grouped tab stays inside its group; other tabs stay inside
            // their pinned or unpinned range.
            var currentGroup = tab.Group;
            // Range bounds: for a lone grouped tab, the first member's index up to that index plus
            // the member count minus one, which assumes members sit next to each other. Pinned
            // tabs get 0 to pinnedCount-1; unpinned tabs get pinnedCount to horizontalCount-1,
            // both ignoring vertical tabs.
            int groupStart = currentGroup is not null && selectedTabs.Count < 2
                ? tabs.IndexOf(tabs.First(candidate => candidate.Group == currentGroup))
                : tab.IsPinned ? 0 : tabs.Count(candidate => candidate.IsPinned && !candidate.IsVertical);
            int groupEnd = currentGroup is not null && selectedTabs.Count < 2
                ? groupStart + tabs.Count(candidate => candidate.Group == currentGroup) - 1
                : tab.IsPinned
                    ? tabs.Count(candidate => candidate.IsPinned && !candidate.IsVertical) - 1
                    : tabs.Count(candidate => !candidate.IsVertical) - 1;
            // For example, with 3 pinned tabs and rowsBefore 2, an unpinned tab lands at index 5,
            // clamped into its range.
            destination = Math.Clamp(groupStart + rowsBefore, groupStart, groupEnd);
        }

        // Cancelling first resets the lifted header's transform, so the positions measured
        // afterwards are real layout positions.
        CancelTabDrag();
        if (centers.Count == 0)
        {
            e.Handled = true;
            return;
        }

        int currentIndex = tabs.IndexOf(tab);
        // With more than one selected tab, ReorderSelectedTabs runs even when the index is
        // unchanged, so the other selected tabs are still passed to it.
        if (currentIndex >= 0 && (currentIndex != destination || selectedTabs.Count > 1))
        {
            ReorderSelectedTabs(tab, destination);
            SaveSessionSnapshot();
        }

        // Animate each header from its old position to its new one.
        TabHeaders.UpdateLayout();
        // Positions are read after the forced layout pass. Each header gets its old left edge
        // minus its new one, for example 120 - 200 = -80. Burning tabs and headers with no
        // recorded edge are skipped.
        foreach (var item in tabs)
        {
            if (!item.IsBurning && centers.TryGetValue(item, out var before)
                && TabHeaders.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement header)
            {
                ShellMotion.SettleHeader(header, before - header.TranslatePoint(new Point(), TabStrip).X);
            }
        }

        e.Handled = true;
    }

    /// <summary>
    /// Horizontal centre of a header in strip coordinates. An unrealized container yields positive
    /// infinity, so that entry is never counted as left of the pointer.
    /// </summary>
    private double HeaderMidpoint(object entry)
    {
        if (TabHeaders.ItemContainerGenerator.ContainerFromItem(entry) is not FrameworkElement header)
        {
            return double.PositiveInfinity;
        }

        return header.TranslatePoint(new Point(), TabStrip).X + header.ActualWidth / 2;
    }

    /// <summary>
    /// Losing mouse capture ends the drag, so no header is left lifted or translated.
    /// </summary>
    private void TabDragCaptureLost(object sender, MouseEventArgs e)
    {
        CancelTabDrag();
    }

    /// <summary>
    /// Can safely run more than once. Capture is copied to a local and released last, so if the
    /// release re-enters this method through a capture-lost handler, the fields are already
    /// cleared.
    /// </summary>
    private void CancelTabDrag()
    {
        HideTabDropMarker();
        var capture = dragCapture;
        draggedTab = null;
        dragCapture = null;
        tabDragStarted = false;
        if (dragVisual is not null)
        {
            dragVisual.SetCurrentValue(UIElement.RenderTransformProperty, Transform.Identity);
            Panel.SetZIndex(dragVisual, 0);
        }

        dragVisual = null;
        dragTranslation = null;
        if (capture?.IsMouseCaptured == true)
        {
            capture.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Moves this window so the tab header sits under the pointer, then hands off to a native
    /// caption drag. Returns Cancelled, or a result whose Target is a drop target found at the
    /// release point. windowStateChanging is raised only while the window is restored and
    /// positioned, and the finally block clears it even on failure.
    /// </summary>
    private TabWindowDrop MoveWindowFromTab(
        Point screenPoint,
        double gripX,
        BrowserTab tab,
        TabDragInput input,
        bool allowPrivateReceiver = true)
    {
        if (closed || windowStateChanging || input.IsCancelled)
        {
            return new TabWindowDrop(Cancelled: true);
        }

        CloseAllPopups();
        if (isFullscreen)
        {
            ChangeFullscreen(false);
        }

        windowStateChanging = true;
        NativeWindowBounds.WindowPlacement previousPlacement;
        try
        {
            // The placement is captured before a maximized window is restored, so a cancelled drag
            // can put the window back as it was.
            previousPlacement = NativeWindowBounds.CapturePlacement(
                new WindowInteropHelper(this).Handle);
            if (WindowState == WindowState.Maximized)
            {
                SystemCommands.RestoreWindow(this);
            }

            var handle = new WindowInteropHelper(this).Handle;
            var dpi = VisualTreeHelper.GetDpi(this);
            // The grip is at least 12 units and, like the fixed 18-unit vertical grip, is
            // converted to device pixels. For example, grip 40 at 150% scaling gives 60 by 27
            // pixels.
            NativeWindowBounds.PositionUnderPointer(
                handle,
                screenPoint,
                Math.Max(12, gripX) * dpi.DpiScaleX,
                18 * dpi.DpiScaleY);
        }
        catch (Exception error)
        {
            CrashLog.Write("Tab window positioning failed", error);
            return new TabWindowDrop(Cancelled: true);
        }
        finally
        {
            windowStateChanging = false;
        }

        // The preview hooks this window's message loop for the whole drag; the finally block hides
        // its marker and removes the hook.
        var preview = new TabDropPreview { owner = this, tab = tab, screenPoint = screenPoint, allowPrivateReceiver = allowPrivateReceiver };
        var handleValue = new WindowInteropHelper(this).Handle;
        var source = HwndSource.FromHwnd(handleValue);
        try
        {
            source?.AddHook(preview.WndProc);
            // The caption drag starts only while the button is still down and no release has been
            // recorded.
            if (input.ReleasedAt is null && NativeWindowBounds.IsLeftButtonDown)
            {
                NativeWindowBounds.BeginCaptionDrag(handleValue, screenPoint);
            }

            // If the button is still held with no recorded release afterwards, or the input was
            // cancelled, the drag counts as cancelled and the saved placement is restored unless
            // the window has closed.
            if (input.IsCancelled || closed || (!input.ReleasedAt.HasValue && NativeWindowBounds.IsLeftButtonDown))
            {
                if (!closed)
                {
                    NativeWindowBounds.RestorePlacement(handleValue, previousPlacement);
                }

                return new TabWindowDrop(Cancelled: true);
            }

            // A merge target is searched only when the input allows merging and a release point
            // exists. Otherwise the result is not cancelled but has no target, and the window
            // stays where it was dropped.
            var releaseAt = input.CanMerge ? input.ReleasedAt : null;
            return new TabWindowDrop(
                false,
                releaseAt is { } release ? FindTabDropTarget(tab, release, allowPrivateReceiver) : null);
        }
        catch (Exception error)
        {
            CrashLog.Write("Tab window drag failed", error);
            return new TabWindowDrop(Cancelled: true);
        }
        finally
        {
            preview.preview?.Window.HideTabDropMarker();
            if (source is not null && !source.IsDisposed)
            {
                source.RemoveHook(preview.WndProc);
            }
        }
    }

    /// <summary>
    /// Moves a tab into mergeTarget's window or, when that is null, into a newly created detached
    /// window. Without a target at least two tabs are needed. Windows that are closing, purging, or
    /// already receiving a tab are refused silently.
    /// </summary>
    private async Task TransferTabToWindowAsync(
        BrowserTab tab,
        TabDropTarget? mergeTarget = null,
        Point screenPoint = default,
        double gripX = 0,
        TabDragInput? input = null,
        bool? detachedWindowPrivate = null)
    {
        if (closed
            || clearingBrowsingData
            || application.IsClearingBrowsingData
            || !tabs.Contains(tab)
            || (mergeTarget is null && tabs.Count < 2)
            || receivingTab
            || closeAfterPurge
            || tab.IsBurning
            || tab.IsTransferring
            || tab.BurnError is not null
            || tab.BrowserClosing
            || (mergeTarget is not null && !mergeTarget.Window.CanReceiveTab(tab)))
        {
            return;
        }

        var activity = tab.Activity;
        // TryBeginTransfer must succeed; it is paired with EndTransfer in the finally block, which
        // runs on every path after this point.
        if (activity is null || !activity.TryBeginTransfer())
        {
            LorrolixMessageBox.Show(
                this,
                "Wait for this tab's download to finish before moving it to another"
                    + " window.",
                "Lorrolix",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // IsTransferring is set before the first await, so the freeze timer and other transfers
        // skip this tab. receivingTab on the destination is what AdoptTransferredTab requires, and
        // it blocks that window from starting its own transfer.
        tab.IsTransferring = true;
        RemoveTabFromWorkspace(tab);
        var destination = mergeTarget?.Window;
        MainWindow? temporaryWindow = null;
        if (destination is not null)
        {
            destination.receivingTab = true;
        }

        bool moved = false;
        // Group, index and selection are kept so a failed move can be rolled back.
        var originalGroup = tab.Group;
        var originalIndex = tabs.IndexOf(tab);
        var wasSelected = activeTab == tab;
        try
        {
            CloseAllPopups();
            RelockSettingsHistory(tab);
            // The scroll capture starts now. With a known target it is awaited at once; for a
            // detached window it runs while the window follows the pointer.
            var transferState = CaptureTransferStateAsync(tab);
            if (destination is not null)
            {
                await transferState;
            }

            if (closed || clearingBrowsingData || closeAfterPurge || !tabs.Contains(tab)
                || input?.IsCancelled == true || (destination is not null
                    && (destination.closed || destination.closeAfterPurge)))
            {
                return;
            }

            // A replaced activity or a newly started download makes the move throw, so the catch
            // block recovers the tab.
            if (!ReferenceEquals(tab.Activity, activity) || activity.HasActiveDownloads)
            {
                throw new InvalidOperationException(
                    "A download started while the tab was being prepared. Wait for it to finish.");
            }

            // Another usable tab is selected before this one leaves. If other tabs exist but none
            // qualifies, the move is abandoned; a sole tab can leave with nothing selected behind
            // it.
            var replacement = tabs.FirstOrDefault(entry =>
                entry != tab
                && !entry.IsBurning
                && !entry.IsTransferring
                && entry.BurnError is null
                && (!entry.BrowserClosing || entry.IsDormant));

            if (tabs.Count > 1 && replacement is null)
            {
                return;
            }

            if (replacement is not null)
            {
                SelectTab(replacement);
            }

            if (destination is null)
            {
                // The detached window's private mode defaults to the tab's. Its size copies the
                // source's restore bounds, clamped to 720–1100 by 480–760; for example, a width of
                // 1400 becomes 1100.
                temporaryWindow = application.CreateDetachedBrowserWindow(
                    detachedWindowPrivate ?? tab.IsPrivate);
                if (temporaryWindow is null)
                {
                    return;
                }

                destination = temporaryWindow;
                destination.Width = Math.Clamp(RestoreBounds.IsEmpty ? Width : RestoreBounds.Width, 720, 1100);
                destination.Height = Math.Clamp(RestoreBounds.IsEmpty ? Height : RestoreBounds.Height, 480, 760);
                destination.tabStripEntries.Add(tab);
                destination.Title = WindowTitle(tab);
                destination.AddressBar.Text = IsStartPage(tab.Address) ? string.Empty : tab.Address;
            }

            if (activity.HasActiveDownloads)
            {
                throw new InvalidOperationException(
                    "Wait for this tab's download to finish before moving it.");
            }

            // Capture is released so the native drag of the new window receives the mouse. If the
            // drop lands on a window, that window becomes the destination; dropping back on this
            // window does not flag it as receiving.
            if (temporaryWindow is not null)
            {
                if (IsMouseCaptured)
                {
                    ReleaseMouseCapture();
                }

                // Use the release point captured by TabDragInput when there is
                // one; the grip stays under the pointer.
                var transferred = temporaryWindow.MoveWindowFromTab(
                    input?.ReleasedAt ?? NativeWindowBounds.CurrentPointer(screenPoint),
                    gripX,
                    tab,
                    input!,
                    allowPrivateReceiver: detachedWindowPrivate != false);
                input?.Dispose();
                if (transferred.Cancelled)
                {
                    return;
                }

                mergeTarget = transferred.Target;
                if (mergeTarget is not null)
                {
                    destination = mergeTarget.Window;
                    if (!ReferenceEquals(destination, this))
                    {
                        destination.receivingTab = true;
                    }
                }
            }

            // Wait for the scroll capture before the source browser is disposed.
            await transferState;
            // Stops if either window closed or the tab left this window during the wait.
            if (closed || destination.closed || !tabs.Contains(tab))
            {
                return;
            }

            // The browser is disposed without deferral. Waiting for all browsers to close throws a
            // TimeoutException after 20 seconds, which the catch block handles as a failed move.
            DisposeTabBrowser(tab, defer: false);
            await tab.AllBrowsersClosed.WaitAsync(TimeSpan.FromSeconds(20));
            if (closed || destination.closed || closeAfterPurge || destination.closeAfterPurge)
            {
                throw new InvalidOperationException("A browser window was closed during the move.");
            }

            if (ReferenceEquals(destination, this))
            {
                // Dropped back onto this window: the tab gets a fresh browser in place.
                await RecoverTabAfterTransferAsync(tab, tab.Browser);
                return;
            }

            // The document is no longer reachable from either window; only now
            // release its session ownership and transfer the browser container.
            BrowserHost.Children.Remove(tab.Container);
            // The tab leaves this window's list and host before adoption, so it is never shown in
            // two windows at once.
            tabs.Remove(tab);
            if (activeTab == tab)
            {
                activeTab = null;
            }

            tab.Container.Visibility = Visibility.Collapsed;
            if (originalGroup is not null)
            {
                // Group IDs are scoped to the window, so the tab gets a new group
                // of the same name in the receiver.
                tab.Group = new TabGroup(Guid.NewGuid().ToString("N"), originalGroup.Name, tab.IsPrivate);
            }

            // If adoption fails, the group, list position (capped at the current count) and
            // container are restored, and the rethrow lets the outer catch recover the browser.
            try
            {
                destination.AdoptTransferredTab(tab, mergeTarget?.BeforeTab);
            }
            catch
            {
                tab.Group = originalGroup;
                if (!tabs.Contains(tab))
                {
                    tabs.Insert(Math.Min(originalIndex, tabs.Count), tab);
                }

                if (!BrowserHost.Children.Contains(tab.Container))
                {
                    BrowserHost.Children.Add(tab.Container);
                }

                throw;
            }

            // The session is released only after a successful adoption, because the receiver has
            // already added it to its own owned sessions.
            ownedSessions.Remove(tab.Session);
            moved = true;
        }
        catch (Exception error)
        {
            CrashLog.Write("Tab transfer failed", error);
            // Recovery only runs when the tab never left; it is started without awaiting, and its
            // own catch logs failures.
            if (!moved && tabs.Contains(tab))
            {
                // Give the tab a new browser in this window once the old one has closed.
                _ = RecoverTabAfterTransferAsync(tab, tab.Browser);
            }

            LorrolixMessageBox.Show(
                this,
                "This tab could not be moved. Its session has been kept. " + error.Message,
                "Lorrolix",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Cleanup runs whatever the outcome. On success the receiver selects, activates and
            // saves; a receiver that was flagged to close after a purge during the move is closed
            // now.
            tab.IsTransferring = false;
            activity.EndTransfer();
            if (destination is not null && !ReferenceEquals(destination, this))
            {
                destination.receivingTab = false;
                if (moved)
                {
                    destination.SelectTab(tab);
                    destination.Activate();
                    destination.SaveSessionSnapshot();
                }

                if (destination.closeAfterPurge)
                {
                    destination.Close();
                }
            }

            // The temporary window is closed unless it became the tab's final home.
            if (temporaryWindow is not null && (!moved || !ReferenceEquals(temporaryWindow, destination)))
            {
                temporaryWindow.receivingTab = false;
                temporaryWindow.Close();
            }

            if (!moved && wasSelected && tabs.Contains(tab))
            {
                SelectTab(tab);
            }

            SaveSessionSnapshot();
            // A source window left with no tabs after a successful move closes itself.
            if (moved && tabs.Count == 0)
            {
                Close();
            }

            if (closeAfterPurge && !HasBurningTabs && !clearingBrowsingData)
            {
                Close();
            }
        }
    }

    /// <summary>
    /// Only acts once the retired browser has been disposed, returning at once otherwise. It then
    /// waits for all browsers to close and checks that nothing replaced the browser in the meantime
    /// before loading the tab's address into a new browser on the same session.
    /// </summary>
    private async Task RecoverTabAfterTransferAsync(
        BrowserTab tab,
        ChromiumWebBrowser retiredBrowser)
    {
        try
        {
            if (!retiredBrowser.IsDisposed)
            {
                return;
            }

            await tab.AllBrowsersClosed;
            if (closed || !tabs.Contains(tab)
                || tab.Session.IsDisposed
                || !ReferenceEquals(tab.Browser, retiredBrowser)
                || tab.IsBurning)
            {
                return;
            }

            tab.PendingAddress = tab.Address;
            tab.ReplaceBrowser(CreateBrowser(tab.Session));
            AttachBrowser(tab, tab.Browser);
            if (ReferenceEquals(activeTab, tab) && !tab.IsTransferring)
            {
                SelectTab(tab);
            }
        }
        catch (Exception error)
        {
            CrashLog.Write("Tab transfer recovery failed", error);
        }
    }

    /// <summary>
    /// Receiving side of a move; must run on this window's dispatcher, with receivingTab set and
    /// every old browser already closed.
    /// </summary>
    private void AdoptTransferredTab(BrowserTab tab, BrowserTab? beforeTab = null)
    {
        Dispatcher.VerifyAccess();
        if (closed || !receivingTab || !tab.AllBrowsersClosed.IsCompletedSuccessfully)
        {
            throw new InvalidOperationException("The receiving window is not ready.");
        }

        var browser = CreateBrowser(tab.Session);
        try
        {
            // Per-document ids are cleared because the new browser starts a new document.
            tab.IsSelected = false;
            tab.SettingsDocumentId = null;
            tab.HistoryUnlockedDocumentId = null;
            tab.PendingAddress = tab.Address;
            tab.HistorySuppressedAddress = tab.Address;
            tab.IsDormant = false;
            tab.ReplaceBrowser(browser);
            AttachBrowser(tab, browser);
            ownedSessions.Add(tab.Session);
            // TransferredTabIndex decides the position relative to beforeTab; with null, the
            // choice is its own.
            tabs.Insert(TransferredTabIndex(tab, beforeTab), tab);
            BrowserHost.Children.Add(tab.Container);
        }
        catch
        {
            // Rolls back everything this method added, then rethrows so the source window restores
            // the tab.
            DisposeTabBrowser(tab);
            tabs.Remove(tab);
            BrowserHost.Children.Remove(tab.Container);
            ownedSessions.Remove(tab.Session);
            throw;
        }
    }

    /// <summary>
    /// Asks the page for its href and scroll offsets with a 350 ms timeout. Results are kept only
    /// if the same browser is still attached and both the tab address and the page href still match
    /// the captured address. For example, x 0 and y 1200 set RestoreScroll true; a NaN value leaves
    /// it false.
    /// </summary>
    private static async Task CaptureTransferStateAsync(BrowserTab tab)
    {
        var browser = tab.Browser;
        if (!browser.IsBrowserInitialized || browser.IsDisposed || !NativeRenderer.LorrolixCanRunScripts(browser))
        {
            return;
        }

        var address = tab.Address;
        try
        {
            var response = await NativeRenderer.LorrolixEvaluateAsync(
                browser,
                "JSON.stringify({href:location.href,x:window.scrollX,y:window.scrollY})",
                TimeSpan.FromMilliseconds(350));
            if (!response.Success || response.Result is not string json
                || !ReferenceEquals(tab.Browser, browser) || tab.Address != address)
            {
                return;
            }

            using var snapshot = System.Text.Json.JsonDocument.Parse(json);
            var root = snapshot.RootElement;
            if (root.GetProperty("href").GetString() != address)
            {
                return;
            }

            tab.ScrollX = root.GetProperty("x").GetDouble();
            tab.ScrollY = root.GetProperty("y").GetDouble();
            tab.RestoreScroll = double.IsFinite(tab.ScrollX) && double.IsFinite(tab.ScrollY);
        }
        catch (Exception error)
        {
            // A stalled renderer must not block the move.
            Trace.TraceWarning("Tab transfer scroll capture unavailable: {0}", error.GetType().Name);
        }
    }

    /// <summary>
    /// Freezing is on unless the variable equals "off" in any letter case; it is read on every
    /// access.
    /// </summary>
    private static bool TabFreezeEnabled =>
        !string.Equals(
            Environment.GetEnvironmentVariable("LORROLIX_TAB_FREEZE"),
            "off",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Creates the timer at most once per window. It checks every 5 seconds when FreezeAfter is
    /// under a minute, otherwise every minute, so a tab freezes up to one interval late; with
    /// FreezeAfter at 30 s, a tab freezes between 30 and 35 s idle.
    /// </summary>
    private void StartTabFreezeTimer()
    {
        if (!TabFreezeEnabled || freezeTimer is not null)
        {
            return;
        }

        freezeTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = FreezeAfter < TimeSpan.FromMinutes(1)
                ? TimeSpan.FromSeconds(5)
                : TimeSpan.FromMinutes(1)
        };
        freezeTimer.Tick += (_, _) => FreezeIdleTabs();
        freezeTimer.Start();
        Closed += (_, _) => freezeTimer?.Stop();
    }

    private void FreezeIdleTabs()
    {
        if (closed || clearingBrowsingData)
        {
            return;
        }

        // Iterates over a copy, so freezing cannot disturb the loop. Only initialized, idle,
        // unfrozen background tabs past FreezeAfter qualify; pinned, private, playing,
        // downloading, presented, transferring and kept-awake tabs are skipped.
        foreach (var tab in tabs.ToArray())
        {
            if (tab.Browser is not TabWebBrowser browser || browser.IsFrozen
                || !browser.IsBrowserInitialized || browser.IsDisposed || browser.IsLoading
                || ReferenceEquals(tab, activeTab)
                || IsSplitTab(tab) && IsTabPresented(tab)
                || browser.IsWorkspacePresented
                || tab.IsDormant || tab.BrowserClosing || tab.IsBurning || tab.IsTransferring
                || tab.BurnError is not null || tab.IsPinned || tab.KeepAwake || tab.IsFloatingMedia
                || tab.IsPrivate || tab.IsAudioPlaying
                || tab.Activity is null || tab.Activity.HasActiveDownloads
                || tab.Activity.HasAudioOrMediaActivity
                || DateTime.UtcNow - tab.LastActivatedUtc < FreezeAfter)
            {
                continue;
            }

            browser.SetFrozen(true);
        }
    }

    /// <summary>
    /// Coalesces requests: at most one refresh is queued at a time, none while groups are being
    /// updated. The flag is cleared inside the callback before refreshing, so changes made during
    /// the refresh can queue another.
    /// </summary>
    private void QueueTabGroupRefresh()
    {
        if (closed || updatingGroups || groupRefreshQueued)
        {
            return;
        }

        groupRefreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
        {
            groupRefreshQueued = false;
            if (!closed)
            {
                RefreshTabGroupStrip();
            }
        }));
    }
}
