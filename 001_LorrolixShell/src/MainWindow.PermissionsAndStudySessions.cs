/*
 * Handles site permission prompts and review windows, the site controls window, study session
 * capture and reopening, tool requests from the Settings page, the start of tab dragging, and rows
 * for the tab peek list. The permission handler built for each tab calls PromptPermissionAsync,
 * which waits on permissionPromptGate and then shows a modal dialog on the dispatcher thread.
 * Review windows read rules from services.SitePermissions on the thread pool, write decisions back
 * through the same store, and reset Chromium's own content settings in a chain. Study capture
 * filters and normalizes the window's tabs and counts the excluded ones by reason, and retries put
 * reopened tabs back beside their surviving siblings. Settings page messages are checked, then run
 * on the UI thread, and each handled key answers the page through SendSettingsSnapshot.
 */
using System.Buffers.Text;
using System.Collections;
using System.Collections.ObjectModel;
using System.Formats.Asn1;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Enums;
using CefSharp.ModelBinding;
using CefSharp.Wpf.HwndHost;
using Microsoft.Win32;
using QRCoder;
using Image = System.Windows.Controls.Image;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    /// <summary>
    /// Waits on permissionPromptGate before showing any dialog and releases it in the finally
    /// block, so later requests wait until the current prompt is done. The dialog runs inside
    /// Dispatcher.InvokeAsync, so it is always created on the UI thread.
    /// </summary>
    private async Task<PermissionPromptAnswer> PromptPermissionAsync(string top, string requester, SitePermission[] permissions, CancellationToken token)
    {
        await permissionPromptGate.WaitAsync(token);
        try
        {
            return await Dispatcher.InvokeAsync(() =>
            {
                // A closed window or an already cancelled token gives BlockOnce without showing a
                // dialog.
                if (closed || token.IsCancellationRequested) return PermissionPromptAnswer.BlockOnce;
                var view = new PermissionAskWindow(this, top, requester, permissions);
                // If the token is cancelled while the dialog is open, this closes it on the
                // dispatcher unless it has already retired. Disposing the registration when the
                // method returns means a later cancellation never touches this dialog.
                using var cancelRegistration = token.Register(() => Dispatcher.BeginInvoke(() => { if (!view.Retired) view.Close(); }));
                // ShowDialog blocks this dispatcher callback until the dialog closes, so the
                // answer is only read after the user chose or the dialog was closed.
                view.ShowDialog();
                var answer = view.Answer;
                // Keep the ordinary blocked-once path, but never fail open if cancellation raced the dialog result.
                return token.IsCancellationRequested && answer == default
                    ? PermissionPromptAnswer.BlockOnce : answer;
            });
        }
        finally { permissionPromptGate.Release(); }
    }
    /// <summary>
    /// Private sessions pass their SessionId as the storage scope and normal tabs pass null. The
    /// last argument is a delegate, so the handler reads the browser's NativeNavigationVersion when
    /// it calls it, not when the handler is created.
    /// </summary>
    private LorrolixPermissionHandler CreatePermissionHandler(TabWebBrowser browser, TabSession session, BrowserPurpose purpose = BrowserPurpose.Tab) =>
        new LorrolixPermissionHandler(services.SitePermissions, session.IsPrivate ? session.SessionId : null, purpose, PromptPermissionAsync, () => browser.NativeNavigationVersion);
    private void OpenSitePermissions() => OpenSitePermissions(null);
    /// <summary>
    /// An explicit origin wins over the active tab's address. With no active tab, or no origin from
    /// either source, the method opens the general permission index instead.
    /// </summary>
    private async void OpenSitePermissions(string selectedOrigin)
    {
        var tab = activeTab;
        string origin = selectedOrigin ?? SitePermissionStore.Origin(tab?.Address);
        if (tab == null || origin == null) { OpenSitePermissionIndex(); return; }
        var browser = tab.Browser;
        var scope = tab.IsPrivate ? tab.Session.SessionId : null;
        IReadOnlyList<SitePermissionRule> rules;
        try
        {
            // Besides rules where this origin is the top or requesting origin, every rule that
            // carries a PermissionsPolicyHeader is included, whatever its origin.
            rules = await Task.Run(() => services.SitePermissions.List(scope).Where(r => r.TopOrigin == origin || r.RequestingOrigin == origin || r.PermissionsPolicyHeader != null).ToArray());
        }
        catch (Exception error)
        {
            LorrolixMessageBox.Show($"Site permissions could not be read. {error.Message}", "Lorrolix", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The await may have let the tab close or navigate, so no window opens unless the same
        // browser is still current.
        if (closed || !IsCurrentBrowser(tab, browser)) return;
        // Collects the requesting origins saved under this top origin, plus the origin itself,
        // without duplicates. For example, rules for top a.com with requester b.com give [b.com,
        // a.com].
        var requesters = rules.Where(r => r.TopOrigin == origin).Select(r => r.RequestingOrigin).Append(origin).Distinct().ToArray();
        var view = new PermissionReviewWindow(this, origin,
            selectedOrigin == null || SitePermissionStore.Origin(tab.Address) == origin ? tab.Favicon : null,
            scope != null, rules, (requesting, permission, decision) => Task.Run(() =>
            {
                // Writes the decision under each requester collected when the window opened. The
                // callback's requesting argument is not used here.
                foreach (var requester in requesters)
                    services.SitePermissions.Set(origin, requester, permission, decision, scope);
            }),
            () => ResetChromiumPermission(tab, origin, origin, SitePermission.Camera)
                .ContinueWith(_ => ResetChromiumPermission(tab, origin, origin, SitePermission.Microphone), TaskScheduler.Default)
                .Unwrap().ContinueWith(_ => ResetChromiumPermission(tab, origin, origin, SitePermission.Location), TaskScheduler.Default)
                .Unwrap().ContinueWith(_ => ResetChromiumPermission(tab, origin, origin, SitePermission.Notifications), TaskScheduler.Default).Unwrap());
        // The reset callback above runs the four Chromium resets one after another. Each
        // ContinueWith starts the next step whatever happened to the previous one, so the returned
        // task only reflects the Notifications reset.
        view.Show();
    }
    /// <summary>
    /// Runs on CEF's UI thread and does nothing if the session's request context has been disposed.
    /// Camera, microphone and location map to their own names, and every other capability maps to
    /// Notifications.
    /// </summary>
    private static Task ResetChromiumPermission(BrowserTab tab, string requesting, string top, SitePermission capability) => Cef.UIThreadTaskFactory.StartNew(() =>
    {
        if (tab.Session.Context.IsDisposed) return;
        var raw = capability switch { SitePermission.Camera => "MediaStreamCamera", SitePermission.Microphone => "MediaStreamMic", SitePermission.Location => "Geolocation", _ => "Notifications" };
        // The name is parsed into ContentSettingTypes at run time. A name that the enum does not
        // have throws, which faults the returned task.
        if (!Enum.TryParse<ContentSettingTypes>(raw, out var type))
            throw new NotSupportedException($"Chromium reset API does not expose {raw}");
        // Sets the pair of origins back to ContentSettingValues.Default rather than to allow or
        // block.
        tab.Session.Context.SetContentSetting(requesting, top, type, ContentSettingValues.Default);
    });

    /// <summary>
    /// Captures a SiteDataClearScope for the active page. Without an active tab, a TabWebBrowser or
    /// a captured scope, only the generic site controls window is shown.
    /// </summary>
    internal void OpenSiteControls()
    {
        if (IsShellClosed || clearingBrowsingData) return;
        CloseAllPopups();
        var tab = activeTab;
        var browser = tab?.Browser as TabWebBrowser;
        var scope = tab == null || browser == null ? null : SiteDataClearScope.Capture(browser.Address, tab.Session.Context, tab.IsPrivate ? tab.Session.SessionId : null, browser.NativeNavigationVersion);
        if (tab == null || browser == null || scope == null) { new SiteControlsWindow(this).Show(); return; }
        // The validity delegate checks that the same tab is still active, with the same browser,
        // address and navigation version, so the window's actions do not apply to a page that has
        // navigated since.
        new SiteControlsWindow(this, scope.Origin, tab.Favicon, tab.IsPrivate,
            () => activeTab == tab && tab.Browser == browser && tab.Address == browser.Address && browser.NativeNavigationVersion == scope.Navigation,
            OpenSitePermissions,
            new SiteDataClear { owner = this, tab = tab, browser = browser, scope = scope }.ClearAsync, () => CurrentSiteHostPolicySource(scope)).Show();
    }
    /// <summary>
    /// Keeps at most one sessions window. The Closed handler clears the field so the next call
    /// builds a new window, and an existing window is restored if minimized and then activated.
    /// </summary>
    internal void OpenStudySessions()
    {
        if (closed || clearingBrowsingData) return;
        CloseAllPopups();
        if (studySessionsWindow == null)
        {
            studySessionsWindow = new StudySessionsWindow(this, services.StudySessions);
            studySessionsWindow.Closed += (_, _) => studySessionsWindow = null;
            studySessionsWindow.Show();
        }
        else
        {
            if (studySessionsWindow.WindowState == WindowState.Minimized)
                studySessionsWindow.WindowState = WindowState.Normal;
            studySessionsWindow.Activate();
        }
    }
    internal void SaveStudySession(bool selectedOnly = false)
    {
        OpenStudySessions();
        // Captures only the selected tabs when asked to, or when more than one tab is selected.
        studySessionsWindow?.BeginCapture(selectedOnly || selectedTabs.Count > 1);
    }
    internal void SaveStudyBranch(IReadOnlyList<CapturedStudyTab> branch, string suggestedName = null)
    {
        OpenStudySessions();
        studySessionsWindow?.BeginBranch(branch, suggestedName);
    }
    internal IReadOnlyList<CapturedStudyTab> CaptureStudyTabs(bool selectedOnly = false)
        => CaptureStudyTabsPreview(selectedOnly).Tabs;
    /// <summary>
    /// Dispatcher.VerifyAccess throws when called off the UI thread. Selected tabs are taken in
    /// strip order, and if none are selected the active tab is used alone.
    /// </summary>
    internal (IReadOnlyList<CapturedStudyTab> Tabs, string Exclusions) CaptureStudyTabsPreview(bool selectedOnly)
    {
        Dispatcher.VerifyAccess();
        var source = selectedOnly ? tabs.Where(selectedTabs.Contains).ToArray() : tabs.ToArray();
        if (selectedOnly && source.Length == 0 && activeTab != null) source = [activeTab];
        var result = new List<CapturedStudyTab>();
        var excluded = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var tab in source)
        {
            // Reasons are checked in order: private first, then purging or purge failure, then
            // moving tabs and closing tabs that are not dormant.
            string reason = tab.IsPrivate ? "private tabs"
                : tab.IsBurning || tab.BurnError != null ? "tabs being purged"
                : tab.IsTransferring || tab.BrowserClosing && !tab.IsDormant ? "closing or moving tabs"
                : null;
            if (reason == null)
            {
                var rawAddress = RecoveryAddress(tab);
                if (IsStartPage(rawAddress)) rawAddress = "lorrolix://start";
                // The store's rejection text is lowercased and used as the reason key. The tab
                // limit is checked only after normalization, so only eligible tabs count toward
                // StudySessionStore.MaximumTabs.
                if (!StudySessionStore.TryNormalizeAddress(rawAddress, out var address, out var rejection)) reason = rejection.ToLowerInvariant();
                else if (result.Count >= StudySessionStore.MaximumTabs) reason = "tabs beyond the 100-tab limit";
                else
                {
                    // Removes control characters and keeps at most 512 characters. An empty result
                    // falls back to "New tab" for the start page and to the address otherwise. The
                    // slice when adding the tab also caps that fallback address at 512.
                    var title = new string(tab.Title.Where(character => !char.IsControl(character)).Take(512).ToArray());
                    if (title.Length == 0) title = address == "lorrolix://start" ? "New tab" : address;
                    // Pinned and vertical tabs are saved without any group name, collapse state or
                    // group id.
                    var group = tab.IsPinned || tab.IsVertical ? null : tab.Group;
                    result.Add(new CapturedStudyTab(address, title[..Math.Min(title.Length, 512)], tab.IsPinned, tab.KeepAwake,
                        group?.Name, group?.IsCollapsed ?? false, tab.IsVertical, group?.Id));
                }
            }
            // Counts excluded tabs per reason. For example, two private tabs and one purging tab
            // give "Excluded: 2 private tabs; 1 tabs being purged."
            if (reason != null) excluded[reason] = excluded.GetValueOrDefault(reason) + 1;
        }
        string message = excluded.Count == 0 ? "All captured pages are eligible."
            : "Excluded: " + string.Join("; ", excluded.Select(entry => $"{entry.Value} {entry.Key}")) + ".";
        return (result.AsReadOnly(), message);
    }
    /// <summary>
    /// Looks the id up in the current list and throws if it is gone. The sessions window is only
    /// opened to show the result when some entry failed or a warning was set.
    /// </summary>
    internal async Task OpenStudyCollectionAsync(string id, bool newWindow, CancellationToken cancellationToken)
    {
        var collection = services.StudySessions.List().FirstOrDefault(entry => entry.Id == id)
            ?? throw new InvalidOperationException("This study collection is no longer available.");
        var operation = await OpenStudyCollectionDetailedAsync(collection, newWindow, cancellationToken, null, null);
        if (operation.Results.Count(entry => entry.State == StudyOpenEntryState.Failed) > 0 || operation.Warning != null)
            if (!closed) { OpenStudySessions(); studySessionsWindow?.ShowOperation(operation); }
    }
    /// <summary>
    /// A retry reuses the earlier operation's collection and passes the operation itself, always
    /// into the existing window and never a new one.
    /// </summary>
    internal Task<StudyCollectionOpenOperation> RetryStudyCollectionAsync(StudyCollectionOpenOperation operation,
        CancellationToken cancellationToken, IProgress<StudyOpenProgress> progress)
        => OpenStudyCollectionDetailedAsync(operation.Collection, false, cancellationToken, progress, operation);
    /// <summary>
    /// Only works in this window, on a tab that is still in the strip. It looks for the nearest
    /// surviving tab from the same operation whose private, pinned and vertical flags match the new
    /// tab, preferring a later entry.
    /// </summary>
    private void PositionRetriedStudyTab(StudyCollectionOpenOperation operation, int entryIndex, BrowserTab created)
    {
        Dispatcher.VerifyAccess();
        if (operation.Target != this || closed || !tabs.Contains(created)) return;
        var following = operation.OpenedTabs.Where(entry => entry.Key > entryIndex && tabs.Contains(entry.Value) && entry.Value != created && entry.Value.IsPrivate == created.IsPrivate && entry.Value.IsPinned == created.IsPinned && entry.Value.IsVertical == created.IsVertical)
            .OrderBy(entry => entry.Key).Select(entry => entry.Value).FirstOrDefault();
        var preceding = operation.OpenedTabs.Where(entry => entry.Key < entryIndex && tabs.Contains(entry.Value) && entry.Value != created && entry.Value.IsPrivate == created.IsPrivate && entry.Value.IsPinned == created.IsPinned && entry.Value.IsVertical == created.IsVertical)
            .OrderByDescending(entry => entry.Key).Select(entry => entry.Value).FirstOrDefault();
        // The new tab goes just before the following sibling, or just after the preceding one.
        // With neither, the tab stays where it is.
        int destination, current = tabs.IndexOf(created);
        if (following != null)
        {
            destination = tabs.IndexOf(following);
            // A preceding sibling at or after the following one means the collection's tabs were
            // reordered. The warning is set and the following sibling is still used.
            if (preceding != null && tabs.IndexOf(preceding) >= tabs.IndexOf(following))
                operation.Warning = "Existing collection tabs were rearranged. Retried entries used the next surviving sibling without moving existing tabs.";
        }
        else if (preceding != null)
        {
            destination = tabs.IndexOf(preceding) + 1;
        }
        else return;
        // Moving a tab forward shifts later indices down by one. For example, with the tab at 3
        // and the following sibling at 5, the destination becomes 4, so the tab lands right before
        // the sibling.
        if (current < destination) destination--;
        destination = Math.Clamp(destination, 0, tabs.Count - 1);
        if (current != destination) tabs.Move(current, destination);
    }
    /// <summary>
    /// Focus falls back in order: the opener, then the active tab's live browser, then the address
    /// bar.
    /// </summary>
    internal void RestoreStudyToolFocus(IInputElement opener)
    {
        if (closed || !IsVisible) return;
        Activate();
        // The opener only gets focus if it is visible, enabled and in this window, and, if it is a
        // Chromium browser, not disposed.
        if (opener is UIElement element && element.IsVisible && element.IsEnabled && Window.GetWindow(element) == this &&
            (element is not ChromiumWebBrowser chromium || !chromium.IsDisposed))
        {
            element.Focus();
            return;
        }
        var tab = activeTab;
        if (tab != null && !tab.IsDormant && !tab.BrowserClosing && !tab.Browser.IsDisposed)
        {
            tab.Browser.Focus();
            return;
        }
        AddressBar.Focus();
    }
    /// <summary>
    /// Drops the message silently unless documentId, requestId and key are all strings and
    /// requestId has 1 to 64 characters.
    /// </summary>
    private void ReceiveStudyToolsMessage(BrowserTab tab, ChromiumWebBrowser browser, IDictionary<string, object> message)
    {
        if (!message.TryGetValue("documentId", out var documentValue) || documentValue is not string document ||
            !message.TryGetValue("requestId", out var requestValue) || requestValue is not string request ||
            request.Length == 0 || request.Length > 64 ||
            !message.TryGetValue("key", out var keyValue) || keyValue is not string key) return;
        QueueUi(() =>
        {
            // Checked again on the UI thread. The browser must still be current, the document id
            // must match the tab's Settings document, and the page must still be Settings in the
            // active tab, so stale or navigated pages cannot open tools.
            if (!IsCurrentBrowser(tab, browser) || tab.SettingsDocumentId != document || !IsSettingsPage(browser.Address) || activeTab != tab) return;
            try
            {
                // Private tabs and a running data clear raise an error, which the catch below
                // sends back to the page.
                if (tab.IsPrivate || clearingBrowsingData)
                    throw new InvalidOperationException("Open normal Settings to manage profile tools.");
                switch (key)
                {
                    case "permissions": OpenSitePermissionIndex(); break;
                    case "drafts": OpenFormDrafts(); break;
                    case "rules": OpenDownloadRules(); break;
                    case "watches": OpenWatchInbox(); break;
                    case "export": OpenResearchExport(null, null); break;
                    case "appearance": OpenAppearanceEditor(); break;
                    case "palette": OpenCommandPalette(); break;
                    case "library": OpenUnifiedLibrary(); break;
                    case "workspaces": OpenWorkspaces(); break;
                    case "reading": OpenReadingLibrary(); break;
                    case "setup": OpenBrowserSetup(); break;
                    case "backup": OpenProfileBackup(); break;
                    case "health": OpenPerformancePanel(); break;
                    // These keys send their own "Saved" reply and return, so the generic reply
                    // after the switch is skipped.
                    case "seenlook":
                        NewTags.MarkSeen(settings, "look");
                        SendSettingsSnapshot(tab, request, null, "Saved", false, false, false, false, false);
                        return;
                    case "seenhunting":
                        NewTags.MarkSeen(settings, "hunting");
                        SendSettingsSnapshot(tab, request, null, "Saved", false, false, false, false, false);
                        return;
                    case "peek":
                        OpenSidePeek(true);
                        SendSettingsSnapshot(tab, request, null, "Saved", false, false, false, false, false);
                        return;
                    case "hunting":
                        OpenAiHunting();
                        SendSettingsSnapshot(tab, request, null, "Saved", false, false, false, false, false);
                        return;
                    case "whatsnew":
                        // The reply is sent before the release log is shown.
                        SendSettingsSnapshot(tab, request, null, "Saved", false, false, false, false, false);
                        ShowReleaseLog();
                        return;
                    case "huntinglevel":
                        OpenAiHunting("#level");
                        SendSettingsSnapshot(tab, request, null, "Saved", false, false, false, false, false);
                        return;
                    case "automaticupdates": OpenBrowserUpdates(); break;
                    // Unknown keys return without any reply to the page.
                    default: return;
                }
                SendSettingsSnapshot(tab, request, null, "Tool opened in a native window.", false, false, false, false, false);
            }
            catch (Exception error)
            {
                SendSettingsSnapshot(tab, request, error.Message, null, false, false, false, false, false);
            }
        }, DispatcherPriority.Normal);
    }

    private void OpenPermissionsFromAddress(object sender, RoutedEventArgs e) => OpenSiteControls();
    /// <summary>
    /// Does nothing in a private window or private tab, and only lists rules from the non-private
    /// (null) scope. The list is read with the window's lifetime token and ignored if the window
    /// retired during the read.
    /// </summary>
    private async void OpenSitePermissionIndex()
    {
        if (IsPrivateWindow || (activeTab?.IsPrivate ?? false)) return;
        var view = new StudyToolWindow(this, "Website permission library", "Choose an exact site origin to manage camera, microphone, location and notification decisions. Existing capture stops after a reload.");
        view.Show();
        try
        {
            var rules = await Task.Run(() => services.SitePermissions.List(null), view.Lifetime.Token);
            if (view.Retired) return;
            var origins = rules.Select(r => r.TopOrigin).Distinct().OrderBy(origin => origin).ToArray();
            var selected = view.Choice("Saved site", origins, origins.FirstOrDefault() ?? "");
            var address = view.Input("Or enter website address", "", 8192, false);
            view.Body.Children.Add(view.Button("Manage selected site", () =>
            {
                // A typed address wins over the selected entry. If neither gives an origin, an
                // ArgumentException is thrown.
                var origin = SitePermissionStore.Origin(address.Text.Trim()) ?? selected.SelectedItem as string;
                if (origin == null) throw new ArgumentException("Enter a full https:// website address.");
                OpenSitePermissions(origin);
                return Task.CompletedTask;
            }));
            view.Status.Text = $"{origins.Length} sites with explicit saved rules. Others ask by default.";
        }
        catch (Exception error) { if (!view.Retired) view.Status.Text = error.Message; }
    }

    internal void BeginReceivingTab(bool value) => receivingTab = value;
    /// <summary>
    /// Ignores clicks while the window closes, data is being cleared, or the tab is purging, moving
    /// or failed to purge. The tab is selected first, and if that does not make it active no drag
    /// begins.
    /// </summary>
    private void BeginTabDrag(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement source || source.DataContext is not BrowserTab tab ||
            closed || clearingBrowsingData || tab.IsBurning || tab.IsTransferring || tab.BurnError != null) return;
        SelectTabFromPointer(tab);
        if (activeTab != tab) return;
        // Ctrl or Shift clicks only change the selection and never start a drag.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
        {
            e.Handled = true;
            return;
        }
        source.Focus();
        // A double-click cancels any pending drag and toggles the window's maximized state
        // instead.
        if (e.ClickCount == 2) 
            { CancelTabDrag(); ToggleMaximizeWindow(sender, e); e.Handled = true; return; }
        // Only records the starting point, the scroll offset, and the grip offset with 3 added.
        // tabDragStarted stays false, and if the mouse cannot be captured the pending drag is
        // cancelled.
        draggedTab = tab;
        dragStart = e.GetPosition(TabStrip);
        dragScrollOffset = TabScroll.HorizontalOffset;
        dragGripX = e.GetPosition(source).X + 3.0;
        dragCapture = source;
        tabDragStarted = false;
        if (!source.CaptureMouse()) CancelTabDrag();
        e.Handled = true;
    }
    /// <summary>
    /// Builds one peek row. A tab row binds to the tab's favicon and display title, and a null tab
    /// gives a plus glyph with the translated title.
    /// </summary>
    Border PeekRow(string title, BrowserTab tab, Action action)
    {
        var grid = new Grid { Height = 38 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        FrameworkElement icon;
        if (tab != null)
        {
            icon = new Image { Width = 16, Height = 16 };
            icon.SetBinding(Image.SourceProperty, new Binding(nameof(BrowserTab.Favicon)) { Source = tab });
        }
        else icon = new Path { Data = (Geometry)FindResource("PlusGlyph"), Style = (Style)FindResource("Glyph"), Width = 14, Height = 14 };
        if (tab == null) icon.SetResourceReference(Shape.StrokeProperty, "ChromeText");
        icon.HorizontalAlignment = HorizontalAlignment.Center; icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);
        var text = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0) };
        if (tab != null) text.SetBinding(TextBlock.TextProperty, new Binding(nameof(BrowserTab.DisplayTitle)) { Source = tab, Mode = BindingMode.OneWay });
        else text.Text = UiText.T(title);
        text.SetResourceReference(TextBlock.ForegroundProperty, "ChromeText");
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var row = new Border { CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 1, 0, 1), Child = grid, Cursor = Cursors.Hand };
        AutomationProperties.SetName(row, title);
        // Selection is worked out once when the row is built. Hover only changes the background of
        // rows that were not selected, and the row does not update if the active tab changes
        // later.
        var selected = tab != null && tab == activeTab;
        row.SetResourceReference(Border.BackgroundProperty, selected ? "ChromeSelectedTab" : "ChromePanel");
        row.MouseEnter += (_, _) => { if (!selected) row.SetResourceReference(Border.BackgroundProperty, "ChromeHover"); };
        row.MouseLeave += (_, _) => { if (!selected) row.SetResourceReference(Border.BackgroundProperty, "ChromePanel"); };
        // Left button release runs the row's action. For tab rows, a middle click and the close
        // button both close the tab.
        row.MouseLeftButtonUp += (_, e) => { e.Handled = true; action(); };
        if (tab != null) row.MouseDown += (_, e) => { if (e.ChangedButton == MouseButton.Middle) { e.Handled = true; CloseTab(tab); } };
        if (tab != null)
        {
            // The close button cannot take focus, so clicking it does not move keyboard focus.
            var close = new Button { Style = (Style)FindResource("AddressEndButton"), Width = 24, Height = 24, Margin = new Thickness(0, 0, 6, 0), Focusable = false,
                ToolTip = UiText.T("Close tab"), Content = new Path { Data = (Geometry)FindResource("CloseGlyph"), Style = (Style)FindResource("Glyph"), Width = 10, Height = 10 } };
            AutomationProperties.SetName(close, UiText.T("Close tab"));
            close.Click += (_, e) => { e.Handled = true; CloseTab(tab); }; Grid.SetColumn(close, 2); grid.Children.Add(close);
        }
        return row;
    }
}
