using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    // ----- Start page and its shortcuts -----

    /// <summary>
    /// A shortcut message from the start page, handled on the UI thread for the page's document.
    /// Every reply names the document and the request it answers.
    /// </summary>
    private void ReceiveShortcutMediaMessage(BrowserTab tab, ChromiumWebBrowser browser, IDictionary<string, object> message)
    {
        if (!message.TryGetValue("type", out var type) || type is not string kind
            || !message.TryGetValue("documentId", out var document) || document is not string documentId || documentId.Length is < 1 or > 80)
            return;
        var request = new ShortcutMediaRequest
        {
            owner = this, tab = tab, browser = browser, message = message, type = kind, documentId = documentId,
            requestId = message.TryGetValue("requestId", out var id) && id is string requestId && requestId.Length <= 80 ? requestId : "",
            json = message.TryGetValue("json", out var payload) && payload is string json && json.Length <= HomeShortcutStore.MaximumBytes ? json : null
        };
        QueueUi(request.Handle);
    }

    /// <summary>
    /// Sends the shortcut document, with the covers its links use, to the start page that asked. The page holds
    /// those covers in its render lease until it reports a render of this revision that no longer shows them.
    /// </summary>
    private void SendHomeShortcuts(BrowserTab tab, string documentId, string requestId, HomeShortcutDocument? document)
    {
        var media = document?.Links.Select(link => services.ShortcutMedia.Resolve(link.Appearance.AssetId)).OfType<ShortcutAsset>().ToArray() ?? [];
        if (document is not null)
        {
            var lease = new ShortcutRenderLease(documentId, document.Revision);
            if (shortcutRenderLeases.Remove(tab, out var held))
                foreach (var (id, import) in held.Assets)
                    if (held.DocumentId == documentId) lease.Assets[id] = import; else import.Lease.Dispose();
            foreach (var asset in media)
                if (lease.CurrentAssets.Add(asset.Id) && !lease.Assets.ContainsKey(asset.Id)) lease.Assets[asset.Id] = services.ShortcutMedia.Acquire(asset.Id);
            shortcutRenderLeases[tab] = lease;
        }
        SendShortcutReply(tab, documentId, new { documentId, requestId, document, media = media.Select(services.ShortcutMedia.Describe) });
    }

    private void SendShortcutMediaError(BrowserTab tab, string documentId, string requestId, string error) =>
        SendShortcutReply(tab, documentId, new { documentId, requestId, error });

    /// <summary>A cover edit's status; canRebuild says whether the file picked earlier can be used again.</summary>
    private void SendShortcutMediaReply(BrowserTab tab, string documentId, string requestId, string status, string? error, object? media, bool canRebuild) =>
        SendShortcutReply(tab, documentId, new { documentId, requestId, status, error, media, canRebuild });

    private void SendShortcutMediaResult(BrowserTab tab, ShortcutMediaEdit edit, string status, string? error, object? media) =>
        SendShortcutMediaReply(tab, edit.DocumentId, edit.RequestId, status, error, media, edit.PickedSource is not null);

    private void SendShortcutReply(BrowserTab tab, string documentId, object reply) =>
        ExecuteDashboardScript(tab, "window.lorrolixDashboard?.receiveShortcuts(" + JsonSerializer.Serialize(reply, HomeShortcutStore.Json) + ");", documentId);

    /// <summary>
    /// The start page asks for a shortcut's icon; it comes from the favicon cache and goes back as
    /// a data address. A cancel drops every icon still being fetched for the page.
    /// </summary>
    private void ReceiveShortcutIconMessage(BrowserTab tab, ChromiumWebBrowser browser, IDictionary<string, object> message, bool cancel)
    {
        if (!message.TryGetValue("documentId", out var document) || document is not string documentId) return;
        QueueUi(async () =>
        {
            if (!IsShortcutIconDocument(tab, browser, documentId)) return;
            if (cancel) CancelShortcutIconRequests(tab);
            if (cancel || tab.IsPrivate || !message.TryGetValue("requestId", out var id) || id is not string linkId
                || !message.TryGetValue("url", out var url) || url is not string address
                || !Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return;
            // The requests of one render share the page's token, so only a cancel stops them.
            var pending = shortcutIconRequests.TryGetValue(tab, out var held) ? held : shortcutIconRequests[tab] = new CancellationTokenSource();
            try
            {
                // A short pause lets the first render settle and lets a quick cancel win.
                await Task.Delay(150, pending.Token);
                if (!IsShortcutIconDocument(tab, browser, documentId)) return;
                ExecuteDashboardScript(tab, "window.lorrolixDashboard?.receiveShortcutIcon(" +
                    JsonSerializer.Serialize(new { requestId = linkId, icon = ToDataUri(uri.AbsoluteUri) }) + ");", documentId);
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>Shows or hides a shortcut folder in the vertical sidebar, saved with the customization.</summary>
    private void SetFolderSidebarPlacement(string folderId, bool pinned)
    {
        settings.Update(preferences => preferences with
        {
            Customization = (preferences.Customization ?? new()).WithFolderSidebarPin(folderId, pinned)
        });
        RefreshShortcutFolders();
    }

    /// <summary>
    /// The shortcut folders placed in the sidebar, below the vertical tabs: each expands to its
    /// links, and a link opens in a new tab.
    /// </summary>
    private void RefreshShortcutFolders()
    {
        var list = VerticalTabHeaders.Parent as ScrollViewer ?? (FrameworkElement)VerticalTabHeaders;
        if (closed || list.Parent is not Panel sidebar) return;
        if (sidebar.Children.OfType<StackPanel>().FirstOrDefault(panel => Equals(panel.Tag, "shortcut-folders")) is not { } host)
        {
            // Docked under the tab list, which fills the rest of the sidebar.
            host = new StackPanel { Tag = "shortcut-folders", Margin = new Thickness(4, 6, 4, 6) };
            DockPanel.SetDock(host, Dock.Bottom);
            sidebar.Children.Insert(sidebar.Children.IndexOf(list), host);
        }
        host.Children.Clear();
        HomeShortcutDocument? document;
        // A shortcut store that cannot be read leaves the sidebar without folders.
        try { document = IsPrivateWindow ? null : services.HomeShortcuts.Read(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or JsonException) { document = null; }
        foreach (var folder in document?.Folders.Where(FolderInSidebar) ?? [])
        {
            var state = new SidebarFolderState { folder = folder, owner = this };
            var indicator = new TextBlock { Width = 14 };
            var header = new FolderExpansionButton { Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { indicator, new TextBlock { Text = folder.Name } } } };
            var children = new StackPanel();
            var view = new SidebarFolderView
            {
                viewport = new Border { Child = children, ClipToBounds = true }, indicator = indicator, header = header, children = children, folderState = state
            };
            foreach (var link in document!.Links.Where(state.IsInFolder))
            {
                var button = new Button { Content = link.Name.Length > 0 ? link.Name : link.Url, ToolTip = link.Url, Margin = new Thickness(14, 0, 0, 2) };
                button.Click += new SidebarFolderLinkState { link = link, folderView = view }.OnLinkClick;
                children.Children.Add(button);
            }
            header.Click += (_, _) => view.SetExpandedAnimated(!header.Expanded);
            // The header holds the mouse captured from its press, so a release over the editor page's
            // native window still reaches it; dragged past the system distance, the folder goes back there.
            var pressedAt = new Point();
            header.PreviewMouseLeftButtonDown += (_, press) => pressedAt = press.GetPosition(header);
            header.PreviewMouseLeftButtonUp += (_, release) =>
            {
                var point = release.GetPosition(header);
                if (header.IsMouseCaptured && (Math.Abs(point.X - pressedAt.X) >= SystemParameters.MinimumHorizontalDragDistance
                    || Math.Abs(point.Y - pressedAt.Y) >= SystemParameters.MinimumVerticalDragDistance))
                    state.ReturnToHomepage(header.PointToScreen(point));
            };
            host.Children.Add(header);
            host.Children.Add(view.viewport);
            view.SetExpanded(expandedShortcutFolders.Contains(folder.Id), false);
        }
    }

    /// <summary>A link of a sidebar folder opens beside the current tabs.</summary>
    private void OpenFolderWebsite(HomeShortcut link) => AddTab(link.Url, true);

    /// <summary>Covers held for start pages that are no longer shown are let go.</summary>
    private void RetireInactiveShortcutMedia()
    {
        foreach (var tab in shortcutRenderLeases.Keys.Concat(shortcutMediaEdits.Keys).Distinct().ToArray())
            if (!tabs.Contains(tab) || !IsCurrentBrowser(tab, tab.Browser) || !IsNormalStartPage(tab.Browser.Address))
                CancelShortcutMediaRequests(tab);
    }

    /// <summary>True while Windows runs on battery, which stills moving shortcut covers.</summary>
    private static bool ShortcutOnBattery() => System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline;

    /// <summary>A start page's clock ticks only while its page is shown; new clock choices apply to that at once.</summary>
    private void RefreshClockStandby() => RefreshStartPageVisibility();

    /// <summary>True when the tab's page on screen is the normal start page.</summary>
    private bool StartPageIsVisible(BrowserTab tab) =>
        IsTabPresented(tab) && IsCurrentBrowser(tab, tab.Browser) && IsNormalStartPage(tab.Browser.Address);

    /// <summary>
    /// Tells the shown start pages to publish their preferences again; with invalidateRequest any
    /// request still waiting for an answer is dropped first.
    /// </summary>
    private void ShowStartPage(bool invalidateRequest = false)
    {
        if (invalidateRequest) dashboardPendingRequestId = null;
        foreach (var tab in tabs.Where(StartPageIsVisible).ToArray()) PublishDashboardPreferences(tab);
    }

    /// <summary>
    /// A research view that changed its lock goes back to a clean state: its snapshot is sent
    /// again for the page it shows now.
    /// </summary>
    private void RestoreCreationSurface(BrowserTab tab, ChromiumWebBrowser browser)
    {
        if (!IsCurrentBrowser(tab, browser) || !IsCreationSurface(browser.Address)) return;
        SendResearchSnapshot(tab);
    }

    /// <summary>The picture of a composed start page, shown while another start page is still drawing.</summary>
    private Brush? NewTabSnapshotFor(string address) =>
        IsNormalStartPage(address) && !IsPrivateWindow ? startPageSnapshot : null;

    /// <summary>Once a normal start page has drawn, its picture is kept for the next start page.</summary>
    private void QueueStartPageSnapshot(BrowserTab tab, ChromiumWebBrowser browser)
    {
        if (IsPrivateWindow || tab.IsPrivate || startPageSnapshot is not null) return;
        QueueUi(async () =>
        {
            if (!IsCurrentBrowser(tab, browser) || !IsNormalStartPage(browser.Address) || !browser.IsBrowserInitialized) return;
            try
            {
                using var devTools = browser.GetDevToolsClient();
                var shot = await ObservedTasks.WaitObservedAsync(devTools.Page.CaptureScreenshotAsync(), TimeSpan.FromSeconds(2));
                if (closed || !IsCurrentBrowser(tab, browser) || !IsNormalStartPage(browser.Address)) return;
                var picture = new BitmapImage();
                picture.BeginInit();
                picture.CacheOption = BitmapCacheOption.OnLoad;
                picture.StreamSource = new MemoryStream(shot.Data);
                picture.EndInit();
                picture.Freeze();
                var brush = new ImageBrush(picture) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Top };
                brush.Freeze();
                startPageSnapshot = brush;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                System.Diagnostics.Trace.TraceWarning("Start page picture skipped: {0}", error.Message);
            }
        }, DispatcherPriority.ApplicationIdle);
    }

    // ----- Tabs -----

    /// <summary>
    /// A tab's icon lookup changed; without a lookup the tab shows what the cache holds for its
    /// address, the globe when nothing.
    /// </summary>
    private void ReceiveFavicon(IFavicon? favicon, BrowserTab tab, bool current)
    {
        if (!current || !tabs.Contains(tab)) return;
        tab.Favicon = favicon?.Icon ?? services.Favicons.GetCached(tab.Address, tab.IsPrivate, tab.IsPrivate ? tab.Session.SessionId : string.Empty);
    }

    /// <summary>While tab search is open, a tab whose title, address or state changed is found again.</summary>
    private void RefreshTabSearchWhenVisible(BrowserTab? tab, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (tab is null || !TabSearchPopup.IsOpen) return;
        if (e.PropertyName is nameof(BrowserTab.Title) or nameof(BrowserTab.Address) or nameof(BrowserTab.Nickname)
            or nameof(BrowserTab.IsDormant) or nameof(BrowserTab.IsAudioPlaying) or null)
            RefreshTabSearchResults();
    }

    /// <summary>A page that reported media Chromium cannot play gets a note on its tab, once per page.</summary>
    private void ReceiveUnsupportedMedia(BrowserTab tab, ChromiumWebBrowser browser, string frameUrl)
    {
        QueueUi(() =>
        {
            if (!IsCurrentBrowser(tab, browser) || tab.UnsupportedMediaAddress == browser.Address) return;
            tab.UnsupportedMediaAddress = browser.Address;
            if (ReferenceEquals(tab, activeTab)) RefreshDrmHandoff();
        });
    }

    /// <summary>The active page's protected media is explained once, beside its tab.</summary>
    private void RefreshDrmHandoff()
    {
        if (activeTab is not { } tab || tab.UnsupportedMediaAddress is not { } address || address != tab.Browser.Address) return;
        tab.UnsupportedMediaAddress = null;
        ShowTabNote(tab, "This video can't play here", "Its website protects it in a way Lorrolix can't play. Open it in another browser to watch it.");
    }

    /// <summary>A quick link typed into the sidebar's box: an http or https address, with https added when none is given.</summary>
    private static bool TryNormalizeQuickLink(string text, out string url, out string error)
    {
        var value = text.Trim();
        if (value.Length > 0 && !value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        url = "";
        if (value.Length is 0 or > 2048 || value.Any(char.IsControl) || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0 || uri.UserInfo.Length > 0)
        {
            error = "Enter a website address, such as wikipedia.org.";
            return false;
        }
        url = uri.AbsoluteUri;
        error = "";
        return true;
    }

    /// <summary>True when the page has a "Leave site?" handler that would ask before closing.</summary>
    private static async Task<bool> OnBeforeUnloadIsPresent(ChromiumWebBrowser browser)
    {
        var result = await NativeRenderer.LorrolixEvaluateAsync(browser, "typeof window.onbeforeunload === 'function'", TimeSpan.FromSeconds(1));
        return result.Success && result.Result is true;
    }

    /// <summary>
    /// Opens address in another installed browser: the one the VideoBrowser preference names unless
    /// it is "auto", then Microsoft Edge, where protected video and its sign-in work; privateWindow
    /// asks that browser for a private window. Returns the browser's name, or "your default
    /// browser" when only Windows' default can take it.
    /// </summary>
    private string OpenInVideoBrowser(string address, bool privateWindow)
    {
        var chosen = settings.Current.VideoBrowser;
        var hives = new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine }
            .Select(hive => hive.OpenSubKey(@"Software\Clients\StartMenuInternet")).OfType<Microsoft.Win32.RegistryKey>().ToArray();
        try
        {
            foreach (var (clients, id) in hives.SelectMany(clients => clients.GetSubKeyNames().Select(id => (clients, id)))
                .OrderBy(entry => chosen is not ("auto" or "") && entry.id.Contains(chosen, StringComparison.OrdinalIgnoreCase) ? 0
                    : entry.id.Contains("Edge", StringComparison.OrdinalIgnoreCase) ? 1 : 2))
            {
                if (id.Equals(AppEdition.Id, StringComparison.OrdinalIgnoreCase)) continue;
                using var client = clients.OpenSubKey(id);
                using var command = client?.OpenSubKey(@"shell\open\command");
                if (command?.GetValue(null) is not string line || line.Split('"', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() is not { } program
                    || !File.Exists(program)) continue;
                var start = new System.Diagnostics.ProcessStartInfo(program) { UseShellExecute = false };
                if (privateWindow)
                    start.ArgumentList.Add(id.Contains("Edge", StringComparison.OrdinalIgnoreCase) ? "-inprivate"
                        : id.Contains("Firefox", StringComparison.OrdinalIgnoreCase) ? "-private-window" : "--incognito");
                start.ArgumentList.Add(address);
                System.Diagnostics.Process.Start(start);
                return client!.GetValue(null) as string ?? id;
            }
        }
        finally
        {
            foreach (var key in hives) key.Dispose();
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true });
        return "your default browser";
    }

    // ----- Side peek -----

    /// <summary>The pointer watch that opens the side peek at the window's left edge.</summary>
    private DispatcherTimer? sidePeekWatch;

    /// <summary>
    /// In fullscreen, resting the pointer on the window's left edge peeks the tab list, unless
    /// side peek is off. The watch runs only while that can happen.
    /// </summary>
    private void UpdateSidePeekWatch()
    {
        if (closed || !isFullscreen || !IsActive || settings.Current.SidePeek == "off")
        {
            sidePeekWatch?.Stop();
            CloseSidePeek();
            return;
        }
        if (sidePeekWatch is null)
        {
            sidePeekWatch = new DispatcherTimer(DispatcherPriority.Input, Dispatcher) { Interval = TimeSpan.FromMilliseconds(150) };
            sidePeekWatch.Tick += (_, _) =>
            {
                if (IsActive && sidePeek is not { IsVisible: true } && Mouse.GetPosition(this) is { X: >= 0 and <= 2, Y: >= 0 } point && point.Y <= ActualHeight)
                    OpenSidePeek(false);
            };
            Closed += (_, _) => sidePeekWatch.Stop();
        }
        sidePeekWatch.Start();
    }

    /// <summary>
    /// The tab list along the window's left edge: pinned tabs first, then the others. Choosing
    /// one shows it; the peek hides shortly after the pointer leaves, or right away from Settings'
    /// preview once the pointer has left it.
    /// </summary>
    private void OpenSidePeek(bool preview)
    {
        if (closed || clearingBrowsingData) return;
        if (sidePeek is null)
        {
            sidePeekPins = new StackPanel { Margin = new Thickness(10, 10, 10, 4) };
            sidePeekList = new StackPanel { Margin = new Thickness(10, 4, 10, 10) };
            var surface = new Border { Child = new ScrollViewer { Content = new StackPanel { Children = { sidePeekPins, sidePeekList } }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
            surface.SetResourceReference(Border.BackgroundProperty, "ChromePanel");
            sidePeek = new Window
            {
                Owner = this, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false,
                Width = 280, Content = surface, Resources = Resources, Title = "Tabs"
            };
            sidePeek.MouseLeave += (_, _) =>
            {
                var hide = new SidePeekHide { revision = sidePeekRevision, owner = this };
                var delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(sidePeekPreview ? 0 : 350) };
                delay.Tick += (_, _) => { delay.Stop(); hide.OnHideElapsed(delay, EventArgs.Empty); };
                delay.Start();
            };
        }
        sidePeekRevision++;
        // The handler above is made once, so each opening records whether it is Settings' preview.
        sidePeekPreview = preview;
        sidePeekPins!.Children.Clear();
        sidePeekList!.Children.Clear();
        foreach (var tab in tabs.Where(CanUseWorkspaceTab))
        {
            var entry = PeekRow(tab.DisplayTitle, tab, () => { CloseSidePeek(); if (tabs.Contains(tab)) SelectTab(tab); });
            entry.ToolTip = tab.Address;
            (tab.IsPinned ? sidePeekPins : sidePeekList).Children.Add(entry);
        }
        var origin = PointToScreen(new Point(0, 0));
        var dpi = VisualTreeHelper.GetDpi(this);
        sidePeek.Left = origin.X / dpi.DpiScaleX;
        sidePeek.Top = origin.Y / dpi.DpiScaleY;
        sidePeek.Height = ActualHeight;
        sidePeek.Show();
    }

    // ----- Downloads and tools -----

    /// <summary>
    /// The rules that choose a folder and file name for downloads, by the site, file type or kind
    /// they came with. The first enabled rule that matches wins.
    /// </summary>
    private void OpenDownloadRules()
    {
        if (closed || IsPrivateWindow) return;
        CloseAllPopups();
        var view = new StudyToolWindow(this, "Download rules", "The first enabled rule that matches a download chooses where it goes.");
        var list = view.Library("Rules", nameof(DownloadRule.Folder));
        var origin = view.Input("Site", "", 253);
        var extension = view.Input("File extension", "", 20);
        var mime = view.Input("File type (optional)", "", 100);
        var folder = view.Input("Folder", "", 240);
        var template = view.Input("File name template", "{name}", 160);
        var sample = view.Input("Sample file name, to try the rules", "", 260);
        void Refresh() => list.ItemsSource = services.DownloadRules.List();
        view.FooterAction(view.Button("Add rule", () =>
        {
            var rule = new DownloadRule(Guid.NewGuid().ToString("N"), true, origin.Text.Trim(), "." + extension.Text.Trim().TrimStart('.'), mime.Text.Trim(), folder.Text.Trim(), template.Text.Trim());
            if (!DownloadRuleStore.ValidTemplate(rule.Template)) { view.Status.Text = "The file name template is not valid."; return Task.CompletedTask; }
            DownloadRuleStore.AssertFolder(rule.Folder);
            services.DownloadRules.Replace([.. services.DownloadRules.List(), rule], services.DownloadRules.Generation);
            Refresh();
            view.Status.Text = "Rule added.";
            return Task.CompletedTask;
        }));
        view.FooterAction(view.Button("Try sample", () =>
        {
            var candidate = new DownloadCandidate(origin.Text.Trim(), mime.Text.Trim() is { Length: > 0 } type ? type : null, sample.Text.Trim(), ProfilePaths.CurrentDisplayName, false);
            view.Status.Text = DownloadRuleStore.DryRun(services.DownloadRules.List(), candidate).Message;
            return Task.CompletedTask;
        }));
        view.FooterAction(view.Button("Remove selected", () =>
        {
            if (list.SelectedItem is not DownloadRule selected) return Task.CompletedTask;
            services.DownloadRules.Replace(services.DownloadRules.List().Where(rule => rule.Id != selected.Id).ToArray(), services.DownloadRules.Generation);
            Refresh();
            view.Status.Text = "Rule removed.";
            return Task.CompletedTask;
        }));
        Refresh();
        view.Show();
    }

    /// <summary>The library of pictures and clips the start page's shortcuts can wear.</summary>
    private void OpenShortcutMediaLibrary()
    {
        if (closed || IsPrivateWindow || clearingBrowsingData) return;
        CloseAllPopups();
        new ShortcutMediaLibraryWindow(this, services.ShortcutMedia, services.HomeShortcuts, select: false).Show();
    }

    // ----- Music finder -----

    /// <summary>The browsing scope the running music search belongs to.</summary>
    private bool? musicFinderPrivate;

    /// <summary>
    /// Listens through the microphone for a few seconds and names the song that plays, with
    /// searches for it on YouTube and Spotify.
    /// </summary>
    private async void OpenMusicFinder(object sender, RoutedEventArgs e)
    {
        if (closed || musicFinderLifetime is null || musicFinderPrivate is not null || sender is not FrameworkElement anchor) return;
        CloseAllPopups();
        if (!BeginToolbarFlyout(anchor)) return;
        var panel = new StackPanel();
        panel.Children.Add(FlyoutText("Find this song", true));
        var status = FlyoutText("Listening…");
        panel.Children.Add(status);
        var popup = CreateShellFlyout(anchor, panel, 280);
        activeToolbarPopup = popup;
        activeFlyoutAnchor = anchor;
        popup.IsOpen = true;
        toolbarFlyoutOpen = popup.IsOpen;
        bool isPrivate = activeTab?.IsPrivate ?? IsPrivateWindow;
        musicFinderPrivate = isPrivate;
        using var listening = CancellationTokenSource.CreateLinkedTokenSource(musicFinderLifetime.Token);
        // The flyout stays open after the search ends, so its close stops only a search still running.
        EventHandler stop = (_, _) => listening.Cancel();
        popup.Closed += stop;
        short[]? samples = null;
        try
        {
            samples = await MicrophoneSampleCapture.CaptureAsync(
                new Progress<int>(seconds => status.Text = $"Listening… {seconds} of {MicrophoneSampleCapture.Seconds} s"), listening.Token);
            status.Text = "Looking it up…";
            var found = await MusicRecognitionService.RecognizeAsync(samples, listening.Token);
            if (found is null) { status.Text = "No song was recognised. Try again closer to the sound."; return; }
            status.Text = found.Title + " · " + found.Artist;
            panel.Children.Add(FlyoutButton("Search on YouTube", () => { CloseAllPopups(); AddTab(found.YouTube, true, isPrivate); }));
            panel.Children.Add(FlyoutButton("Search on Spotify", () => { CloseAllPopups(); AddTab(found.Spotify, true, isPrivate); }));
        }
        // A cancel that is not the flyout's or the window's is the lookup's own time limit.
        catch (OperationCanceledException) { if (!listening.IsCancellationRequested) status.Text = "The song could not be found. The lookup took too long; try again."; }
        catch (Exception error) when (error is InvalidOperationException or IOException or InvalidDataException or JsonException or System.Net.Http.HttpRequestException or DllNotFoundException)
        {
            status.Text = "The song could not be found. " + error.Message;
        }
        finally
        {
            popup.Closed -= stop;
            if (samples is not null) MicrophoneSampleCapture.Wipe(samples);
            musicFinderPrivate = null;
        }
    }

    /// <summary>A music search started in one browsing scope stops when the window moves to the other.</summary>
    private void RefreshMusicFinderScope()
    {
        if (musicFinderPrivate is { } started && started != (activeTab?.IsPrivate ?? IsPrivateWindow))
        {
            musicFinderLifetime?.Cancel();
            musicFinderLifetime?.Dispose();
            musicFinderLifetime = new CancellationTokenSource();
            musicFinderPrivate = null;
        }
    }

    // ----- AI Hunting -----

    /// <summary>Every open Hunting page, in every window, shows the settings just changed.</summary>
    private static void ShowHuntingEverywhere()
    {
        foreach (var window in Application.Current.Windows.OfType<MainWindow>()) window.RefreshHuntingViews();
    }

    /// <summary>Tells a Hunting page which of its replies still read or act on a page.</summary>
    private void SendHuntingWatchState(BrowserTab tab, HuntingView view) =>
        SendHuntingPayload(tab, view, new { documentId = view.DocumentId, kind = "watch", runs = view.Runs.Select(run => new { page = run.Page, act = run.Act }).ToArray() });

    /// <summary>
    /// Asks what the agent should get done, then lets it work through the pages in the agent's
    /// steps, beside the page the person is on.
    /// </summary>
    private void ShowHuntingPrompt(BrowserTab tab)
    {
        if (!huntingViews.TryGetValue(tab, out var view) || !IsHuntingCurrent(tab, view) || view.Asking is not null || !settings.Current.AiHunting) return;
        var prompt = new StudyToolWindow(this, "AI Hunting", "Say what the agent should get done. It reads and uses pages step by step, asking first where your level says so.");
        var goal = prompt.Input("Goal", "", 2000, true);
        prompt.FooterAction(prompt.Button("Start", () =>
        {
            prompt.Close();
            if (goal.Text.Trim().Length == 0 || !IsHuntingCurrent(tab, view) || view.Asking is not null) return Task.CompletedTask;
            var cancel = new CancellationTokenSource();
            view.Asking = cancel;
            var source = tabs.LastOrDefault(candidate => !ReferenceEquals(candidate, tab) && CanHuntOn(candidate));
            return RunAgentAsync();

            async Task RunAgentAsync()
            {
                try { await RunHuntingAgentAsync(tab, view, goal.Text.Trim(), source, cancel); }
                catch (OperationCanceledException) { SendHuntingAnswer(tab, view, "", true, ""); }
                catch (Exception error) { SendHuntingAnswer(tab, view, error.Message, true, "failed"); }
                finally { if (ReferenceEquals(view.Asking, cancel)) view.Asking = null; cancel.Dispose(); }
            }
        }));
        prompt.Show();
    }
}
