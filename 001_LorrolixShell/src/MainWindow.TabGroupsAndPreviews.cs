/*
 * Keeps the horizontal tab strip, its collapsible tab groups and hover previews in step with the
 * window's `tabs` collection, and lets tabs be dragged to other browser windows. Group actions
 * change a tab's `Group`, then call `RefreshTabGroupStrip` to reorder `tabs` and
 * `tabStripEntries`, then usually `SaveSessionSnapshot`. `InitializeTabIdentity` wires one
 * browser's favicon, fullscreen and audio events to its tab and returns an action that unwires
 * them. Previews are taken through DevTools into a bounded cache, and version counters let late
 * captures be dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using CefSharp;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Point = System.Windows.Point;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ToolTip = System.Windows.Controls.ToolTip;
using CaptureScreenshotFormat = CefSharp.DevTools.Page.CaptureScreenshotFormat;

namespace Lorrolix.Shell;

public partial class MainWindow : IPageNotesController
{
    /// <summary>
    /// Reorders `tabs` as horizontal pinned, then horizontal unpinned with each group's members
    /// pulled together at its first member, then vertical pinned, then vertical unpinned.
    /// `tabStripEntries` gets group headers, hiding members of collapsed groups. Example: unpinned
    /// [A(g), B, C(g)] gives tabs A, C, B and entries g, A, C, B; with g collapsed the entries are
    /// g, B.
    /// </summary>
    void RefreshTabGroupStrip()
    {
        // Moving items raises collection notifications that can lead back here, so nested calls
        // are ignored; the flag is reset in `finally` so an exception cannot leave the strip
        // frozen.
        if (updatingGroups)
            return;

        updatingGroups = true;

        try
        {
            // The loops read this fixed copy because `tabs` itself is moved further down.
            var available = tabs.ToArray();
            var orderedTabs = new List<BrowserTab>();
            var orderedEntries = new List<object>();
            var processedGroups = new HashSet<TabGroup>();
            foreach (var tab in available.Where(tab => !tab.IsVertical && tab.IsPinned).Concat(available.Where(tab => !tab.IsVertical && !tab.IsPinned)))
            {
                // A pinned tab is listed as a plain entry even when it carries a group.
                if (tab.IsPinned || tab.Group is null)
                {
                    orderedTabs.Add(tab);
                    orderedEntries.Add(tab);
                    continue;
                }

                var group = tab.Group;
                // A group is laid out when its first member is met; later members are skipped
                // because they were already added with it.
                if (!processedGroups.Add(group))
                    continue;

                // Members keep their current order, and the count and `Refresh` update the group
                // header.
                var members = available.Where(member => member is { IsVertical: false, IsPinned: false } && ReferenceEquals(member.Group, group)).ToArray();
                group.MemberCount = members.Length;
                group.Refresh();
                orderedTabs.AddRange(members);
                orderedEntries.Add(group);
                // A collapsed group still has its members in `orderedTabs`, so collapsing changes
                // what is shown but not the order of `tabs`.
                if (!group.IsCollapsed)
                    orderedEntries.AddRange(members);
            }
            orderedTabs.AddRange(available.Where(tab => tab.IsVertical && tab.IsPinned));
            orderedTabs.AddRange(available.Where(tab => tab.IsVertical && !tab.IsPinned));

            // The filters above split `tabs` by vertical and pinned state, and `processedGroups`
            // adds each grouped tab once, so `orderedTabs` holds every tab exactly once and these
            // moves always find their item.
            for (var index = 0; index < orderedTabs.Count; ++index)
                if (!ReferenceEquals(tabs[index], orderedTabs[index]))
                    tabs.Move(tabs.IndexOf(orderedTabs[index]), index);
            // Entries are reconciled in place, by moving existing ones or inserting new ones,
            // instead of being rebuilt; leftover trailing entries are removed after the loop.
            for (var index = 0; index < orderedEntries.Count; ++index)
            {
                if (index < tabStripEntries.Count && ReferenceEquals(tabStripEntries[index], orderedEntries[index]))
                    continue;
                var current = tabStripEntries.IndexOf(orderedEntries[index]);
                if (current >= 0)
                    tabStripEntries.Move(current, index);
                else
                    tabStripEntries.Insert(index, orderedEntries[index]);
            }
            while (tabStripEntries.Count > orderedEntries.Count)
                tabStripEntries.RemoveAt(tabStripEntries.Count - 1);

            // Passes the horizontal pinned count to the strip layout and forces a new measure so
            // the new order is laid out, then refreshes search results and the vertical list.
            TabStripLayout.PinnedTabCount = tabs.Count(tab => tab.IsPinned && !tab.IsVertical);
            TabHeaders.InvalidateMeasure();
            RefreshTabSearchResults();
            RefreshVerticalTabs();
        }
        finally
        {
            updatingGroups = false;
        }
    }

    /// <summary>
    /// Expands a collapsed group so the given tab's header becomes visible; for an ungrouped tab or
    /// an expanded group it does nothing.
    /// </summary>
    void RevealTabGroup(BrowserTab tab)
    {
        var group = tab.Group;
        if (group is not { IsCollapsed: true })
            return;

        group.IsCollapsed = false;
        RefreshTabGroupStrip();
    }

    void ToggleTabGroup(object sender, RoutedEventArgs e)
    {
        // Ignored while browsing data is being cleared; open popups are closed before the state
        // flips.
        if (sender is not System.Windows.FrameworkElement { DataContext: TabGroup group } || clearingBrowsingData)
            return;

        CloseAllPopups();
        group.IsCollapsed = !group.IsCollapsed;
        RefreshTabGroupStrip();
        SaveSessionSnapshot();
    }
    void OpenGroupMenu(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement anchor || anchor.DataContext is not TabGroup group || clearingBrowsingData)
            return;
        var menu = new ContextMenu { Style = (Style)FindResource("TabMenuStyle") };
        AddMenuItem(menu, "Rename group…", "", () => EditTabGroup(anchor, group, null), true);
        AddMenuItem(menu, group.IsCollapsed ? "Expand group" : "Collapse group", "", () => { group.IsCollapsed = !group.IsCollapsed; RefreshTabGroupStrip(); SaveSessionSnapshot(); }, true);
        // `AddTab` can return null, and then nothing changes; the new tab takes the group's
        // privacy and the group is expanded so the tab is shown.
        AddMenuItem(menu, "New tab in group", "", () => { var created = AddTab(null, true, group.IsPrivate); if (created is null) return; created.Group = group; group.IsCollapsed = false; RefreshTabGroupStrip(); SelectTab(created); SaveSessionSnapshot(); }, true);
        // Clears the group from every tab that holds it; the strip is built from `tabs`, so the
        // group header disappears on refresh.
        AddMenuItem(menu, "Ungroup tabs", "", () => { foreach (var tab in tabs.Where(tab => ReferenceEquals(tab.Group, group))) tab.Group = null; RefreshTabGroupStrip(); SaveSessionSnapshot(); }, true);
        OpenMenu(anchor, menu);
        e.Handled = true;
    }

    /// <summary>
    /// The "Move to group" submenu is disabled for pinned, vertical or burn-failed tabs. An
    /// ungrouped tab is offered every existing group; a grouped tab sees only groups of its own
    /// privacy.
    /// </summary>
    void AddTabGroupCommands(ContextMenu menu, System.Windows.FrameworkElement anchor, BrowserTab tab)
    {
        var menuItem = new MenuItem { Header = "Move to group", Style = (Style)FindResource("TabMenuItemStyle"), IsEnabled = !tab.IsPinned && !tab.IsVertical && tab.BurnError is null };
        var commandStyle = (Style)FindResource("TabMenuItemStyle");
        menuItem.Click += (_, e) =>
        {
            // Clicks on the group items below bubble up to here; only the header's own click counts.
            if (!ReferenceEquals(e.OriginalSource, menuItem)) return;
            // The default name comes from `LastGroupOrdinal`: 0 or 1 gives "Group 2", and 3 gives
            // "Group 4".
            var group = new TabGroup(Guid.NewGuid().ToString("N"), $"Group {Math.Max(1, tab.LastGroupOrdinal) + 1}", tab.IsPrivate);
            tab.LastGroupOrdinal = int.Max(tab.LastGroupOrdinal, tabs.Count(tabMember => tabMember.Group?.Id == group.Id));
            tab.Group = group;
            RefreshTabGroupStrip();
            SaveSessionSnapshot();
            EditTabGroup(anchor, group, tab);
        };
        var create = new MenuItem { Header = "New group…", Style = commandStyle };
        create.Click += (_, _) =>
        {
            var group = new TabGroup(Guid.NewGuid().ToString("N"), $"Group {Math.Max(1, tab.LastGroupOrdinal) + 1}", tab.IsPrivate);
            tab.LastGroupOrdinal = int.Max(tab.LastGroupOrdinal, tabs.Count(tabMember => tabMember.Group?.Id == group.Id));
            tab.Group = group;
            RefreshTabGroupStrip();
            SaveSessionSnapshot();
            EditTabGroup(anchor, group, tab);
        };
        menuItem.Items.Add(create);
        foreach (var group in tabs.Select(tab => tab.Group).OfType<TabGroup>().Distinct().Where(group => tab.Group is null || group.IsPrivate == tab.IsPrivate))
        {
            var item = new MenuItem { Header = group.Name, IsCheckable = true, IsChecked = ReferenceEquals(group, tab.Group), Style = commandStyle };
            // A checked item is the tab's current group, so clicking it removes the tab from that
            // group.
            item.Click += (_, _) => { tab.Group = ReferenceEquals(group, tab.Group) ? null : group; RefreshTabGroupStrip(); SaveSessionSnapshot(); };
            menuItem.Items.Add(item);
        }
        menu.Items.Add(menuItem);
        if (tab.Group is not null)
            AddMenuItem(menu, "Remove from group", "", () => { tab.Group = null; RefreshTabGroupStrip(); SaveSessionSnapshot(); }, true);
    }
    /// <summary>
    /// With a group it renames that group; without one it creates a group for `tab` on save. The
    /// tab is checked again at that point because it may have closed, been pinned or started
    /// burning while the flyout was open.
    /// </summary>
    void EditTabGroup(System.Windows.FrameworkElement anchor, TabGroup? group, BrowserTab? tab)
    {
        CloseAllPopups();
        // If the flyout cannot start, nothing is shown.
        if (!BeginToolbarFlyout(anchor))
            return;
        var panel = new StackPanel();
        panel.Children.Add(FlyoutText(group is null ? "Name this tab group" : "Rename group", true));
        var field = new TextBox { Text = group?.Name ?? "", MaxLength = 40, Style = (Style)FindResource("FlyoutInput") };
        AutomationProperties.SetName(field, "Tab group name");
        panel.Children.Add(field);
        var error = FlyoutText("", false);
        error.Margin = new Thickness(0, 8, 0, 0);
        error.Visibility = Visibility.Collapsed;
        panel.Children.Add(error);
        field.TextChanged += (_, _) => error.Visibility = Visibility.Collapsed;
        var save = FlyoutButton("Save", () =>
        {
            var name = field.Text.Trim();
            // The name is trimmed and must be non-empty with no control characters; input of only
            // spaces trims to "" and shows the error. `MaxLength` caps it at 40.
            if (name.Length == 0 || name.Any(char.IsControl)) { error.Text = "Enter a group name."; error.Visibility = Visibility.Visible; return; }
            if (group is not null)
                group.Name = name;
            else if (tab is not null && tabs.Contains(tab) && tab.IsPinned == false && !tab.IsBurning)
                tab.Group = new TabGroup(Guid.NewGuid().ToString("N"), name, tab.IsPrivate);
            CloseAllPopups();
            RefreshTabGroupStrip();
            SaveSessionSnapshot();
        });
        // `IsDefault` lets Enter in the field trigger Save.
        save.Style = (Style)FindResource("FlyoutPrimaryButton"); save.Width = double.NaN; save.MinWidth = 90; save.IsDefault = true; save.HorizontalAlignment = HorizontalAlignment.Right; save.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(save);
        var popup = CreateShellFlyout(anchor, panel, 260);
        // Records the popup and its anchor as the active flyout so later close calls find it; the
        // open flag copies `IsOpen` after opening.
        activeToolbarPopup = popup;
        activeFlyoutAnchor = anchor;
        popup.IsOpen = true;
        toolbarFlyoutOpen = popup.IsOpen;
        field.Focus(); field.SelectAll();
    }

    /// <summary>
    /// Tabs restored with the same group id share one group object, taken from a tab that already
    /// holds it. Only the first restored member's collapsed state and name are used. Pinned tabs
    /// and entries without an id or name stay ungrouped.
    /// </summary>
    void RestoreTabGroup(BrowserTab tab, SavedTab saved)
    {
        if (tab.IsPinned || saved.GroupId is null || saved.GroupName is null)
            return;
        var existing = tabs.Select(entryTab => entryTab.Group).OfType<TabGroup>().FirstOrDefault(group => group.Id == saved.GroupId);
        existing ??= new TabGroup(saved.GroupId, saved.GroupName, false) { IsCollapsed = saved.GroupCollapsed };
        tab.Group = existing;
        RefreshTabGroupStrip();
    }

    /// <summary>
    /// Subscribes the tab to its browser's favicon, fullscreen, audio and address changes, and
    /// returns an action that undoes all of it and restores the earlier display handler.
    /// </summary>
    Action InitializeTabIdentity(BrowserTab tab, CefSharp.Wpf.HwndHost.ChromiumWebBrowser browser)
    {
        var activity = tab.Activity;
        var previousDisplayHandler = browser.DisplayHandler;
        // Private tabs key cached favicons by their session id; other tabs share an empty scope.
        var privateScope = tab.IsPrivate ? tab.Session.SessionId : string.Empty;
        // Callbacks queued with `BeginInvoke` can run after detaching, so each one checks this
        // flag; it is set with `Interlocked` and read with `Volatile`.
        var detached = 0;
        IFavicon? iconRequest = null;

        // Runs on the dispatcher. A null URL clears the icon. Otherwise the largest side across
        // the size hints is requested: ["16x16", "32x32"] gives 32, malformed or zero sizes are
        // skipped, and no usable size gives 0.
        void SetIcon(string? iconUrl, string[]? dimensions)
        {
            if (Volatile.Read(ref detached) != 0 || !CanRead(tab, browser))
                return;
            iconRequest?.Dispose();
            if (iconUrl is null)
            {
                iconRequest = null;
                ReceiveFavicon(iconRequest, tab, true);
                return;
            }
            var dimension = dimensions?.Select(value => value.Split('x', StringSplitOptions.TrimEntries)).Select(parts => int.TryParse(parts.ElementAtOrDefault(0), out var width) && int.TryParse(parts.ElementAtOrDefault(1), out var height) && width > 0 && height > 0 ? Math.Max(width, height) : 0).Where(value => value > 0).DefaultIfEmpty(0).Max() ?? 0;
            iconRequest?.Dispose();
            iconRequest = services.Favicons.Request(tab.Address, iconUrl, tab.IsPrivate, privateScope, dimension, Dispatcher, tab.Source.Token);
        }

        // Display handler callbacks are posted to the UI thread before touching the tab.
        void DisplayHandler_OnFaviconUrlChange(string? iconUrl, string[]? dimensions) =>
            Dispatcher.BeginInvoke(() => SetIcon(iconUrl, dimensions));
        void DisplayHandler_OnFullscreenModeChange(bool fullscreen) =>
            Dispatcher.BeginInvoke(() =>
            {
                if (CanRead(tab, browser))
                    _ = WebRelatedClientCommunication.AcceptWindowFullscreenRequest(tab, fullscreen);
            });
        void CurrentAudioChanged(bool playing) =>
            Dispatcher.BeginInvoke(() => { if (CanRead(tab, browser)) tab.IsAudioPlaying = playing; });
        void Tab_PropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
        {
            // A new address clears the icon until the new page reports its own.
            if (eventArgs.PropertyName == nameof(BrowserTab.Address) && CanRead(tab, browser))
                SetIcon(null, null);
            // A new page or sound starting or stopping reaches the music watch: stopped sound or
            // another navigation ends a dismissal, and sound in the active window looks for a
            // player source at once.
            if (eventArgs.PropertyName is not (nameof(BrowserTab.Address) or nameof(BrowserTab.IsAudioPlaying)) || !CanRead(tab, browser)) return;
            // A dismissed music source is forgotten once its sound stops or the browser's native
            // navigation version differs from the one recorded at dismissal.
            if (ReferenceEquals(dismissedMusicSource, tab) && (!tab.IsAudioPlaying
                || dismissedMusicNavigation != (browser as TabWebBrowser)?.NativeNavigationVersion)) dismissedMusicSource = null;
            RefreshMusicWatchVisibility();
            if (eventArgs.PropertyName == nameof(BrowserTab.IsAudioPlaying) && tab.IsAudioPlaying && IsActive) DetectMusicPlayback(this, EventArgs.Empty);
        }
        void FaviconChanged()
        {
            if (Volatile.Read(ref detached) == 0 && CanRead(tab, browser))
                tab.Favicon = services.Favicons.GetCached(tab.Address, tab.IsPrivate, privateScope);
        }

        // The earlier handler was saved above so that the detach action can restore it.
        browser.DisplayHandler = new TabIdentityDisplayHandler(DisplayHandler_OnFaviconUrlChange, DisplayHandler_OnFullscreenModeChange);
        tab.PropertyChanged += Tab_PropertyChanged;
        services.Favicons.Changed += FaviconChanged;
        if (activity is not null)
            activity.CurrentAudioChanged += CurrentAudioChanged;
        // Current audio and cached icon are copied in at once instead of waiting for the first
        // events.
        tab.IsAudioPlaying = activity?.IsAudioPlaying ?? false;
        tab.Favicon = services.Favicons.GetCached(tab.Address, tab.IsPrivate, privateScope);
        // The flag is set before anything else so that queued icon work stops, then the pending
        // request is disposed and every subscription is removed.
        return () =>
        {
            Interlocked.Exchange(ref detached, 1);
            iconRequest?.Dispose();
            browser.DisplayHandler = previousDisplayHandler;
            tab.PropertyChanged -= Tab_PropertyChanged;
            services.Favicons.Changed -= FaviconChanged;
            if (activity is not null)
                activity.CurrentAudioChanged -= CurrentAudioChanged;
        };
    }

    /// <summary>
    /// A window accepts a dropped tab only when it is open, visible, not minimized or fullscreen,
    /// not clearing data, receiving or purging, and has no other tab burning or transferring. A
    /// private window accepts only private tabs.
    /// </summary>
    bool CanReceiveTab(BrowserTab tab) =>
        !closed && !clearingBrowsingData && !application.IsClearingBrowsingData && !receivingTab && !closeAfterPurge &&
        !tabs.Any(candidate => !ReferenceEquals(candidate, tab) && (candidate.IsBurning || candidate.IsTransferring)) && !isFullscreen && IsVisible && WindowState != WindowState.Minimized &&
        (!IsPrivateWindow || tab.IsPrivate);

    /// <summary>
    /// Picks another browser window whose native handle is the window under the pointer and that
    /// can receive the tab, optionally skipping private windows, and asks it where the drop would
    /// land; null when there is none.
    /// </summary>
    TabDropTarget? FindTabDropTarget(BrowserTab tab, Point screenPoint, bool allowPrivateReceiver = true)
    {
        var ownerHandle = new WindowInteropHelper(this).Handle;
        var hit = NativeWindowBounds.WindowUnderPointer(screenPoint, ownerHandle);
        return application.BrowserWindows
            .FirstOrDefault(window => !ReferenceEquals(window, this) && (allowPrivateReceiver || !window.IsPrivateWindow) && new WindowInteropHelper(window).Handle == hit && window.CanReceiveTab(tab))
            ?.DescribeTabDrop(tab, screenPoint);
    }

    /// <summary>
    /// Works out where a dragged tab would be inserted in this strip. Candidates share the tab's
    /// pinned state; with one selected tab dragged from a group, only that group's tabs count. A
    /// group is measured as one span from its header to its last member, and the drop goes before
    /// the first span whose midpoint lies right of the pointer.
    /// </summary>
    TabDropTarget? DescribeTabDrop(BrowserTab tab, Point screenPoint)
    {
        // An unlaid strip, or a pointer outside its bounds, gives no target.
        if (TabStripLayout.ActualWidth <= 0 || TabStripLayout.ActualHeight <= 0)
            return null;
        var point = TabStripLayout.PointFromScreen(screenPoint);
        if (point.X < 0 || point.X >= TabStripLayout.ActualWidth || point.Y < 0 || point.Y >= TabStripLayout.ActualHeight)
            return null;
        var measured = new List<(BrowserTab Before, BrowserTab After, double X, double Right)>();
        var measuredGroups = new HashSet<TabGroup>();
        foreach (var candidate in tabs.Where(candidate => !ReferenceEquals(candidate, draggedTab) && !candidate.IsVertical && candidate.IsPinned == tab.IsPinned && (draggedTab?.Group is null || selectedTabs.Count > 1 || ReferenceEquals(candidate.Group, draggedTab.Group))))
        {
            var first = candidate;
            var last = candidate;
            var rowItem = (object)candidate;
            if (candidate.Group is { } group && !candidate.IsPinned)
            {
                if (!measuredGroups.Add(group)) continue;
                var members = tabs.Where(member => ReferenceEquals(member.Group, group)).ToArray();
                first = members[0];
                last = members[^1];
                rowItem = group;
            }
            // Items with no generated container, such as members of a collapsed group, are
            // skipped.
            if (TabHeaders.ItemContainerGenerator.ContainerFromItem(rowItem) is not System.Windows.FrameworkElement container) continue;
            var left = container.TranslatePoint(default, TabStripLayout).X;
            var right = left + container.ActualWidth;
            if (TabHeaders.ItemContainerGenerator.ContainerFromItem(last) is System.Windows.FrameworkElement lastContainer)
                right = Math.Max(right, lastContainer.TranslatePoint(default, TabStripLayout).X + lastContainer.ActualWidth);
            measured.Add((first, last, left, right));
        }
        foreach (var entry in measured)
        {
            // Example: a span at X 100 with Right 300 has midpoint 200, so a pointer at 150 drops
            // before it and one at 250 moves on to the next span.
            if (point.X < (entry.X + entry.Right) / 2)
                return new TabDropTarget(this, entry.Before, Math.Clamp(entry.X, 1, Math.Max(1, TabStripLayout.ActualWidth - 2)));
        }
        // Past every span, a pinned tab goes before the first unpinned horizontal tab, with the
        // marker at that tab's left edge when no pinned span was measured; an unpinned tab goes to
        // the end.
        var fallback = tab.IsPinned ? tabs.FirstOrDefault(candidate => !candidate.IsPinned && !candidate.IsVertical) : null;
        var markerX = measured.Count == 0 ? 1 : measured[^1].Right;
        if (measured.Count == 0 && fallback is not null && TabHeaders.ItemContainerGenerator.ContainerFromItem(fallback) is System.Windows.FrameworkElement fallbackContainer)
            markerX = fallbackContainer.TranslatePoint(default, TabStripLayout).X;
        return new TabDropTarget(this, fallback, Math.Clamp(markerX, 1, Math.Max(1, TabStripLayout.ActualWidth - 2)));
    }

    void ShowTabDropMarker(TabDropTarget target)
    {
        Canvas.SetLeft(TabMergeMarker, target.MarkerX);
        TabMergeMarker.Visibility = Visibility.Visible;
    }

    void HideTabDropMarker() => TabMergeMarker.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Turns a drop target into an index in `tabs`. A target inside a group is replaced by the
    /// group's first tab, so the new tab never lands within a group. Example with 2 pinned and 5
    /// horizontal tabs and no target: the raw index is 5, an unpinned tab gets 5, and a pinned tab
    /// is clamped to 2.
    /// </summary>
    int TransferredTabIndex(BrowserTab tab, BrowserTab? before)
    {
        if (before?.Group is { } beforeGroup && !before.IsPinned)
            before = tabs.FirstOrDefault(candidate => ReferenceEquals(candidate.Group, beforeGroup));
        var pinnedCount = tabs.Count(candidate => candidate.IsPinned && !candidate.IsVertical);
        var normalCount = tabs.Count(candidate => !candidate.IsVertical);
        var rawIndex = before is null || !tabs.Contains(before) ? normalCount : tabs.IndexOf(before);
        return tab.IsPinned ? Math.Clamp(rawIndex, 0, pinnedCount) : Math.Clamp(rawIndex, pinnedCount, normalCount);
    }

    /// <summary>
    /// A tab counts as shown only when its container and browser are visible and, for
    /// `TabWebBrowser`, the workspace flag is set too.
    /// </summary>
    static bool IsTabPresented(BrowserTab tab) =>
        tab.Container.IsVisible && tab.Browser.IsVisible && (tab.Browser is not TabWebBrowser browser || browser.IsWorkspacePresented);

    /// <summary>
    /// Hidden tabs stay `Visible` but lose hit testing and drop behind with z-index 0, and their
    /// background brush is moved into `ParkedBackground`. On showing, the brush returns only if no
    /// other background was set meanwhile.
    /// </summary>
    static void SetTabPresented(BrowserTab tab, bool presented)
    {
        if (tab.Browser is TabWebBrowser browser)
            browser.SetWorkspacePresented(presented);
        if (!presented && tab.Container.Background is { } presentedBrush)
        {
            tab.ParkedBackground = presentedBrush;
            tab.Container.Background = null;
        }
        else if (presented && tab.ParkedBackground is { } parkedBrush)
        {
            tab.Container.Background ??= parkedBrush;
            tab.ParkedBackground = null;
        }
        tab.Container.IsHitTestVisible = presented;
        Panel.SetZIndex(tab.Container, presented ? 1 : 0);
        tab.Container.Visibility = Visibility.Visible;
    }

    void TabPreviewOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ToolTip { Tag: BrowserTab tab })
            return;
        ScheduleTabPreview(tab);
        // Heap measuring is skipped for dormant and private tabs.
        if (!tab.IsDormant && !tab.IsPrivate)
            MeasureTabHeapAsync(tab);
    }

    void ScheduleTabPreview(BrowserTab tab)
    {
        // At most four captures run at a time, and a tab already waiting is not added again.
        if (!CanPreviewTab(tab) || previewRequests.Count >= 4 || !previewRequests.Add(tab))
            return;
        _ = CaptureTabPreviewAsync(tab);
    }

    /// <summary>
    /// Snapshots the presentation and navigation versions, `previewRevision` and the tab's
    /// `PreviewEpoch`. `Current` checks them after each await, so a capture that overlapped a
    /// navigation, a presentation change or an invalidation is dropped.
    /// </summary>
    async Task CaptureTabPreviewAsync(BrowserTab tab)
    {
        var browser = tab.Browser;
        var address = browser.Address;
        var presentation = (browser as TabWebBrowser)?.Presentation.Version;
        var navigation = (browser as TabWebBrowser)?.NativeNavigationVersion;
        var revision = previewRevision;
        var epoch = tab.PreviewEpoch;
        var acquired = false;
        try
        {
            // Waits 150 ms first, and waits at most one second for the shared capture gate;
            // without the gate it gives up.
            await Task.Delay(150);
            acquired = await previewCaptureGate.WaitAsync(TimeSpan.FromSeconds(1));
            if (!acquired || !Current())
                return;
            using var client = browser.GetDevToolsClient();
            var metrics = await ObservedTasks.WaitObservedAsync(client.Page.GetLayoutMetricsAsync(), TimeSpan.FromSeconds(1));
            if (!Current())
                return;
            var viewport = metrics.CssVisualViewport;
            // Fits the viewport in 320×180 without enlarging it: 1280×720 gives 0.25 and a 320×180
            // decode, and 1000×400 gives 0.32 and 320×128. A NaN or non-positive scale aborts the
            // capture.
            var scale = Math.Min(1, Math.Min(320 / viewport.ClientWidth, 180 / viewport.ClientHeight));
            if (!double.IsFinite(scale) || scale <= 0)
                return;
            var screenshot = await ObservedTasks.WaitObservedAsync(client.Page.CaptureScreenshotAsync(
                format: CaptureScreenshotFormat.Jpeg, quality: 60, fromSurface: true, captureBeyondViewport: false, optimizeForSpeed: true),
                TimeSpan.FromSeconds(1));
            // Screenshots whose data is longer than the fixed byte limit are not decoded.
            if (!Current() || screenshot.Data.Length > 786432)
                return;
            var bytes = screenshot.Data;
            // Decodes off the UI thread. `OnLoad` reads all pixels so the stream can be disposed,
            // and `Freeze` lets the bitmap be used on the UI thread.
            var image = await Task.Run(() =>
            {
                using var stream = new MemoryStream(bytes, false);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = Math.Clamp((int)Math.Ceiling(viewport.ClientWidth * scale), 1, 320);
                image.DecodePixelHeight = Math.Clamp((int)Math.Ceiling(viewport.ClientHeight * scale), 1, 180);
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            });
            if (!Current())
                return;
            // `previewCache` is oldest-first: this tab moves to the end, and tabs beyond
            // `MaximumTabPreviews` are evicted from the front and lose their image.
            previewCache.Remove(tab);
            previewCache.AddLast(tab);
            tab.PreviewImage = image;
            while (previewCache.Count > MaximumTabPreviews)
            {
                var expired = previewCache.First!.Value;
                previewCache.RemoveFirst();
                expired.PreviewImage = null;
            }
        }
        catch
        {
            // Temporary previews are cosmetic and must never disturb choosing or retaining a tab.
        }
        finally
        {
            // The gate is released only if it was acquired, and the request is removed so the tab
            // can be scheduled again.
            if (acquired)
                previewCaptureGate.Release();
            previewRequests.Remove(tab);
        }

        bool Current() =>
            !closed && WindowState != WindowState.Minimized && !clearingBrowsingData && AppearancePreferences.ShowTabPreviews &&
            !tab.IsPrivate && !tab.IsDormant && !tab.IsLoading && !tab.IsBurning && !tab.IsTransferring &&
            IsCurrentBrowser(tab, browser) && browser.IsBrowserInitialized && !browser.IsLoading &&
            presentation == (browser as TabWebBrowser)?.Presentation.Version &&
            navigation == (browser as TabWebBrowser)?.NativeNavigationVersion && revision == previewRevision && epoch == tab.PreviewEpoch;
    }

    /// <summary>
    /// Uses the same state checks as the capture's `Current`, and also needs a presentation that is
    /// not waiting. The address must be a start, hunting or error page, a settings page outside the
    /// history section (`&amp;&amp;` binds tighter than `||`), or an absolute http or https URL.
    /// </summary>
    bool CanPreviewTab(BrowserTab tab) =>
        !closed && WindowState != WindowState.Minimized && !clearingBrowsingData && AppearancePreferences.ShowTabPreviews && !tab.IsPrivate &&
        !tab.IsDormant && !tab.IsLoading && !tab.IsBurning && !tab.IsTransferring && IsCurrentBrowser(tab, tab.Browser) &&
        tab.Browser.IsBrowserInitialized && !tab.Browser.IsLoading && tab.Browser is TabWebBrowser { Presentation.IsWaiting: false } &&
        (IsStartPage(tab.Browser.Address) || IsHuntingPage(tab.Browser.Address) || IsErrorPage(tab.Browser.Address) ||
        IsSettingsPage(tab.Browser.Address) && !tab.IsHistorySection ||
        Uri.TryCreate(tab.Browser.Address, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https");

    /// <summary>
    /// Raising the epoch makes any capture still running for this tab throw away its result.
    /// </summary>
    void InvalidateTabPreview(BrowserTab tab)
    {
        ++tab.PreviewEpoch;
        tab.PreviewImage = null;
        previewCache.Remove(tab);
    }

    void ClearTabPreviews()
    {
        // Raising the revision makes every capture still running throw away its result before all
        // tabs are cleared.
        ++previewRevision;
        previewCache.Clear();
        foreach (var tab in tabs)
            InvalidateTabPreview(tab);
    }
    void NewPrivateTab()
    {
        if (clearingBrowsingData)
            return;

        // Fullscreen is left before the private tab is added and the address bar is focused.
        if (isFullscreen)
            ChangeFullscreen(false);

        AddTab(isPrivate: true);
        FocusAddressBar();
    }
}
