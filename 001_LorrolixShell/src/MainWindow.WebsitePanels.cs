/*
 * Manages a side website panel and the split-view divider of the browser window. Saved panel sites
 * are loaded from a profile JSON file (or built-in defaults), kept in websitePanelEntries, shown
 * both in a choice box and as icon chips, and written back by replacing the file with a temporary
 * copy. NavigateWebsitePanel creates one panel browser tab on demand, with its own session,
 * request, permission, download and page-filter handlers, or reloads the existing one.
 * CloseWebsitePanel undoes that wiring in order and hands the session to a background release that
 * waits for the browser to report closure. The last methods set up the workspace columns and
 * resize them while the split divider is dragged.
 */
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;
using Lorrolix.Shell.Infrastructure;
using Lorrolix.Shell.Browsing;
using Lorrolix.Shell.Security;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// Builds a 30×30 icon button from path markup, stroked with the ChromeText resource reference
    /// so the icon follows theme changes; the automation name is set because the button's only
    /// content is a shape.
    /// </summary>
    private Button PanelIconButton(string glyph, string name, RoutedEventHandler action)
    {
        var path = new System.Windows.Shapes.Path { Data = Geometry.Parse(glyph), Width = 13, Height = 13, Stretch = Stretch.Uniform, StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        path.SetResourceReference(Shape.StrokeProperty, "ChromeText");
        var button = new Button { Content = path, Width = 30, Height = 30, ToolTip = name, Style = (Style)FindResource("AddressEndButton") };
        AutomationProperties.SetName(button, name);
        button.Click += action;
        return button;
    }

    /// <summary>
    /// Rebuilds every chip from scratch on each call. A chip counts as selected only when it is the
    /// same object instance as the choice box's SelectedItem, not just an entry with equal values.
    /// </summary>
    private void PaintWebsitePanelChips()
    {
        if (websitePanelChips is null) return;
        websitePanelChips.Children.Clear();
        foreach (var entry in websitePanelEntries)
        {
            var selected = ReferenceEquals(websitePanelChoices?.SelectedItem, entry);
            var image = new Image { Width = 18, Height = 18, Source = SuggestionIcons.ForQuery(entry.Address, services.Favicons) };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            var ring = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(selected ? 1.5 : 1), Child = image };
            ring.SetResourceReference(Border.BackgroundProperty, selected ? "ChromeSelectedTab" : "ChromeInput");
            ring.SetResourceReference(Border.BorderBrushProperty, selected ? "ChromeSecondaryText" : "ChromeDivider");
            // The template holds only a ContentPresenter, so the default button chrome is dropped
            // and the rounded ring is the whole visual.
            var button = new Button { Content = ring, Margin = new Thickness(0, 0, 8, 8), ToolTip = entry.Title, Cursor = Cursors.Hand, Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><ContentPresenter/></ControlTemplate>") };
            AutomationProperties.SetName(button, "Open side page " + entry.Title);
            // The selected flag is captured at paint time, so hovering a selected chip leaves its
            // highlight alone until the next repaint.
            button.MouseEnter += (_, _) => { if (!selected) ring.SetResourceReference(Border.BackgroundProperty, "ChromeHover"); };
            button.MouseLeave += (_, _) => { if (!selected) ring.SetResourceReference(Border.BackgroundProperty, "ChromeInput"); };
            var target = entry;
            // Clearing the selection first makes clicking the chip of the already selected entry
            // still count as a selection change.
            button.Click += (_, _) => { if (websitePanelChoices is not null) { websitePanelChoices.SelectedItem = null; websitePanelChoices.SelectedItem = target; } };
            websitePanelChips.Children.Add(button);
        }
        if (websitePanelRemove is not null)
        {
            // Remove is enabled only while an entry is selected, and is dimmed to 40% opacity
            // otherwise.
            websitePanelRemove.IsEnabled = websitePanelChoices?.SelectedItem is not null;
            websitePanelRemove.Opacity = websitePanelRemove.IsEnabled ? 1 : .4;
        }
    }

    private void MarkWebsitePanel(string address)
    {
        if (websitePanelChoices is null) return;
        markingWebsitePanel = true;
        try { websitePanelChoices.SelectedItem = websitePanelEntries.FirstOrDefault(entry => NormalizePanelAddress(entry.Address) == address); }
        finally { markingWebsitePanel = false; }
    }

    private Button ToolsButton(string label, RoutedEventHandler action)
    {
        var button = new Button { Content = label, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(2, 0, 0, 0), BorderThickness = new Thickness(0), MinHeight = 26 };
        button.SetResourceReference(Control.BackgroundProperty, "ChromeRaised");
        button.SetResourceReference(Control.ForegroundProperty, "ChromeText");
        button.Click += action;
        return button;
    }

    /// <summary>
    /// Private windows skip the file and get the defaults. A file that exists and holds a valid
    /// empty array counts as loaded, so no defaults are added.
    /// </summary>
    private void LoadWebsitePanels()
    {
        var loaded = false;
        if (!IsPrivateWindow)
        {
            try
            {
                var usagePath = ProfilePaths.FilePath("website-panels.json");
                if (File.Exists(usagePath))
                {
                    // Files over 131072 bytes are rejected before being read into memory.
                    if (new FileInfo(usagePath).Length > 131072)
                        throw new InvalidDataException("Saved website panels exceed their limit.");
                    var stored = JsonSerializer.Deserialize<WebsitePanelEntry[]>(File.ReadAllText(usagePath)) ?? [];
                    // Validation is all-or-nothing: too many entries, a null entry, a title
                    // outside 1–80 characters, or any address NormalizePanelAddress rejects
                    // discards the whole file.
                    if (stored.Length > MaximumTabPreviews || stored.Any(entry => entry is null || entry.Title is not { Length: > 0 and <= 80 } || NormalizePanelAddress(entry.Address) is null))
                        throw new InvalidDataException("Saved website panels are invalid.");
                    websitePanelEntries.AddRange(stored);
                    loaded = true;
                }
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
                // Clearing this flag makes PersistWebsitePanels refuse to write, so the unreadable
                // file is not overwritten by the defaults.
                websitePanelStoreReadable = false;
                CrashLog.Write("Website panels could not be loaded", exception);
            }
        }
        if (!loaded)
        {
            websitePanelEntries.AddRange(new WebsitePanelEntry[]
            {
                new("Calendar", "https://calendar.google.com/"), new("Dictionary", "https://en.wiktionary.org/"), new("Messages", "https://web.whatsapp.com/")
            });
        }
        RefreshWebsitePanelChoices();
    }

    /// <summary>
    /// Setting ItemsSource to null first forces the control to read the list again, since assigning
    /// the same collection instance would not.
    /// </summary>
    private void RefreshWebsitePanelChoices()
    {
        if (websitePanelChoices is null) return;
        websitePanelChoices.ItemsSource = null;
        websitePanelChoices.ItemsSource = websitePanelEntries;
        PaintWebsitePanelChips();
    }

    private static string? NormalizePanelAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address) || address.Length > 2048) return null;
        var candidate = address.Trim();
        if (!candidate.Contains("://", StringComparison.Ordinal)) candidate = "https://" + candidate;
        return Uri.TryCreate(candidate, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && !string.IsNullOrWhiteSpace(uri.Host) && string.IsNullOrEmpty(uri.UserInfo)
            ? uri.AbsoluteUri : null;
    }

    private void OpenWebsitePanel(BrowserTab tab)
    {
        // Re-queues itself onto the UI thread when called from another thread, such as a browser
        // callback.
        if (!Dispatcher.CheckAccess()) { QueueUi(() => OpenWebsitePanel(tab), System.Windows.Threading.DispatcherPriority.Normal); return; }
        var address = NormalizePanelAddress(tab.Address);
        // A tab whose address is not http or https opens the panel on its default page instead.
        if (address is not null) NavigateWebsitePanel(address, tab.IsPrivate);
        else OpenWebsitePanelManager();
    }


    /// <summary>
    /// Opens the first saved entry, or the Wiktionary page when the list is empty; nothing happens
    /// after the window has closed or while browsing data is being cleared.
    /// </summary>
    private void OpenWebsitePanelManager()
    {
        if (closed || clearingBrowsingData) return;
        NavigateWebsitePanel(websitePanelEntries.FirstOrDefault()?.Address ?? "https://en.wiktionary.org/");
    }

    private void NavigateWebsitePanel(string address, bool? isPrivate = null)
    {
        if (closed || clearingBrowsingData || websitePanelSurface is null || websitePanelView is null) return;
        var normalized = NormalizePanelAddress(address);
        if (normalized is null)
        {
            LorrolixMessageBox.Show(this, "Enter an HTTP or HTTPS website address.", "Website panels");
            return;
        }
        if (isFullscreen) ChangeFullscreen(false);
        // Aborts when no room can be reserved for the side tool.
        if (!ReserveSideToolSpace(false)) return;
        // Because ?? binds looser than ==, privacy comes from a private window, then the explicit
        // argument, then the current panel tab, then the active tab, and is false when none is
        // set. A panel whose privacy differs is closed so that a new tab with a matching session
        // replaces it.
        var wantedPrivate = IsPrivateWindow || (isPrivate ?? websitePanelTab?.IsPrivate ?? activeTab?.IsPrivate == true);
        if (websitePanelTab is not null && websitePanelTab.IsPrivate != wantedPrivate) CloseWebsitePanel();
        if (websitePanelTab is null)
        {
            TabSession? session = null;
            // Holds the browser so it can be disposed if creation fails before websitePanelTab is
            // assigned; after that assignment, failure cleanup goes through CloseWebsitePanel.
            ChromiumWebBrowser? transferringBrowser = null;
            try
            {
                var created = sessionFactory.Create(wantedPrivate);
                session = created;
                // The session is registered at once, so every failure path below can dispose it
                // and remove it again.
                ownedSessions.Add(created);
                var browser = new TabWebBrowser { SupportsExtensions = !wantedPrivate, RequestContext = created.Context, Address = normalized, Visibility = Visibility.Visible };
                transferringBrowser = browser;
                var tab = new BrowserTab(browser, created) { Address = normalized };
                var permissionHandler = CreatePermissionHandler(browser, created, BrowserPurpose.Panel);
                browser.PermissionHandler = permissionHandler;
                websitePanelTab = tab;
                browser.KeyboardHandler = new ShellKeyboardHandler(this);
                browser.LifeSpanHandler = new WebsitePanelLifeSpanHandler(this, tab);
                // Session ids are passed only for private sessions. The predicate is true for any
                // URL other than about:blank that NormalizePanelAddress rejects. The document hook
                // reads browser.PrepareShieldDocument at call time, so it picks up the filter
                // assigned below and falls back to a completed task after DetachBrowserEvents
                // clears it.
                browser.RequestHandler = protection.CreateRequestHandler(
                    wantedPrivate ? created.SessionId : null,
                    browser.RecordNavigationStarting,
                    (url, _) => url != "about:blank" && NormalizePanelAddress(url) is null,
                    prepareDocument: o => browser.PrepareShieldDocument?.Invoke(o) ?? Task.CompletedTask);
                var activity = new TabActivityGuard(browser, services.Downloads, wantedPrivate, downloadWindowScope);
                tab.Activity = activity;
                browser.DownloadHandler = activity.DownloadHandler;
                var pageFilter = new BravePageFilter(browser, protection, wantedPrivate ? created.SessionId : null);
                tab.PageFilter = pageFilter;
                browser.PrepareShieldDocument = pageFilter.PrepareMainDocumentAsync;
                // Ignores initialization events from a replaced or disposed browser and repeated
                // ones. InitializationComplete is set before awaiting so a second event cannot
                // start the observers twice, and an observer failure is only logged, leaving the
                // panel usable.
                EventHandler initialized = (_, _) => QueueUi(async () =>
                {
                    if (!ReferenceEquals(websitePanelTab, tab) || browser.IsDisposed || !browser.IsBrowserInitialized || tab.InitializationComplete) return;
                    tab.InitializationComplete = true;
                    try { await Task.WhenAll(activity.InitializeAsync(), pageFilter.InitializeAsync()); }
                    catch (Exception exception) { CrashLog.Write("Website panel observers unavailable", exception); }
                }, System.Windows.Threading.DispatcherPriority.Normal);
                browser.IsBrowserInitializedChanged += initialized;
                // Undoes the hook, the event subscription and the permission handler;
                // CloseWebsitePanel calls this during teardown.
                tab.DetachBrowserEvents = () =>
                {
                    browser.PrepareShieldDocument = null;
                    browser.IsBrowserInitializedChanged -= initialized;
                    permissionHandler.Dispose();
                };
                // On navigation, cancels pending permission requests from the previous page,
                // records the new address in the session, and updates the address box only when
                // the user is not typing in it.
                tab.AddressChangedHandler = (_, _) =>
                {
                    if (!ReferenceEquals(websitePanelTab, tab) || browser.IsDisposed) return;
                    tab.Address = browser.Address;
                    permissionHandler.CancelPending();
                    created.TrackAddress(tab.Address);
                    if (websitePanelAddress is not null && !websitePanelAddress.IsKeyboardFocusWithin) websitePanelAddress.Text = tab.Address;
                };
                BrowserAddressDescriptor.AddValueChanged(browser, tab.AddressChangedHandler);
                websitePanelView.Children.Add(tab.Container);
                tab.Container.Visibility = Visibility.Visible;
            }
            catch (Exception exception)
            {
                // Once the tab is assigned, CloseWebsitePanel does the full cleanup, including
                // session release. Otherwise the browser and session are disposed here and the
                // session is unregistered.
                if (websitePanelTab is not null) CloseWebsitePanel();
                else
                {
                    transferringBrowser?.Dispose();
                    if (session is not null) { session.Dispose(); ownedSessions.Remove(session); }
                }
                LorrolixMessageBox.Show(this, exception.Message, "Website panels");
                return;
            }
        }
        else websitePanelTab.Browser.Load(normalized);
        websitePanelAddress.Text = normalized;
        MarkWebsitePanel(normalized);
        websitePanelSurface.Visibility = Visibility.Visible;
        // Opens the panel column at 320 pixels; CollapseWebsitePanel sets it back to zero.
        BrowserToolsGrid.ColumnDefinitions[2].Width = new GridLength(320);
        RefreshSideToolWidths();
    }

    /// <summary>
    /// Saves the address box text as a new entry. Private panels are never written to the profile.
    /// An address already saved, compared exactly after normalization, is only selected again.
    /// </summary>
    private void SaveWebsitePanel()
    {
        if (IsPrivateWindow || websitePanelTab?.IsPrivate == true)
        {
            LorrolixMessageBox.Show(this, "Private website panels are kept only while open.", "Website panels");
            return;
        }
        var address = NormalizePanelAddress(websitePanelAddress?.Text);
        if (address is null) return;
        var existing = websitePanelEntries.FirstOrDefault(entry => entry.Address == address);
        if (existing is not null) { MarkWebsitePanel(address); return; }
        if (websitePanelEntries.Count >= MaximumTabPreviews)
        {
            LorrolixMessageBox.Show(this, "A profile can save up to 24 website panels.", "Website panels");
            return;
        }
        var host = new Uri(address).Host;
        websitePanelEntries.Add(new WebsitePanelEntry(host.Length <= 80 ? host : host[..80], address));
        PersistWebsitePanels();
        RefreshWebsitePanelChoices();
        MarkWebsitePanel(address);
    }

    private void RemoveWebsitePanel()
    {
        if (websitePanelChoices?.SelectedItem is not WebsitePanelEntry entry) return;
        websitePanelEntries.Remove(entry);
        // In private windows the removal changes only the in-memory list.
        if (!IsPrivateWindow) PersistWebsitePanels();
        RefreshWebsitePanelChoices();
    }

    /// <summary>
    /// The refusal for an unreadable store is thrown here so it reaches the same message box as
    /// real I/O errors. The list is written to a uniquely named temporary file and then moved over
    /// the target, so the saved file is only ever replaced by a complete write. The finally deletes
    /// the temporary file whenever the move did not happen, and the in-memory list keeps its
    /// changes either way.
    /// </summary>
    private void PersistWebsitePanels()
    {
        try
        {
            if (!websitePanelStoreReadable) throw new IOException("Saved website panels could not be loaded. Their file has been preserved.");
            Directory.CreateDirectory(ProfilePaths.DataDirectory);
            var path = ProfilePaths.FilePath("website-panels.json");
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(websitePanelEntries));
                File.Move(temporary, path, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LorrolixMessageBox.Show(this, "The website panel list could not be saved. " + exception.Message, "Website panels");
        }
    }

    /// <summary>
    /// Hides the panel without disposing its tab; the column count check keeps this usable before
    /// the tools grid has its third column.
    /// </summary>
    private void CollapseWebsitePanel()
    {
        if (websitePanelChoices is not null) websitePanelChoices.IsDropDownOpen = false;
        if (websitePanelSurface is not null) websitePanelSurface.Visibility = Visibility.Collapsed;
        if (BrowserToolsGrid.ColumnDefinitions.Count > 2) BrowserToolsGrid.ColumnDefinitions[2].Width = new GridLength(0);
    }

    /// <summary>
    /// Clears websitePanelTab before teardown so queued callbacks that compare against it stop
    /// early. Handlers are detached and observers disposed before the browser itself.
    /// </summary>
    private void CloseWebsitePanel()
    {
        CollapseWebsitePanel();
        if (websitePanelTab is not { } tab) return;
        websitePanelTab = null;
        if (tab.DetachBrowserEvents is { } detachBrowserEvents) detachBrowserEvents();
        tab.DetachBrowserEvents = null;
        tab.PageFilter?.Dispose();
        tab.Activity?.Dispose();
        if (tab.AddressChangedHandler is { } handler) BrowserAddressDescriptor.RemoveValueChanged(tab.Browser, handler);
        tab.AddressChangedHandler = null;
        if (!tab.Browser.IsDisposed) tab.Browser.Dispose();
        websitePanelView?.Children.Remove(tab.Container);
        // If the native browser was never requested, no close notification will come, so the task
        // completes here and the release does not sit out its timeout.
        if (tab.Browser is TabWebBrowser { NativeCreationRequested: false }) tab.BrowserClosed.TrySetResult();
        // The release task is stored under its session so other code can find and await the
        // pending release.
        closingSessions[tab.Session] = ReleaseWebsitePanelSessionAsync(tab);
    }

    /// <summary>
    /// Waits up to 20 seconds for the browser to close. On timeout, WaitAsync throws, the error is
    /// logged, and the session stays in ownedSessions. A failed cookie flush is logged and does not
    /// stop disposal.
    /// </summary>
    private async Task ReleaseWebsitePanelSessionAsync(BrowserTab tab)
    {
        try
        {
            await tab.BrowserClosed.Task.WaitAsync(TimeSpan.FromSeconds(20));
            try { await tab.Session.FlushCookiesAsync(); }
            catch (Exception exception) { CrashLog.Write("Panel cookie flush failed", exception); }
            tab.Session.Dispose();
            protection.ClearPrivateSession(tab.Session.SessionId);
            ownedSessions.Remove(tab.Session);
        }
        catch (Exception exception) { CrashLog.Write("Panel session retained until CEF shutdown", exception); }
    }

    private void DisposeBrowserTools()
    {
        DisposeMusicPlaybackWidget();
        CloseFloatingPlayer();
        DisposeMusicFinder();
        CloseInspector();
        // The panel is closed along with the other side tools so its session release starts during
        // teardown.
        CloseWebsitePanel();
        DisposeModsAudio();
    }

    private void InitializeWorkspace()
    {
        VerticalTabHeaders.ItemsSource = verticalTabs;
        RefreshShortcutFolders();
        // Column 0 takes all star-sized space while columns 1 and 2 start at zero width; split
        // dragging later sizes columns 0 and 2.
        BrowserHost.ColumnDefinitions.Add(new ColumnDefinition());
        BrowserHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        BrowserHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        SplitDivider.PreviewMouseLeftButtonDown += StartSplitDrag;
        SplitDivider.PreviewMouseMove += MoveSplitDrag;
        SplitDivider.PreviewMouseLeftButtonUp += EndSplitDrag;
        // Ends the drag even when mouse capture is lost without a button release.
        SplitDivider.LostMouseCapture += (_, _) => FinishSplitDrag();
    }

    private void StartSplitDrag(object? sender, MouseButtonEventArgs e)
    {
        if (!SplitDivider.IsEnabled || BrowserHost.ColumnDefinitions.Count != 3) return;
        splitDragging = true;
        splitDragPending = null;
        // Keeps the grab offset inside the divider so the divider does not jump to the pointer;
        // capturing the mouse keeps move events arriving when the pointer leaves the divider.
        splitDragGrab = e.GetPosition(SplitDivider).X;
        SplitDivider.CaptureMouse();
        e.Handled = true;
    }

    private void MoveSplitDrag(object? sender, MouseEventArgs e)
    {
        if (!splitDragging) return;
        e.Handled = true;
        var columns = BrowserHost.ColumnDefinitions;
        // Only the two page columns share the space. With 1000 pixels available, a pointer at x
        // 600 and a grab offset of 3, the request is 597, clamped to between CompactAddressMin and
        // 1000 minus CompactAddressMin.
        var available = columns[0].ActualWidth + columns[2].ActualWidth;
        if (available < CompactAddressMin * 2) return;
        var requested = Math.Clamp(e.GetPosition(BrowserHost).X - splitDragGrab, CompactAddressMin, available - CompactAddressMin);
        // Moves of under one pixel are ignored until a preview exists.
        if (splitDragPreview is null && Math.Abs(requested - columns[0].ActualWidth) < 1) return;
        splitDragPending = requested;
        splitDragPreview ??= ShowSplitDragPreview();
        if (splitDragColumns is null) return;
        // Only the preview's columns are resized; the live grid is left unchanged, and the chosen
        // width is kept in splitDragPending.
        splitDragColumns[0].Width = new GridLength(requested);
        splitDragColumns[2].Width = new GridLength(available - requested);
    }
}
