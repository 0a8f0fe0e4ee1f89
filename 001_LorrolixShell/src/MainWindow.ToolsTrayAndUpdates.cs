/*
 * Builds the tray of toolbar tools the user has tucked away, and opens any tool by its key. While
 * a tile is dragged, it hides that tile, shows a placeholder slot and slides the other tiles to
 * their new places; toolTiles, toolPlace, toolStartedAt and toolDrag are the state this drag work
 * shares. It also sizes the two side tool columns around a page that keeps at least 320 DIP, reads
 * the JavaScript heap size of tabs that are awake, and records and reopens closed tabs. Last, it
 * answers the settings page's update messages: each message is checked on arrival, then queued to
 * the UI thread, where a per-tab UpdateViewState and a request id drop any reply that is no longer
 * current.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using CefSharp;
using CefSharp.DevTools.Page;
using CefSharp.Wpf.HwndHost;
using QRCoder;

namespace Lorrolix.Shell
{
    public partial class MainWindow : Window, IPageNotesController
    {
        /// <summary>
        /// Builds a header row and a bordered tile area holding one tile for each hidden toolbar
        /// item. It sets toolPlace to null because a new WrapPanel replaces the old one, so
        /// ShowToolPlace then makes a fresh placeholder instead of reusing one that may still
        /// belong to the old panel.
        /// </summary>
        private FrameworkElement BuildToolsTray(bool canCustomize)
        {
            var outer = new StackPanel { Margin = new Thickness(6, 4, 6, 4), Background = Brushes.Transparent };
            // Both text blocks share this single-cell Grid: the title sits at the left and the
            // hint is right-aligned, so they share one row without column definitions.
            var fieldNotes = new Grid { Margin = new Thickness(4, 0, 2, 4) };
            var yourTools = new TextBlock { Text = "Your tools", FontSize = 11.5, FontWeight = FontWeights.SemiBold };
            yourTools.SetResourceReference(TextBlock.ForegroundProperty, "ChromeSecondaryText");
            var howMove = new TextBlock
            {
                Text = canCustomize ? "Drag to move, or to the toolbar" : "Open a normal window to rearrange",
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            howMove.SetResourceReference(TextBlock.ForegroundProperty, "ChromeMutedText");
            fieldNotes.Children.Add(yourTools);
            fieldNotes.Children.Add(howMove);
            outer.Children.Add(fieldNotes);
            // Each tile is 32 DIP with a 1 DIP margin on each side, so 34 DIP per tool lets every
            // tool fit on one line; with 8 tools the panel is 272 DIP wide.
            toolTiles = new WrapPanel { Width = ToolbarTools.Length * 34, MinHeight = 34,
                HorizontalAlignment = HorizontalAlignment.Left };
            toolPlace = null;
            // Hidden keys keep their order from settings. A key with no match in ToolbarTools
            // gives the default tuple, whose Item1 is null, so the Where drops it.
            var hidden = settings.Current.ToolbarHiddenItems
                .Select(key => ToolbarTools.FirstOrDefault(tool => tool.Item1 == key))
                .Where(tool => tool.Item1 != null).ToArray();
            foreach (var (key, label, glyph) in hidden)
                toolTiles.Children.Add(ToolTile(key, label, glyph, canCustomize));
            var floor = new Grid();
            floor.Children.Add(toolTiles);
            // The hint sits over the empty WrapPanel in the same Grid cell. Because it is not
            // hit-test visible, it never takes mouse input from the tile area underneath.
            if (hidden.Length == 0)
            {
                var empty = new TextBlock
                {
                    Text = "Drag toolbar icons here to tuck them away.",
                    FontSize = 12,
                    Margin = new Thickness(8, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    IsHitTestVisible = false,
                };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "ChromeMutedText");
                floor.Children.Add(empty);
            }
            var tile = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(4), Child = floor };
            tile.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
            outer.Children.Add(tile);
            return outer;
        }

        /// <summary>
        /// Redraws the tray for a drag in progress: it hides the dragged tile, puts one placeholder
        /// at slot drag.Place among the other tiles, then animates every tile that moved.
        /// </summary>
        private void ShowToolPlace(ToolDrag drag)
        {
            var flow = toolTiles;
            if (flow == null) return;
            // Snapshot current geometry first, so the layout change the
            // placeholder causes can be animated from where tiles stood.
            var before = new Dictionary<UIElement, Point>();
            // Records where each visible child stood before any change, measured relative to the
            // panel. These are the starting points for the glide below.
            foreach (UIElement child in flow.Children)
                if (child.Visibility == Visibility.Visible)
                    before[child] = child.TranslatePoint(new Point(), flow);
            // Only Buttons are toggled. Every tile except the dragged key is set visible again, so
            // a tile hidden by an earlier call comes back.
            foreach (var tile in flow.Children.OfType<Button>())
                tile.Visibility = (string)tile.Tag == drag.Key ? Visibility.Collapsed : Visibility.Visible;
            // One placeholder, reused and repositioned between tiles so
            // its size never changes while the pointer moves.
            if (toolPlace != null) flow.Children.Remove(toolPlace);
            // A negative Place means there is no slot, so the placeholder stays out of the panel.
            if (drag.Place >= 0)
            {
                if (toolPlace == null)
                {
                    toolPlace = new Border
                    {
                        Width = ToolTileSize, Height = ToolTileSize, Margin = new Thickness(1),
                        CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1.5),
                        IsHitTestVisible = false,
                    };
                    toolPlace.SetResourceReference(Border.BorderBrushProperty, "ChromeFocus");
                    toolPlace.SetResourceReference(Border.BackgroundProperty, "ChromeHover");
                }
                // Place counts only the tiles other than the dragged one. With tiles A, B, C and B
                // dragged, Place 1 picks C, and the placeholder goes in at C's child index, which
                // still counts the collapsed B. A Place at or past the count appends it at the
                // end.
                var visible = flow.Children.OfType<Button>()
                    .Where(tile => (string)tile.Tag != drag.Key).ToArray();
                int index = drag.Place < visible.Length
                    ? flow.Children.IndexOf(visible[drag.Place]) : flow.Children.Count;
                flow.Children.Insert(index, toolPlace);
            }
            // With motion turned off, the new layout simply appears in one step.
            if (!MotionEnabled) return;
            // Glide each moved tile from its old position with an eased
            // transform that decays to rest; the real layout already
            // committed in one frame above, so nothing jitters.
            flow.UpdateLayout();
            foreach (UIElement child in flow.Children)
                if (child is Button && child.Visibility == Visibility.Visible && before.TryGetValue(child, out var previous))
                {
                    // TranslatePoint takes the render transform into account, so any offset left
                    // by an earlier glide is cleared before the new position is measured.
                    child.RenderTransform = Transform.Identity;
                    var now = child.TranslatePoint(new Point(), flow);
                    // Moves shorter than 1 DIP are not animated.
                    if ((previous - now).Length < 1) continue;
                    // The offset starts at old minus new and eases to zero over 150 ms. A tile
                    // that moved from x=68 to x=34 starts at +34, so it first appears where it was
                    // and then slides left into place.
                    var offset = new TranslateTransform(previous.X - now.X, previous.Y - now.Y);
                    child.RenderTransform = offset;
                    var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                    offset.BeginAnimation(TranslateTransform.XProperty,
                        new DoubleAnimation(0, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease });
                    offset.BeginAnimation(TranslateTransform.YProperty,
                        new DoubleAnimation(0, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease });
                }
        }

        // A fixed 32 DIP tile with a hand cursor and the icon as
        // content. Dragging moves it; a plain click opens the tool.
        private Button ToolTile(string key, string label, string glyph, bool canDrag)
        {
            // Tag holds the tool key; ShowToolPlace compares it with drag.Key to find the tile
            // being dragged.
            var tile = new Button
            {
                Width = ToolTileSize,
                Height = ToolTileSize,
                Margin = new Thickness(1),
                Cursor = Cursors.Hand,
                Tag = key,
                ToolTip = label + (canDrag
                    ? "\nDrag to move it, or onto the toolbar"
                    : ""),
            };
            tile.Template = TileTemplate();
            // FindResource throws if no resource has the glyph key. The stroke uses a resource
            // reference so it follows theme changes.
            var icon = new Path
            {
                Data = (Geometry)FindResource(glyph),
                Width = 16, Height = 16,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            icon.SetResourceReference(Shape.StrokeProperty, "ChromeText");
            tile.Content = icon;
            AutomationProperties.SetName(tile, label);
            tile.Click += (_, _) => OpenTool(key);
            // Tiles that cannot be dragged get no mouse tracking and no keyboard move handler.
            if (!canDrag) return tile;
            // The press point is stored relative to the panel and cleared on release. A move
            // counts toward a drag only after a press on this tile.
            tile.PreviewMouseLeftButtonDown += (_, press) =>
                toolStartedAt = press.GetPosition(toolTiles);
            tile.PreviewMouseLeftButtonUp += (_, _) => toolStartedAt = null;
            tile.PreviewMouseMove += (_, move) =>
            {
                if (move.LeftButton != MouseButtonState.Pressed || toolStartedAt == null)
                    return;
                var point = move.GetPosition(toolTiles);
                var start = toolStartedAt.Value;
                // A drag starts only past 5 DIP of travel and only if no drag is already running.
                // A move of 3 right and 4 down has a length of exactly 5, so it still counts as a
                // click.
                if (toolDrag == null && new Vector(point.X - start.X, point.Y - start.Y).Length > 5)
                {
                    // Past the small threshold it is a move, not a
                    // click: start the drag, capture the mouse, and
                    // leave the Button translucent.
                    BeginToolDrag(key, fromMenu: true);
                    // Capturing the mouse keeps move and release events coming to this tile even
                    // after the pointer leaves it.
                    tile.CaptureMouse();
                    tile.Opacity = 0.3;
                }
            };
            tile.PreviewKeyDown += (_, press) => MoveToolTileWithKeyboard(tile, key, press);
            return tile;
        }

        // One shared tile template: a rounded Border that fills on
        // hover and press.
        private static ControlTemplate TileTemplate()
        {
            // The template is built once and cached in the static field. Sealing it lets every
            // tile share it.
            if (tileTemplate != null) return tileTemplate;
            // The Border is named "Surface" so the trigger setters can target it by name.
            var visual = new FrameworkElementFactory(typeof(Border), "Surface");
            visual.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            visual.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            visual.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var template = new ControlTemplate(typeof(Button)) { VisualTree = visual };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // A DynamicResourceExtension as the setter value lets hover colours follow theme
            // changes.
            hover.Setters.Add(new Setter(Border.BackgroundProperty,
                new DynamicResourceExtension("ChromeHover"), "Surface"));
            template.Triggers.Add(hover);
            // The press trigger is added after the hover trigger, so when both are true WPF
            // applies the later one and the pressed colour shows.
            var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            press.Setters.Add(new Setter(Border.BackgroundProperty,
                new DynamicResourceExtension("ChromePressed"), "Surface"));
            template.Triggers.Add(press);
            template.Seal();
            tileTemplate = template;
            return template;
        }

        /// <summary>
        /// Closes every popup first, then runs the tool for the key. An unknown key only closes the
        /// popups, and "player" does nothing without an active tab.
        /// </summary>
        private void OpenTool(string key)
        {
            CloseAllPopups();
            switch (key)
            {
                case "player":
                    if (activeTab != null) OpenFloatingPlayer(activeTab);
                    break;
                case "music":
                    // Calls the existing click handler, giving it MenuButton as the sender and new
                    // Click event args.
                    OpenMusicFinder(MenuButton, new RoutedEventArgs(ButtonBase.ClickEvent));
                    break;
                case "logins":
                    OpenSettingsTab("logins");
                    break;
                case "dock":
                    ShowNotesTray();
                    break;
                case "reminders":
                    OpenReminders();
                    break;
                case "calculator":
                    OpenCalculator();
                    break;
                case "hunting":
                    OpenAiHunting();
                    break;
                case "extensions":
                    ShowExtensionManager(false, null);
                    break;
                case "downloads":
                    ShowDownloads(MenuButton, new RoutedEventArgs(ButtonBase.ClickEvent));
                    break;
                case "settings":
                    OpenSettingsTab();
                    break;
            }
        }

        /// <summary>
        /// Marks the event handled so it does not bubble up to parent handlers.
        /// </summary>
        private void OpenModsFromToolbar(object sender, RoutedEventArgs e) { OpenModsManager(); e.Handled = true; }

        /// <summary>
        /// Asks for room before a side tool opens: the inspector needs 360 DIP and the website
        /// panel 320. For example, with width 1000, a 240 sidebar, the inspector and the other
        /// panel open, 1000-240-360-320 = 80, which is under 320, so the user is asked. Answering
        /// No or closing the box returns false. Yes hides the sidebar and closes the other tool,
        /// then returns true without measuring again.
        /// </summary>
        private bool ReserveSideToolSpace(bool inspector)
        {
            // Uses the window width while the workspace has not been laid out yet and its width is
            // still 0.
            double width = BrowserWorkspace.ActualWidth > 0 ? BrowserWorkspace.ActualWidth : ActualWidth;
            double sidebar = verticalSidebarOpen ? VerticalSidebar.Width : 0;
            bool otherOpen = inspector ? websitePanelSurface?.Visibility == Visibility.Visible : inspectorSurface?.Visibility == Visibility.Visible;
            double wanted = inspector ? 360 : 320;
            double otherWanted = otherOpen ? (inspector ? 320 : 360) : 0;
            if (width - sidebar - wanted - otherWanted < 320)
            {
                if (LorrolixMessageBox.Show(this, "Opening this tool needs more room. Hide the vertical tab sidebar and collapse the other side tool, if open? Your main website will keep at least 320 DIP of width.",
                    "Make room for tool", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return false;
                SetVerticalSidebarOpen(false);
                if (inspector) CollapseWebsitePanel(); else CloseInspector();
            }
            return true;
        }

        /// <summary>
        /// Column 0 holds the inspector and column 2 the website panel, and 320 DIP is kept for the
        /// page. With 900 available and both open, 580 is free: the inspector gets min(360, 290) =
        /// 290 and the panel gets min(320, 290) = 290. Below 720 with both open, the inspector is
        /// closed; at 700, the panel gets 320.
        /// </summary>
        private void RefreshSideToolWidths()
        {
            if (closed || BrowserToolsGrid.ColumnDefinitions.Count < 3) return;
            double available = BrowserToolsGrid.ActualWidth;
            if (available <= 0) return;
            bool inspectorOpen = inspectorSurface?.Visibility == Visibility.Visible;
            bool websiteOpen = websitePanelSurface?.Visibility == Visibility.Visible;
            if (inspectorOpen && websiteOpen && available < 720) { CloseInspector(); inspectorOpen = false; }
            // Clamps to zero, so a grid narrower than 320 gives both columns zero width.
            // inspectorWidth never exceeds freeWidth, so websiteWidth is never negative.
            double freeWidth = Math.Max(0, available - 320);
            double inspectorWidth = inspectorOpen ? Math.Min(360, websiteOpen ? freeWidth / 2 : freeWidth) : 0;
            double websiteWidth = websiteOpen ? Math.Min(320, freeWidth - inspectorWidth) : 0;
            BrowserToolsGrid.ColumnDefinitions[0].Width = new GridLength(inspectorWidth);
            BrowserToolsGrid.ColumnDefinitions[2].Width = new GridLength(websiteWidth);
        }

        /// <summary>
        /// The sleep sweep is on if a positive hibernation time or a positive memory limit is set.
        /// </summary>
        private bool SleepSweepEnabled =>
            settings.Current.HibernationMinutes > 0 || settings.Current.TabMemoryLimitMb > 0;

        /// <summary>
        /// Always false when HibernationMinutes is zero or less. lastActive is compared with
        /// UtcNow, so it must be a UTC time.
        /// </summary>
        private bool IdleLongEnough(DateTime lastActive) =>
            settings.Current.HibernationMinutes > 0 &&
            DateTime.UtcNow - lastActive >= TimeSpan.FromMinutes(settings.Current.HibernationMinutes);

        /// <summary>
        /// Returns the page's used JS heap in bytes and also stores it on tab.JsHeapBytes. It
        /// returns null when scripts can't run, the call fails, performance.memory is missing and
        /// -1 comes back, or the result will not convert.
        /// </summary>
        private async Task<long?> MeasureTabHeapAsync(BrowserTab tab)
        {
            if (!CanUsePageTools(tab) || !NativeRenderer.LorrolixCanRunScripts(tab.Browser))
                return null;
            var browser = tab.Browser;
            try
            {
                var script = await NativeRenderer.LorrolixEvaluateAsync(browser,
                    "(() => { const m = performance.memory; return m ? m.usedJSHeapSize : -1; })()",
                    TimeSpan.FromSeconds(1));
                // The browser was captured before the await. If the tab has a different browser
                // now, the figure belongs to the old one and is dropped.
                if (!ReferenceEquals(tab.Browser, browser) || !script.Success || script.Result == null) return null;
                var measured = Convert.ToInt64(script.Result, CultureInfo.InvariantCulture);
                if (measured < 0) return null;
                tab.JsHeapBytes = measured;
                return measured;
            }
            catch (Exception ex) when (IsPageScriptFailure(ex) || ex is FormatException or InvalidCastException or OverflowException)
            {
                return null;
            }
        }

        // Heap figures refresh only when asked, on the awake tabs, at
        // most once per five seconds; a measurement wakes no tab.
        private async void MeasureAwakeTabsSoon()
        {
            // The flag stops runs from overlapping, and the timestamp is set at the start of each
            // run. A call at t=0 runs, a call at t=3 s returns at once, and a call at t=6 s runs
            // if the first one has finished.
            if (panelMeasureRunning || DateTime.UtcNow - lastPanelMeasureUtc < TimeSpan.FromSeconds(5)) return;
            panelMeasureRunning = true;
            lastPanelMeasureUtc = DateTime.UtcNow;
            try
            {
                // Iterates over a copy, because the awaits let the tab list change mid-loop. Tabs
                // are measured one at a time, and dormant tabs are skipped.
                foreach (var tab in tabs.ToArray())
                    if (!tab.IsDormant) await MeasureTabHeapAsync(tab);
            }
            finally { panelMeasureRunning = false; }
        }

        // ----- Sessions -----

        private void RememberClosedTab(BrowserTab tab)
        {
            // Private, burning, transferring and failed-burn tabs, and reader pages, are never
            // recorded.
            if (tab.IsPrivate || tab.IsBurning || tab.IsTransferring || tab.BurnError != null || IsReaderPage(tab.Address)) return;
            // Prefers the failed address, then the pending one, then the current one, so a tab
            // that was still loading reopens at its target. The address is kept only if it has a
            // site key or is the start or settings page.
            string address = RecoveryAddress(tab);
            if (SiteZoomStore.SiteKey(address) == null && !IsStartPage(address) && !IsSettingsPage(address)) return;
            services.ClosedTabs.Record(new ClosedTabSnapshot(tab.Session.SessionId, address, tab.Title, tab.IsPinned,
                tab.KeepAwake, tab.IsMuted, tab.Group?.Name));
        }

        private static string RecoveryAddress(BrowserTab tab) => tab.FailedAddress ?? tab.PendingAddress ?? tab.Address;

        private void ReopenClosedTab()
        {
            // Peek leaves the snapshot in the store. It is removed only after AddTab succeeds, so
            // a failed reopen can be tried again. Private windows never reopen tabs.
            if (closed || clearingBrowsingData || IsPrivateWindow || services.ClosedTabs.Peek() is not ClosedTabSnapshot snapshot) return;
            if (isFullscreen) ChangeFullscreen(false);
            var tab = AddTab(snapshot.Address, select: true, pinned: snapshot.Pinned, keepAwake: snapshot.KeepAwake);
            if (tab == null) return;
            services.ClosedTabs.Remove(snapshot);
            tab.Title = snapshot.Title;
            tab.IsMuted = snapshot.Muted;
            // Only an unpinned snapshot with a group name is regrouped. It joins the first
            // non-private group with that name, or a new group with a fresh id, and the group is
            // expanded so the tab can be seen.
            if (!snapshot.Pinned && snapshot.GroupName is string name)
                tab.Group = tabs.Where(entry => !entry.IsPrivate).Select(entry => entry.Group).FirstOrDefault(group => group != null && group.Name == name)
                    ?? new TabGroup(Guid.NewGuid().ToString("N"), name, false);
            if (tab.Group != null) tab.Group.IsCollapsed = false;
            ApplyMute(tab);
            RefreshTabGroupStrip();
            SaveSessionSnapshot(false);
        }

        // An update view is current only while its tab, browser,
        // settings document and page are still the ones it was opened for.
        private bool CurrentUpdateView(BrowserTab tab, ChromiumWebBrowser browser, UpdateViewState state) =>
            !closed && !tab.IsBurning && !clearingBrowsingData && IsCurrentBrowser(tab, browser) &&
            updateViews.TryGetValue(tab, out var current) && ReferenceEquals(current, state) &&
            IsSettingsPage(browser.Address) && tab.SettingsDocumentId == state.DocumentId && IsCurrent(state.Page);

        /// <summary>
        /// The message type and the id lengths are checked before anything is queued: documentId
        /// must be 1 to 80 characters and requestId 1 to 64, otherwise the message is ignored.
        /// </summary>
        private void ReceiveUpdatesMessage(BrowserTab tab, ChromiumWebBrowser browser,
            string type, IDictionary<string, object> message)
        {
            if (type is not ("lorrolix.settings.updates.get" or "lorrolix.settings.updates.check" or "lorrolix.settings.updates.cancel" or "lorrolix.settings.updates.artifact") ||
                !message.TryGetValue("documentId", out var documentValue) || documentValue is not string documentId ||
                documentId.Length is < 1 or > 80 ||
                !message.TryGetValue("requestId", out var requestValue) || requestValue is not string requestId ||
                requestId.Length is < 1 or > 64) return;
            // The page is read when the message arrives and checked again in the queued callback,
            // so a message from a page that has since navigated is dropped.
            var observed = services.Documents.CurrentPage(tab.Session.SessionId);
            long? artifactIndex = message.TryGetValue("index", out var indexValue) ? ReadHistoryEpoch(indexValue) : null;
            // A revision is kept only if it has 1 to 80 characters; otherwise it is null and
            // artifact requests fail.
            string displayedRevision = message.TryGetValue("revision", out var revisionValue) && revisionValue is string revision &&
                revision.Length is > 0 and <= 80 ? revision : null;
            QueueUi(async () =>
            {
                if (observed == null || !IsCurrent(observed) || !IsCurrentBrowser(tab, browser) ||
                    !IsSettingsPage(browser.Address) || tab.SettingsDocumentId != documentId ||
                    tab.IsBurning || clearingBrowsingData)
                    return;
                // A view starts over when there is none or when its page or document differs.
                // Artifact and cancel messages need an existing view, so they stop here; get and
                // check retire the old view first.
                if (!updateViews.TryGetValue(tab, out var state) || state.Page != observed || state.DocumentId != documentId)
                {
                    if (type is "lorrolix.settings.updates.artifact" or "lorrolix.settings.updates.cancel") return;
                    RetireUpdatesView(tab);
                    state = updateViews[tab] = new UpdateViewState(observed, documentId);
                }
                // An artifact index is trusted only against the result the page is showing. If
                // revision R showed 3 artifacts, index 2 opens the third, while index 3, a stale
                // revision or a running check is ignored.
                if (type == "lorrolix.settings.updates.artifact")
                {
                    var artifacts = state.DisplayedResult?.Release?.Artifacts;
                    if (displayedRevision != null && displayedRevision == state.DisplayedRevision && state.Check == null &&
                        artifacts != null && artifactIndex >= 0 && artifactIndex < artifacts.Length && CurrentUpdateView(tab, browser, state))
                    {
                        var artifact = artifacts[checked((int)artifactIndex.Value)];
                        // The artifact's URL goes through RequirePublicHttps before any tab is
                        // added. The new tab receives the settings tab's IsPrivate flag.
                        ReleaseFeedClient.RequirePublicHttps(new Uri(artifact.Url));
                        AddTab(artifact.Url, true, tab.IsPrivate);
                    }
                    return;
                }
                // Every get, check or cancel stops the running check and clears the shown result,
                // and its requestId becomes the latest. Replies to older requests then fail the
                // requestId check.
                state.Check?.Cancel(); state.Check = null;
                services.ReleaseUpdates.RetireDocument(observed.SessionId);
                state.DisplayedRevision = null; state.DisplayedResult = null; state.RequestId = requestId;
                if (type == "lorrolix.settings.updates.cancel") return;
                if (browser is not TabWebBrowser documentBrowser) return;
                // The navigation version is captured here, so the callback given to CheckAsync can
                // tell whether the page has navigated since.
                long navigationVersion = documentBrowser.NativeNavigationVersion;
                var cancellation = new CancellationTokenSource(); state.Check = cancellation;
                try
                {
                    var endpoint = ReleaseFeedClient.ConfiguredEndpoint;
                    // Only a "check" with a configured endpoint reaches the network. A "get", or a
                    // check with no endpoint, reads the cache on the thread pool, possibly with a
                    // null endpoint.
                    UpdateCheckResult result = type == "lorrolix.settings.updates.check" && endpoint != null
                        ? await services.ReleaseUpdates.CheckAsync(endpoint, !tab.IsPrivate, cancellation.Token, observed.SessionId,
                            () => documentBrowser.NativeNavigationVersion == navigationVersion && services.Documents.IsCurrent(observed, navigationVersion))
                        : await Task.Run(() => services.ReleaseUpdates.ReadCached(endpoint), cancellation.Token);
                    // After each await, the view must still be current, this request must still be
                    // the latest, and the check must not be cancelled.
                    if (!CurrentUpdateView(tab, browser, state) || requestId != state.RequestId ||
                        cancellation.IsCancellationRequested) return;
                    var notes = await Task.Run(ReadBundledReleaseNotes, cancellation.Token);
                    if (!CurrentUpdateView(tab, browser, state) || requestId != state.RequestId ||
                        cancellation.IsCancellationRequested) return;
                    var informational = typeof(App).Assembly
                        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;
                    // The text after the first '+' is the source identifier, so "x.y+rev" gives
                    // "rev".
                    string sourceRevision = informational.Contains('+') ? informational[(informational.IndexOf('+') + 1)..] : "Source identifier not embedded";
                    // A fresh random revision is made for each render. The page sends it back with
                    // artifact requests, and it is matched against DisplayedRevision.
                    string renderRevision = Guid.NewGuid().ToString("N");
                    string payload = JsonSerializer.Serialize(new
                    {
                        documentId,
                        requestId,
                        revision = renderRevision,
                        installed = ReleaseInfo.DisplayVersion,
                        informationalVersion = informational,
                        source = sourceRevision,
                        configured = endpoint != null,
                        feedEndpoint = endpoint?.AbsoluteUri,
                        status = result.State.ToString(),
                        result.Message,
                        result.LastSuccessUtc,
                        result.IsCached,
                        result.CacheError,
                        release = result.Release,
                        bundled = notes,
                        summary = NormalizeReleaseSummary(notes),
                        installer = "Installer packages are managed separately. This page does not download or install updates automatically.",
                    }, BridgeJson);
                    // The result and revision are stored only once the payload is built, so
                    // artifact requests can match only a result that was fully sent.
                    state.DisplayedResult = result; state.DisplayedRevision = renderRevision;
                    // The script runs without waiting for it, and optional chaining means a page
                    // with no receiveUpdates function raises no error.
                    _ = browser.ExecuteScriptAsync("window.lorrolixSettings?.receiveUpdates(" + payload + ");");
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    // The error is shown only if this request is still current. Clearing the shown
                    // result makes later artifact requests fail.
                    if (CurrentUpdateView(tab, browser, state) && requestId == state.RequestId && !cancellation.IsCancellationRequested)
                    {
                        state.DisplayedRevision = null; state.DisplayedResult = null;
                        _ = browser.ExecuteScriptAsync("window.lorrolixSettings?.receiveUpdates(" + JsonSerializer.Serialize(new
                        {
                            documentId,
                            requestId,
                            status = "Invalid",
                            message = "Update information unavailable. " + ex.Message,
                        }, BridgeJson) + ");");
                    }
                    return;
                }
                finally { if (ReferenceEquals(state.Check, cancellation)) state.Check = null; cancellation.Dispose(); }
            }, DispatcherPriority.Normal);
        }
    }
}
