using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Lorrolix.Shell;

public partial class MainWindow {
    private void InitializeToolbarDrag() {
        foreach (var (key, button) in utilityButtons.Where(pair => pair.Key != "menu")) {
            button.PreviewMouseLeftButtonDown += (_, e) => { toolbarDragStart = e.GetPosition(this); toolbarDragCandidate = key; };
            button.PreviewMouseLeftButtonUp += (_, _) => toolbarDragCandidate = null;
            button.PreviewMouseMove += (_, e) => {
                if (toolbarDragCandidate != key || e.LeftButton != MouseButtonState.Pressed || !PastDragThreshold(e.GetPosition(this))) return;
                // The candidate is cleared even when customizing is off, so one press makes at
                // most one attempt.
                toolbarDragCandidate = null;
                if (!CanCustomizeToolbar) return;
                button.ReleaseMouseCapture();  //  capture would keep routing the drag into the toolbar
                e.Handled = true;
                BeginToolDrag(key);
            };
        }
    }

    //  A fold drag: a tool is dragged onto the menu handle or into the open menu. A timer polls the
    //  physical key state, and Escape – or the window closing – aborts it.
    private void BeginToolDrag(string key, bool fromMenu = false) {
        // Only one drag at a time, and none after the window has closed.
        if (toolDrag != null || closed || !utilityButtons.TryGetValue(key, out var button)) return;
        if (!fromMenu) CloseAllPopups();  //  a mouse drag on the toolbar closes any open popup first
        var tool = ToolbarTools.FirstOrDefault(entry => entry.key == key);
        // A key missing from ToolbarTools yields the default tuple, whose key is null.
        if (tool.key == null) return;
        toolDrag = new ToolDrag(key, fromMenu) { Ghost = CreateToolGhost(tool.resource) };
        // A drag from the menu has no toolbar button to dim.
        if (!fromMenu) button.Opacity = 0.25;  //  ghost stands in for it while dragging
        HoldMenuForDrag();
        toolDrag.Ghost.IsOpen = true;
        toolDrag.Timer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher) { Interval = TimeSpan.FromMilliseconds(10) };
        toolDrag.Timer.Tick += (_, _) => ToolDragTick();
        toolDrag.Timer.Start();
    }

    //  While a drag holds the menu, it stays open and its clicks are swallowed; the handlers
    //  come off once the drag has ended.
    private void SwallowWhileDragging(object sender, MouseButtonEventArgs e) {
        if (menuHeldForDrag) e.Handled = true;
    }

    private void HoldMenuForDrag() {
        var menu = appMenu;
        // appMenu keeps the last menu built after it closed; only a menu on screen is held, so the
        // one a drag opens over the handle gets the handlers.
        if (menu is not { IsOpen: true }) return;
        menu.StaysOpen = true;
        // The flag keeps the handlers from being added twice, since this runs at drag start and
        // again when the menu opens mid-drag.
        if (!menuHeldForDrag) {
            menu.PreviewMouseDown += SwallowWhileDragging;
            menu.PreviewMouseUp += SwallowWhileDragging;
        }
        menuHeldForDrag = true;
    }

    private void ToolDragTick() {
        var drag = toolDrag;
        if (drag == null) return;
        // The 0x8000 bit marks a key held down. The button state is read before the abort check,
        // and aborting never drops.
        bool left = (ToolKeyState(0x01) & 0x8000) != 0;
        if (closed || !CanCustomizeToolbar || (ToolKeyState(0x1B) & 0x8000) != 0) { EndToolDrag(false); return; }  //  Escape
        MoveToolGhost();
        TrackToolDrag(drag);
        // The drop runs after tracking on the same tick, so Place and Before match the cursor at
        // release.
        if (!left) EndToolDrag(drop: true);
    }

    private void TrackToolDrag(ToolDrag drag) {
        LayoutGetCursorPos(out var cursor);
        var screen = new Point(cursor.X, cursor.Y);
        bool overHandle = Contains(MenuButton, screen, 3);
        var strip = UtilityToolstrip.Parent as FrameworkElement;
        bool overStrip = !overHandle && strip != null && Contains(strip, screen, 6);
        if (appMenu is not { IsOpen: true }) {
            //  Below the toolbar the menu opens at once; over the handle it takes a beat's rest,
            //  so just brushing the handle on the way past does not open it.
            bool belowToolbar = NavigationToolbar.IsVisible && screen.Y > NavigationToolbar.PointToScreen(new Point(0, NavigationToolbar.ActualHeight)).Y + 14 * DragScale;
            if (overHandle || belowToolbar) {
                // The first arrival time is kept, so the 110 ms counts continuous rest over the
                // handle. Leaving resets it.
                drag.OverMenuSince ??= DateTime.UtcNow;
                if (belowToolbar || DateTime.UtcNow - drag.OverMenuSince > TimeSpan.FromMilliseconds(110)) { ShowAppMenu(); HoldMenuForDrag(); }
            } else drag.OverMenuSince = null;
        }
        var menu = appMenu;
        int slot = -1;
        // The | binds tighter than the && chain, so once the menu and the tray are open, visible
        // and on screen, being inside the menu or over the handle is enough to pick a slot.
        if (menu?.IsOpen == true && menu.IsVisible && toolTiles is { IsVisible: true } tiles && PresentationSource.FromVisual(tiles) != null && PresentationSource.FromVisual(menu) != null && Contains(menu, screen, 0) | overHandle) {
            var inTiles = tiles.PointFromScreen(screen);
            const double pitch = 34;  //  tile pitch in the tray grid
            // The dragged tile is left out because MoveToolIntoMenu removes the key before
            // inserting it at `place`.
            int total = tiles.Children.OfType<Button>().Count(tile => (string)tile.Tag != drag.Key);
            int columns = Math.Max(1, (int)(Math.Max(tiles.ActualWidth, pitch) / pitch));
            // Slots count tiles without the dragged one, in rows of `columns`. At a width of 150,
            // columns = 4, and the point (80, 40) gives row 1 and column 2, so slot 1 * 4 + 2 = 6,
            // clamped to `total`.
            slot = overHandle ? total
                 : (inTiles.Y < -10 || inTiles.Y > tiles.ActualHeight + 14        //  clear of the grid: drop at the end
                    ? total
                    : Math.Clamp((int)Math.Max(0, Math.Floor(inTiles.Y / pitch)) * columns + (int)Math.Clamp(Math.Floor(inTiles.X / pitch), 0, columns), 0, total));
        }
        if (slot != drag.Place) { drag.Place = slot; ShowToolPlace(drag); }
        // A menu slot wins. A toolbar target is looked for only when no slot is chosen and the
        // cursor is over the strip.
        string before = slot < 0 && overStrip ? DropTarget(UtilityToolstrip.PointFromScreen(screen)) : null;
        if (before != drag.Before) { drag.Before = before; if (before == null) RemoveDropMarker(); else ShowDropMarker(before); }
        MenuButton.SetResourceReference(Control.BackgroundProperty, overHandle ? "ChromeHover" : "ChromeBackground");
        // Clearing drops the local reference, so the style's own background applies again off the
        // handle.
        if (!overHandle) MenuButton.ClearValue(Control.BackgroundProperty);
    }

    private double DragScale => VisualTreeHelper.GetDpi(this).DpiScaleX;

    private bool Contains(FrameworkElement element, Point screen, double margin) {
        if (!element.IsVisible || PresentationSource.FromVisual(element) == null) return false;
        var point = element.PointFromScreen(screen);
        return point.X >= -margin && point.Y >= -margin && point.X <= element.ActualWidth + margin && point.Y <= element.ActualHeight + margin;
    }

    private void EndToolDrag(bool drop) {
        var drag = toolDrag; if (drag == null) return;
        // The field is cleared first, so a tick or handler running during cleanup sees no drag and
        // does nothing.
        toolDrag = null;
        drag.Timer?.Stop();
        RemoveDropMarker();
        MenuButton.ClearValue(Control.BackgroundProperty);
        if (drag.Ghost != null) drag.Ghost.IsOpen = false;
        if (utilityButtons.TryGetValue(drag.Key, out var origin)) origin.Opacity = 1;
        if (!closed) {
            if (drop && drag.Place >= 0) MoveToolIntoMenu(drag.Key, drag.Place);
            else if (drop && drag.Before is { } before) MoveToolOntoToolbar(drag.Key, before);
            RefreshToolsTray();
        }
        // Cleanup waits for Background priority, so input already queued with the release still
        // meets the swallowing handlers. A drag started in the meantime keeps the hold.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => {
            if (toolDrag != null) return;  //  the next drag already took over
            menuHeldForDrag = false;     //  swallowing stops with the drag
            if (appMenu is { } menu) {
                menu.PreviewMouseDown -= SwallowWhileDragging;
                menu.PreviewMouseUp -= SwallowWhileDragging;
                menu.StaysOpen = false;
            }
        });
    }

    private Popup CreateToolGhost(string glyph) {
        var icon = new Path {
            Data = (Geometry)FindResource(glyph),
            Width = 17,
            Height = 17,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.SetResourceReference(Shape.StrokeProperty, "ChromeText");
        var face = new Border {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Child = icon
        };
        face.SetResourceReference(Border.BackgroundProperty, "ChromeRaised");
        face.SetResourceReference(Border.BorderBrushProperty, "ChromeFocus");
        var ghost = new Popup {
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false,
            IsHitTestVisible = false,
            PlacementTarget = this,
            Placement = PlacementMode.Relative,
            Child = face
        };
        face.Width = face.Height = 38;
        // Without the window's resources, the ChromeRaised, ChromeFocus and ChromeText references
        // would not resolve.
        ghost.Resources.MergedDictionaries.Add(Resources);  //  this popup's visual tree lives outside the window's
        ghost.Opened += (_, _) => {
            if (PresentationSource.FromVisual(face) is HwndSource source) {
                PeekSetWindowLong(source.Handle, GwlExStyle, PeekGetWindowLong(source.Handle, GwlExStyle) | 0x08000000 | 0x00000080 | 0x00000020);  //  NOACTIVATE | TOOLWINDOW | TRANSPARENT – no flash, nothing stolen
                MoveToolGhost();
            }
        };
        if (!MotionEnabled) return ghost;
        var pop = new ScaleTransform(0.8, 0.8);  //  picked-up feel; MoveToolGhost rides the cursor via SetWindowPos
        face.RenderTransformOrigin = new Point(.5, .5);
        face.RenderTransform = pop;
        var pickup = new DoubleAnimation(0.8, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        pop.BeginAnimation(ScaleTransform.ScaleXProperty, pickup);
        pop.BeginAnimation(ScaleTransform.ScaleYProperty, pickup);
        return ghost;
    }

    //  The ghost is placed at the cursor with SetWindowPos rather than through the popup's offsets.
    private void MoveToolGhost() {
        if (toolDrag?.Ghost is not { IsOpen: true, Child: Visual visual } || PresentationSource.FromVisual(visual) is not HwndSource source || !LayoutGetCursorPos(out var point)) return;
        // SetWindowPos takes physical pixels. At 150% scale, 19 * 1.5 = 28.5 truncates to 28.
        int inset = (int)(19 * DragScale);  //  half the 38 DIU ghost face with its transform at rest
        PeekSetWindowPos(source.Handle, -1, point.X - inset, point.Y - inset, 0, 0, 0x0001 | 0x0010);
    }

    //  Drag without a threshold would start a fold on any accidental micro-move in a click.
    private bool PastDragThreshold(Point now) =>
        Math.Abs(now.X - toolbarDragStart.X) > SystemParameters.MinimumHorizontalDragDistance * 2 ||
        Math.Abs(now.Y - toolbarDragStart.Y) > SystemParameters.MinimumVerticalDragDistance * 2;

    //  The first visible button whose centre lies right of the cursor; past all of them, the menu.
    private string DropTarget(Point inStrip) {
        foreach (var button in UtilityToolstrip.Children.OfType<Button>().Where(b => b.Visibility == Visibility.Visible && b != MenuButton)) {
            double left = button.TranslatePoint(new Point(), UtilityToolstrip).X;
            if (inStrip.X < left + button.ActualWidth / 2) return utilityButtons.First(p => p.Value == button).Key;
        }
        return "menu";
    }

    //  The marker is inserted just before the button the tool will land in front of.
    private void ShowDropMarker(string beforeKey) {
        toolbarDropMarker ??= CreateDropMarker();
        var before = utilityButtons[beforeKey];
        int from = UtilityToolstrip.Children.IndexOf(before), slot = UtilityToolstrip.Children.IndexOf(toolbarDropMarker);
        // The marker already sits directly before the target, so it is not reinserted or animated.
        if (slot >= 0 && (slot == from - 1 || slot == from)) return;  //  already where it belongs
        if (slot >= 0) UtilityToolstrip.Children.Remove(toolbarDropMarker);
        // The index is looked up again because removing the marker shifts the buttons after it.
        UtilityToolstrip.Children.Insert(UtilityToolstrip.Children.IndexOf(before), toolbarDropMarker);
        if (MotionEnabled) toolbarDropMarker.BeginAnimation(FrameworkElement.HeightProperty, new DoubleAnimation(6, 22, TimeSpan.FromMilliseconds(140)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private Rectangle CreateDropMarker() {
        var marker = new Rectangle {
            Width = 3, Height = 22, RadiusX = 1.5, RadiusY = 1.5, Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false
        };
        marker.SetResourceReference(Shape.FillProperty, "ChromeFocus");
        return marker;
    }

    private void RemoveDropMarker() {
        if (toolbarDropMarker != null) UtilityToolstrip.Children.Remove(toolbarDropMarker);
    }

    private void MoveToolIntoMenu(string key, int place) {
        if (key == "menu" || !utilityButtons.TryGetValue(key, out var button)) return;
        var hidden = settings.Current.ToolbarHiddenItems.Where(item => item != key).ToList();
        // A place beyond the list appends at the end.
        hidden.Insert(Math.Clamp(place, 0, hidden.Count), key);
        // An unchanged list is not saved.
        if (hidden.SequenceEqual(settings.Current.ToolbarHiddenItems)) return;  //  dropped in place
        void Commit() {
            settings.Update("toolbarHiddenItems", hidden.ToArray());
            ApplyAppearancePreferences();
            // The collapsed button lets go of the shrink's held width and fade, so it has its size
            // again when Settings or AI Hunting shows it once more.
            button.BeginAnimation(FrameworkElement.WidthProperty, null);
            button.BeginAnimation(UIElement.OpacityProperty, null);
        }
        // A hidden button, or motion off, saves at once.
        if (!MotionEnabled || button.Visibility != Visibility.Visible) { Commit(); return; }  //  nothing to animate
        var shrink = new DoubleAnimation(button.ActualWidth, 0, TimeSpan.FromMilliseconds(190)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        // Saving waits for the shrink, so the button keeps its spot while it collapses.
        shrink.Completed += (_, _) => Commit();
        button.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(140)));
        button.BeginAnimation(FrameworkElement.WidthProperty, shrink);
    }

    private void MoveToolOntoToolbar(string key, string beforeKey) {
        if (key == "menu" || !utilityButtons.TryGetValue(key, out var button) || key == beforeKey) return;
        // Saved order comes first, then any key never saved. Distinct keeps the first occurrence,
        // and the dragged key is taken out.
        var order = settings.Current.ToolbarOrder.Concat(utilityButtons.Keys).Distinct(StringComparer.Ordinal).Where(k => k != key).ToList();
        var place = order.IndexOf(beforeKey);
        // If beforeKey is not found, the tool goes in just before the menu. Dragging c before b in
        // [a, b, menu] gives [a, c, b, menu].
        order.Insert(place < 0 ? order.IndexOf("menu") : place, key);
        order.Remove("menu");
        order.Add("menu");  //  the menu stays last
        // Visibility is read before ApplyAppearancePreferences can change it.
        bool wasHidden = button.Visibility != Visibility.Visible;
        settings.Update("toolbarOrder", order.ToArray());
        settings.Update("toolbarHiddenItems", settings.Current.ToolbarHiddenItems.Where(k => k != key).ToArray());
        ApplyAppearancePreferences();
        if (!MotionEnabled) return;
        double full = (double)FindResource("ToolbarButtonWidth");
        if (wasHidden) {
            var grow = new DoubleAnimation(0, full, TimeSpan.FromMilliseconds(260)) { EasingFunction = new BackEase { Amplitude = .35, EasingMode = EasingMode.EaseOut } };
            grow.Completed += (_, _) => button.BeginAnimation(FrameworkElement.WidthProperty, null);  //  hand the width back to layout
            button.BeginAnimation(FrameworkElement.WidthProperty, grow);
            button.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        } else {
            var pop = new ScaleTransform(1, 1);
            button.RenderTransformOrigin = new Point(.5, .5);
            button.RenderTransform = pop;
            var settle = new DoubleAnimation(.82, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = new BackEase { Amplitude = .5, EasingMode = EasingMode.EaseOut } };
            pop.BeginAnimation(ScaleTransform.ScaleXProperty, settle);
            pop.BeginAnimation(ScaleTransform.ScaleYProperty, settle);
        }
    }

    private MenuItem CreateToolsTrayItem(bool canCustomize) =>
        toolsTrayItem = MenuPanel(BuildToolsTray(canCustomize));

    private void RefreshToolsTray() {
        // Rebuilt only while the menu exists, so tile order follows the saved lists.
        if (appMenu != null && toolsTrayItem != null) toolsTrayItem.Header = BuildToolsTray(CanCustomizeToolbar);
    }
}
