/*
 * Runs the two-pane split view inside BrowserHost's three-column grid, the vertical tab sidebar,
 * tab drag and drop between the strip and that sidebar, and the saved-workspaces window. Split
 * state lives only in splitLeft and splitRight, and RefreshWorkspaceViews turns that state plus
 * activeTab and fullscreen into column widths, pane placement, borders and presentation, so most
 * methods here change state and then call it. A divider drag shows a snapshot window from
 * ShowSplitDragPreview; EndSplitDrag releases the mouse capture, and FinishSplitDrag clears the
 * drag fields and lets ApplySplitDrag commit the pending width and close the preview. Vertical
 * tabs are mirrored from tabs into verticalTabs, pinned first, and changes to which tabs are
 * vertical are persisted with SaveSessionSnapshot(false).
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using CefSharp;
using CefSharp.Wpf;
using System.ComponentModel;

namespace Lorrolix.Shell;
public partial class MainWindow
{
    /// <summary>
    /// Builds an owned, borderless window over BrowserHost that shows each split tab as a card with
    /// its favicon and title. It stores the window's column definitions in splitDragColumns and
    /// returns the shown window. It returns null when either split side is unset or the window has
    /// no composition target yet.
    /// </summary>
    private Window ShowSplitDragPreview()
    {
        var compositionTarget = splitLeft is null || splitRight is null ? null
            : PresentationSource.FromVisual(this)?.CompositionTarget;
        if (compositionTarget is null) return null;
        var content = new Grid { Background = (Brush)FindResource("ChromeBackground") };
        // Each outer column is the pane's actual width plus its outer margin, so the cards line up
        // with the live panes. The left pane uses Margin.Left and the right pane uses
        // Margin.Right, matching the 6 DIP outer margins set in RefreshWorkspaceViews. The middle
        // column copies the divider column's current width.
        var columns = new[]
        {
            new ColumnDefinition { Width = new GridLength(splitLeft.Container.ActualWidth + splitLeft.Container.Margin.Left) },
            new ColumnDefinition { Width = new GridLength(BrowserHost.ColumnDefinitions[1].ActualWidth) },
            new ColumnDefinition { Width = new GridLength(splitRight.Container.ActualWidth + splitRight.Container.Margin.Right) }
        };
        foreach (var column in columns) content.ColumnDefinitions.Add(column);
        // Only columns 0 and 2 get cards. Column 1 holds the divider grip added below.
        foreach (var (tab, column) in new[] { (splitLeft, 0), (splitRight, 2) })
        {
            var stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12)
            };
            stack.Children.Add(new Image { Source = tab.Favicon, Width = ToolTileSize, Height = ToolTileSize });
            stack.Children.Add(new TextBlock
            {
                Text = tab.DisplayTitle, FontSize = 13, Margin = new Thickness(0, 12, 0, 0),
                TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Brush)FindResource("ChromeSecondaryText")
            });
            // The card reuses the pane's margin so it sits exactly where the web content was, and
            // its corners follow the RoundedWebFrame setting.
            var card = new Border
            {
                Margin = tab.Container.Margin, BorderThickness = new Thickness(1),
                Child = stack,
                CornerRadius = new CornerRadius(settings.Current.RoundedWebFrame ? 10 : 0),
                Background = (Brush)FindResource("ChromeRaised"), BorderBrush = (Brush)FindResource("ChromeDivider")
            };
            Grid.SetColumn(card, column);
            content.Children.Add(card);
        }
        var divider = new Border
        {
            Width = 4, Height = 64, CornerRadius = new CornerRadius(2),
            Background = (Brush)FindResource("ChromeText"), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(divider, 1);
        content.Children.Add(divider);
        // PointToScreen returns device pixels, but Window.Left and Top are in DIPs, so the origin
        // is converted. For example, at 150% scaling a screen X of 300 becomes 200.
        var matrix = compositionTarget.TransformFromDevice;
        var origin = matrix.Transform(BrowserHost.PointToScreen(new Point(0, 0)));
        // WPF requires WindowStyle.None when AllowsTransparency is true. Because the window is
        // non-activating, unfocusable and not hit-testable, keyboard focus and mouse input stay
        // with the main window during the drag.
        var preview = new Window
        {
            Owner = this, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true, Focusable = false, IsHitTestVisible = false,
            ShowInTaskbar = false, ShowActivated = false,
            Left = origin.X, Top = origin.Y, Width = BrowserHost.ActualWidth, Height = BrowserHost.ActualHeight,
            Background = content.Background, Content = content
        };
        splitDragColumns = columns;
        preview.Show();
        return preview;
    }

    /// <summary>
    /// Commits the width stored in splitDragPending and consumes it, so a repeated call does
    /// nothing. available is the combined width of both panes, or 0 if the grid no longer has three
    /// columns.
    /// </summary>
    private void ApplySplitDrag(Window preview)
    {
        var pending = splitDragPending;
        splitDragPending = null;
        var columns = BrowserHost.ColumnDefinitions;
        var available = columns.Count == 3 ? columns[0].ActualWidth + columns[2].ActualWidth : 0;
        // Nothing is applied when no width is pending, when the panes cannot both hold
        // CompactAddressMin, or when the clamped width differs from the current left width by less
        // than 1 DIP. The preview is still closed in each of these cases.
        if (pending is not double width || available < CompactAddressMin * 2 ||
            Math.Abs(Math.Clamp(width, CompactAddressMin, available - CompactAddressMin) - columns[0].ActualWidth) < 1)
        {
            preview?.Close();
            return;
        }
        width = Math.Clamp(width, CompactAddressMin, available - CompactAddressMin);
        // When ChromeSweep.Cover returns an object, the preview closes at once, before the widths
        // change. When it returns null, the preview closes after a delay instead, so it stays over
        // the host while the new widths lay out.
        var sweep = ChromeSweep.Cover(this, MotionEnabled);
        if (sweep is not null) preview?.Close();
        // Star units keep the split as a ratio when the window resizes. For example, with 1000
        // DIPs available and a pending width of 700 inside the clamp range, the columns become
        // 700* and 300*.
        columns[0].Width = new GridLength(width, GridUnitType.Star);
        columns[2].Width = new GridLength(available - width, GridUnitType.Star);
        sweep?.Fade();
        if (sweep is null && preview is not null) _ = CloseSplitDragPreviewLaterAsync(preview);
    }

    /// <summary>
    /// Called from UI code, so the await resumes on the dispatcher context and Close runs on the
    /// window's thread after 120 ms.
    /// </summary>
    private static async Task CloseSplitDragPreviewLaterAsync(Window preview)
    {
        await Task.Delay(120);
        preview.Close();
    }

    /// <summary>
    /// Only handles the button release: it releases capture on the divider and marks the event
    /// handled. The drag is committed in FinishSplitDrag.
    /// </summary>
    private void EndSplitDrag(object sender, MouseButtonEventArgs e)
    {
        if (!splitDragging) return;
        e.Handled = true; SplitDivider.ReleaseMouseCapture();
    }

    /// <summary>
    /// The splitDragging guard makes this run once per drag. The preview and column fields are
    /// cleared before ApplySplitDrag, so no stale preview reference outlives the drag.
    /// </summary>
    private void FinishSplitDrag()
    {
        if (!splitDragging) return;
        splitDragging = false; var preview = splitDragPreview; splitDragPreview = null; splitDragColumns = null;
        ApplySplitDrag(preview);
    }

    /// <summary>
    /// A tab is usable only while it is still in tabs and is not burning, transferring or failed
    /// after a burn. A closing browser is usable only if the tab is dormant. Every operation is
    /// also refused once the window is closed or browsing data is being cleared.
    /// </summary>
    private bool CanUseWorkspaceTab(BrowserTab tab) => !closed && !clearingBrowsingData &&
        tabs.Contains(tab) && !tab.IsBurning && !tab.IsTransferring && tab.BurnError is null && (!tab.BrowserClosing || tab.IsDormant);
    private bool IsSplitTab(BrowserTab tab) => ReferenceEquals(tab, splitLeft) || ReferenceEquals(tab, splitRight);

    /// <summary>
    /// Needs exactly three grid columns: left pane, divider, right pane. The split is dropped when
    /// either side stops being usable. The split is shown only when both sides are set, the active
    /// tab is one of them and the window is not fullscreen. Otherwise the split is kept but hidden.
    /// </summary>
    private void RefreshWorkspaceViews()
    {
        if (closed || BrowserHost.ColumnDefinitions.Count != 3) return;
        // && binds tighter than ||, so each side is tested as "set and unusable".
        if (splitLeft is not null && !CanUseWorkspaceTab(splitLeft) || splitRight is not null && !CanUseWorkspaceTab(splitRight))
            splitLeft = splitRight = null;
        var splitVisible = splitLeft is not null && splitRight is not null && activeTab is not null && IsSplitTab(activeTab) && !isFullscreen;
        BrowserHost.ColumnDefinitions[1].Width = new GridLength(splitVisible ? 4 : 0);
        BrowserHost.ColumnDefinitions[0].MinWidth = splitVisible ? 120 : 0;
        BrowserHost.ColumnDefinitions[2].MinWidth = splitVisible ? 120 : 0;
        // Widths are saved only on the first hidden refresh, while the right column still has
        // width. Later hidden refreshes see a zero right column and so do not overwrite the saved
        // ratio. The saved widths are discarded once no split exists.
        if (splitLeft is null) hiddenSplitWidths = null;
        else if (!splitVisible && BrowserHost.ColumnDefinitions[2].Width.Value > 0)
            hiddenSplitWidths = (BrowserHost.ColumnDefinitions[0].Width, BrowserHost.ColumnDefinitions[2].Width);
        if (!splitVisible)
        {
            BrowserHost.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            BrowserHost.ColumnDefinitions[2].Width = new GridLength(0);
        }
        else if (BrowserHost.ColumnDefinitions[2].Width.Value == 0)
        {
            var widths = hiddenSplitWidths ?? (new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star));
            BrowserHost.ColumnDefinitions[0].Width = widths.Left;
            BrowserHost.ColumnDefinitions[2].Width = widths.Right;
        }
        SplitDivider.Visibility = splitVisible ? Visibility.Visible : Visibility.Collapsed;
        SplitDivider.IsEnabled = splitVisible;
        foreach (var tab in tabs)
        {
            var visible = splitVisible ? IsSplitTab(tab) : ReferenceEquals(tab, activeTab);
            // Only the right split tab goes into column 2. Every other tab, including hidden ones,
            // sits in column 0.
            Grid.SetColumn(tab.Container, splitVisible && ReferenceEquals(tab, splitRight) ? 2 : 0);
            // Visible panes get margins and borders on their outer edges only; the edge facing the
            // divider has neither.
            tab.Container.Margin = splitVisible && visible
                ? (ReferenceEquals(tab, splitRight) ? new Thickness(0, 0, 6, 6) : new Thickness(6, 0, 0, 6))
                : new Thickness(0);
            if (splitVisible && visible)
            {
                tab.Container.BorderThickness = ReferenceEquals(tab, splitRight) ? new Thickness(0, 1, 1, 1) : new Thickness(1, 1, 0, 1);
                tab.Container.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
            }
            else
            {
                tab.Container.BorderThickness = new Thickness(0);
            }
            // Outside split view, the tab named by hideAfterNextFrame also stays presented,
            // alongside the active tab.
            SetTabPresented(tab, visible || (!splitVisible && ReferenceEquals(tab, hideAfterNextFrame)));
        }
        SplitViewButton.ToolTip = splitLeft is null ? "Split view: show two tabs side by side" : "Close split view";
        SplitViewButton.SetResourceReference(Control.BackgroundProperty, splitVisible ? "ChromeSelectedTab" : "ChromeBackground");
        if (splitVisible || settings.Current.RoundedWebFrame)
            BrowserHost.SetResourceReference(Panel.BackgroundProperty, "ChromeBackground");
        else BrowserHost.Background = IsPrivateWindow ? PrivateWarmBackground : WarmBackground;
        ApplyWebFrame(splitVisible);
    }

    /// <summary>
    /// The companion is chosen in this order: the active tab if it differs from tab and is usable,
    /// then the first other usable tab, then a new tab with the same privacy. Dormant tabs are
    /// woken before they are shown.
    /// </summary>
    private void StartSplitView(BrowserTab tab)
    {
        if (!CanUseWorkspaceTab(tab)) return;
        // A fullscreen window would keep the split hidden, so fullscreen is left first.
        if (isFullscreen) ChangeFullscreen(false);
        var companion = !ReferenceEquals(activeTab, tab) && activeTab is not null && CanUseWorkspaceTab(activeTab) ? activeTab :
            tabs.FirstOrDefault(entry => !ReferenceEquals(entry, tab) && CanUseWorkspaceTab(entry)) ??
            AddTab(isPrivate: tab.IsPrivate);
        if (companion is null) return;
        if (tab.IsDormant) WakeTab(tab);
        if (companion.IsDormant) WakeTab(companion);
        splitLeft = tab; splitRight = companion;
        // Selecting the tab before refreshing matters, because the split only becomes visible when
        // activeTab is one of its two sides.
        SelectTab(tab);
        RefreshWorkspaceViews();
        // If the companion's browser is still waiting to be presented, its reveal is started here,
        // because it was not the tab that got selected.
        if (companion.Browser is TabWebBrowser { Presentation.IsWaiting: true })
            TryRevealBrowserAsync(companion, companion.Browser, null, null, false, false);
    }

    /// <summary>
    /// Starts a split from the active tab, or ends the current one, between a ChromeSweep cover and
    /// its fade.
    /// </summary>
    private void ToggleSplitView(object sender, RoutedEventArgs e)
    {
        var sweep = ChromeSweep.Cover(this, MotionEnabled);
        if (splitLeft is null)
        {
            if (activeTab is { } selected) StartSplitView(selected);
        }
        else EndSplitView();
        sweep?.Fade();
        e.Handled = true;
    }

    /// <summary>
    /// Ending the split also refreshes the start page visibility, since the active tab may now fill
    /// the whole host.
    /// </summary>
    private void EndSplitView() { splitLeft = splitRight = null; RefreshWorkspaceViews(); RefreshStartPageVisibility(); }
    private void RemoveTabFromWorkspace(BrowserTab tab)
    {
        if (IsSplitTab(tab)) EndSplitView();
    }

    /// <summary>
    /// Syncs verticalTabs in place with Move, Insert and trailing RemoveAt instead of rebuilding
    /// it. Example: with [A,B,C] and a target of [C,A], index 0 moves C from 2 to 0 giving [C,A,B],
    /// index 1 already matches, and B is trimmed.
    /// </summary>
    private void RefreshVerticalTabs()
    {
        var filtered = tabs.Where(tab => tab.IsVertical && tab.IsPinned).Concat(tabs.Where(tab => tab.IsVertical && !tab.IsPinned)).ToArray();
        for (var index = 0; index < filtered.Length; index++)
        {
            if (index >= verticalTabs.Count || verticalTabs[index] != filtered[index])
            {
                var current = verticalTabs.IndexOf(filtered[index]);
                if (current >= 0) verticalTabs.Move(current, index);
                else verticalTabs.Insert(index, filtered[index]);
            }
        }
        while (verticalTabs.Count > filtered.Length) verticalTabs.RemoveAt(verticalTabs.Count - 1);
        VerticalEmpty.Visibility = filtered.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        VerticalCount.Text = filtered.Length.ToString(CultureInfo.CurrentCulture);
        VerticalCountBadge.Visibility = filtered.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        RefreshWorkspaceViews();
    }

    private void ToggleVerticalSidebar(object sender, RoutedEventArgs e)
    {
        var sweep = ChromeSweep.Cover(this, MotionEnabled);
        SetVerticalSidebarOpen(!verticalSidebarOpen);
        sweep?.Fade();
        e.Handled = true;
    }

    /// <summary>
    /// Closing the sidebar in a layout without side tabs moves every usable vertical tab back to
    /// the strip and drops its group, then refreshes and saves. Opening the sidebar, or closing it
    /// when no tab is vertical, only updates the visibility.
    /// </summary>
    private void SetVerticalSidebarOpen(bool open)
    {
        if (closed) return;
        verticalSidebarOpen = open;
        ApplyVerticalSidebarVisibility();
        if (open || IsSideTabsLayout(appliedBrowserLayout) || !tabs.Any(tab => tab.IsVertical)) return;
        // Iterates over a snapshot of tabs.
        foreach (var tab in tabs.ToArray()) if (tab.IsVertical && CanUseWorkspaceTab(tab)) { tab.IsVertical = false; tab.Group = null; }
        RefreshTabGroupStrip();
        RefreshVerticalTabs();
        SaveSessionSnapshot(false);
    }

    /// <summary>
    /// An active animation overrides a local value in WPF, so the Width animation is cleared before
    /// the target is set. The width is 48 in rail mode, when the mode is not "expanded" and the
    /// rail is not expanded, 228 when wide, and 0 when closed or fullscreen.
    /// </summary>
    private void ApplyVerticalSidebarVisibility()
    {
        // Bumps sidebarMotionRevision each time visibility is reapplied.
        sidebarMotionRevision++;
        var wideOpen = verticalSidebarOpen && !isFullscreen;
        var rail = AppearanceOptions.From(AppearancePreferences).VerticalRailMode != "expanded" && !railExpanded;
        var target = wideOpen ? (rail ? 48.0 : 228) : 0;
        VerticalSidebar.BeginAnimation(WidthProperty, null);
        VerticalSidebar.Width = target;
        VerticalSidebar.Visibility = wideOpen ? Visibility.Visible : Visibility.Collapsed;
        VerticalSidebarButton.ToolTip = UiText.T(verticalSidebarOpen ? "Hide vertical tabs" : "Show vertical tabs");
        AutomationProperties.SetName(VerticalSidebarButton, UiText.T(verticalSidebarOpen ? "Hide vertical tabs" : "Show vertical tabs"));
    }

    private void MoveCurrentTabToVertical(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Acts only when the active tab exists and is not already vertical.
        if (closed || clearingBrowsingData || activeTab is not { IsVertical: false } tab) return;
        MoveToVertical(tab);
    }

    /// <summary>
    /// Passing false moves the tab back to the horizontal strip. Either way its group is cleared,
    /// and moving in opens the sidebar.
    /// </summary>
    private void MoveToVertical(BrowserTab tab, bool vertical = true)
    {
        if (!CanUseWorkspaceTab(tab)) return;
        tab.IsVertical = vertical;
        tab.Group = null;
        if (vertical) SetVerticalSidebarOpen(true);
        RefreshTabGroupStrip();
        SaveSessionSnapshot(false);
    }

    /// <summary>
    /// Refused while any tab is burning or transferring. Every tab's IsVertical is cleared first,
    /// so the move-back loop in SetVerticalSidebarOpen finds nothing to do.
    /// </summary>
    internal void ResetVerticalSidebar()
    {
        if (closed || clearingBrowsingData || tabs.Any(tab => tab.IsBurning || tab.IsTransferring)) return;
        foreach (var tab in tabs) tab.IsVertical = false;
        SetVerticalSidebarOpen(false);
        RefreshTabGroupStrip();
        SaveSessionSnapshot(false);
    }

    private void AddVerticalWebsite(object sender, RoutedEventArgs e)
    {
        // The handler also returns when the sender is not a FrameworkElement, or when
        // BeginToolbarFlyout refuses to open the flyout for this anchor.
        if (closed || clearingBrowsingData || sender is not FrameworkElement anchor || !BeginToolbarFlyout(anchor)) return;
        var panel = new StackPanel();
        panel.Children.Add(FlyoutText("Add a website to vertical tabs", true));
        var field = new TextBox { MinHeight = 30, Padding = new Thickness(6), Margin = new Thickness(0, 8, 0, 0), MaxLength = 2048 };
        field.SetResourceReference(Control.BackgroundProperty, "ChromeInput");
        field.SetResourceReference(Control.ForegroundProperty, "ChromeText");
        AutomationProperties.SetName(field, "Website address");
        panel.Children.Add(field);
        var error = FlyoutText("", false);
        panel.Children.Add(error);
        field.KeyDown += DialogKeyDown;
        // The popup must exist before the button is created, because CreateWebsiteTab captures
        // popup and C# requires it to be assigned before the local function becomes a delegate.
        var popup = CreateShellFlyout(anchor, panel, 290);
        panel.Children.Add(FlyoutButton("Add website", CreateWebsiteTab));
        activeToolbarPopup = popup; activeFlyoutAnchor = anchor; popup.IsOpen = true; toolbarFlyoutOpen = popup.IsOpen; field.Focus();
        void CreateWebsiteTab()
        {
            // Invalid input keeps the flyout open, shows the validation message and appends it to
            // the field's automation name so screen readers hear it.
            if (!TryNormalizeQuickLink(field.Text, out var url, out var validationError))
            {
                error.Text = validationError; AutomationProperties.SetName(field, $"{AutomationProperties.GetName(field)}, {validationError}"); return;
            }
            var tab = AddTab(url, false); if (tab is not null) MoveToVertical(tab); popup.IsOpen = false; FocusAddressBar();
        }
    }

    /// <summary>
    /// Tests the screen point in the sidebar's own coordinates, with inclusive edges.
    /// </summary>
    private bool IsOverVerticalSidebar(Point screenPoint)
    {
        if (!verticalSidebarOpen || isFullscreen || !VerticalSidebar.IsVisible) return false;
        var point = VerticalSidebar.PointFromScreen(screenPoint);
        return point.X >= 0 && point.X <= VerticalSidebar.ActualWidth && point.Y <= VerticalSidebar.ActualHeight && point.Y >= 0;
    }

    /// <summary>
    /// The drag area is the whole window below the bottom of TabStrip, and only counts while the
    /// sidebar is open and not fullscreen.
    /// </summary>
    private bool IsInsideWorkspaceDragArea(Point screenPoint)
    {
        if (!verticalSidebarOpen || isFullscreen) return false;
        var point = PointFromScreen(screenPoint);
        var toolbarBottom = TabStrip.TranslatePoint(new Point(0, TabStrip.ActualHeight), this).Y;
        return point.X >= 0 && point.X < ActualWidth && point.Y >= toolbarBottom && point.Y < ActualHeight;
    }

    /// <summary>
    /// Pressing a vertical tab selects it. With Ctrl or Shift held it is a selection gesture and no
    /// drag is tracked.
    /// </summary>
    private void VerticalTabMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BrowserTab tab } || !CanUseWorkspaceTab(tab)) return;
        SelectTabFromPointer(tab);
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0) { e.Handled = true; return; }
        verticalDragTab = tab; verticalDragStart = e.GetPosition(this);
    }

    private void VerticalTabMouseMove(object sender, MouseEventArgs e)
    {
        // Releasing the button outside these handlers drops the tracked drag.
        if (e.LeftButton != MouseButtonState.Pressed) { verticalDragTab = null; return; }
        if (verticalDragTab is not { } tab || e.LeftButton != MouseButtonState.Pressed ||
            sender is not FrameworkElement element || !ReferenceEquals(element.DataContext, tab) ||
            !CanUseWorkspaceTab(tab)) return;
        var position = e.GetPosition(this);
        // The drag starts only once the pointer moves past the system drag distance on either
        // axis.
        if (Math.Abs(position.X - verticalDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - verticalDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // The tracked tab is cleared before the drag starts, so one press starts at most one drag.
        // A false result from GuardModsIntent cancels the drag.
        verticalDragTab = null; e.Handled = true;
        if (!GuardModsIntent(() => { }, null))
            return;
        DragDrop.DoDragDrop(element, new DataObject(VerticalDragFormat, tab), DragDropEffects.Move);
    }

    /// <summary>
    /// A release without a drag narrows the selection to the pressed tab.
    /// </summary>
    private void EndVerticalTabDrag(object sender, MouseButtonEventArgs e)
    {
        if (verticalDragTab is not { } tab) return;
        SetSingleTabSelection(tab);
        verticalDragTab = null;
    }

    private void VerticalTabCaptureLost(object sender, MouseEventArgs e) => verticalDragTab = null;

    private void WorkspaceDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetData(VerticalDragFormat) is BrowserTab tab && CanUseWorkspaceTab(tab)
            ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// A drop on VerticalSidebar makes the tab and every other tab from TabActionTargets vertical.
    /// A drop anywhere else moves them back to the strip.
    /// </summary>
    private void WorkspaceDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(VerticalDragFormat) is not BrowserTab tab || !CanUseWorkspaceTab(tab)) return;
        var toVertical = ReferenceEquals(sender, VerticalSidebar);
        foreach (var target in TabActionTargets(tab)) MoveToVertical(target, toVertical);
        if (toVertical)
        {
            var position = e.GetPosition(VerticalTabHeaders);
            // Finds the first vertical header with the same pinned state whose vertical midpoint
            // is below the pointer, so the tab lands before it.
            var similar = verticalTabs.FirstOrDefault(candidate => !ReferenceEquals(candidate, tab) && candidate.IsPinned == tab.IsPinned &&
                VerticalTabHeaders.ItemContainerGenerator.ContainerFromItem(candidate) is FrameworkElement container &&
                position.Y < container.TranslatePoint(new Point(), VerticalTabHeaders).Y + container.ActualHeight / 2);
            // ObservableCollection.Move removes the item before inserting it, so moving forward
            // needs one less. Example: a tab at 1 and a target at 4 gives Move(1,3), which leaves
            // the tab just before the target. With no such header, the tab goes after the last
            // vertical tab with the same pinned state.
            if (similar is not null) tabs.Move(tabs.IndexOf(tab), tabs.IndexOf(similar) - (tabs.IndexOf(tab) < tabs.IndexOf(similar) ? 1 : 0));
            else if (tabs.LastOrDefault(candidate => !ReferenceEquals(candidate, tab) && candidate.IsVertical && candidate.IsPinned == tab.IsPinned) is { } last)
                tabs.Move(tabs.IndexOf(tab), tabs.IndexOf(last) + (tabs.IndexOf(tab) > tabs.IndexOf(last) ? 1 : 0));
            RefreshTabGroupStrip();
            SaveSessionSnapshot(false);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Saved workspaces are unavailable in private windows, while a private tab is active, or while
    /// this window or the application is clearing browsing data.
    /// </summary>
    internal bool CanAccessSavedWorkspaces => !closed && !clearingBrowsingData && !application.IsClearingBrowsingData && !IsPrivateWindow &&
        activeTab is not { IsPrivate: true };

    /// <summary>
    /// Keeps a single workspaces window. The store is created once and reused, and the Closed
    /// handler clears the field so the next call builds a new window.
    /// </summary>
    internal void OpenWorkspaces()
    {
        if (!CanAccessSavedWorkspaces) return;
        CloseAllPopups();
        if (workspacesWindow is null)
        {
            workspacesWindow = new WorkspacesWindow(this, workspaceStore ??= new WorkspaceStore());
            workspacesWindow.Closed += (_, _) => workspacesWindow = null;
            workspacesWindow.Show();
        }
        else
        {
            if (workspacesWindow.WindowState == WindowState.Minimized) workspacesWindow.WindowState = WindowState.Normal;
            workspacesWindow.Activate();
        }
    }

    /// <summary>
    /// Closes an open workspaces window once access is no longer allowed, for example after a
    /// private tab becomes active.
    /// </summary>
    internal void RefreshWorkspacePrivacy()
    {
        if (!CanAccessSavedWorkspaces) workspacesWindow?.Close();
    }

    /// <summary>
    /// Cancels workspaceLifetime before closing the window and disposes it last, so the window
    /// closes while its token is already cancelled but not yet disposed.
    /// </summary>
    private void DisposeWorkspaces()
    {
        workspaceLifetime.Cancel();
        workspacesWindow?.Close();
        workspaceLifetime.Dispose();
    }
}
