/*
 * Shows short notices over the browser workspace, coordinates page-requested fullscreen with the
 * window's own fullscreen state, turns Chromium context menu models into a WPF menu, and routes
 * page-note saves, reads, deletes and restores either to an in-memory temporary list or to
 * services.PageAnnotations. The notice popup, its timer and its hide handlers are built on the
 * first ShowNotice call and then reused. Entering page fullscreen records the tab and whether this
 * code switched the window to fullscreen, so EndPageFullscreen undoes only a switch it made. Note
 * operations check the clear generation and the captured page before the background work and again
 * after it, and they throw InvalidOperationException with a user-facing message when either has
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Automation;
using CefSharp;
using CefSharp.DevTools;
using CefSharp.DevTools.Emulation;
using CefSharp.DevTools.Page;
using CefSharp.Wpf.HwndHost;
using WinClipboard = System.Windows.Clipboard;
using System.Windows;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    /// <summary>
    /// PageMenuIcon maps these command ids to the back and forward icons, alongside the
    /// CefMenuCommand members.
    /// </summary>
    private const CefMenuCommand ChromiumBackCommand = (CefMenuCommand)33000;
    private const CefMenuCommand ChromiumForwardCommand = (CefMenuCommand)33001;

    /// <summary>
    /// Returns without showing anything when the window is closed, not loaded or minimized. glyph
    /// is path geometry data for the icon. Each call replaces the text and icon and restarts the
    /// 2.2 second hide timer.
    /// </summary>
    internal void ShowNotice(string text, string glyph = "M5,12.5 L10,17 L19,7")
    {
        if (closed || !IsLoaded || WindowState == WindowState.Minimized) return;
        if (noticePopup is null)
        {
            noticeText = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420 };
            noticeText.SetResourceReference(TextBlock.ForegroundProperty, "ChromeText");
            noticeIcon = new Path { Width = 14, Height = 14, Stretch = Stretch.Uniform, StrokeThickness = 1.6, Margin = new Thickness(0,0,10,0), VerticalAlignment = VerticalAlignment.Center, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            noticeIcon.SetResourceReference(Path.StrokeProperty, "ChromeText");
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(noticeIcon);
            row.Children.Add(noticeText);
            noticeCard = new Border { Child = row, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Padding = new Thickness(14,9,16,9), Margin = new Thickness(8) };
            noticeCard.SetResourceReference(Border.BackgroundProperty, "ChromeRaised");
            noticeCard.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
            // The polite live setting lets screen readers announce a changed notice without
            // interrupting current speech.
            AutomationProperties.SetLiveSetting(noticeText, AutomationLiveSetting.Polite);
            // The custom placement centers the card horizontally on BrowserWorkspace and leaves 18
            // px between it and the bottom edge. For example, a 1000 px wide target and a 300 px
            // wide popup give an x offset of 350.
            noticePopup = new Popup
            {
                Child = noticeCard, AllowsTransparency = true, Placement = PlacementMode.Custom,
                StaysOpen = true, Focusable = false, PlacementTarget = BrowserWorkspace, IsHitTestVisible = false,
                CustomPopupPlacementCallback = (popup, target, _) => [
                    new CustomPopupPlacement(new Point((target.Width - popup.Width) / 2, target.Height - popup.Height - 18), PopupPrimaryAxis.None)]
            };
            noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2200) };
            noticeTimer.Tick += (_, _) => HideNotice();
            // A popup with StaysOpen set does not follow the window, so moving or deactivating the
            // window hides the notice.
            Deactivated += (_, _) => HideNotice();
            LocationChanged += (_, _) => HideNotice();
        }
        noticeText.Text = text;
        noticeIcon!.Data = Geometry.Parse(glyph);
        // Removing any running animation first lets the local opacity of 1 take effect, so a
        // notice that arrives mid-fade starts fully visible.
        noticeCard!.BeginAnimation(UIElement.OpacityProperty, null);
        noticeCard.Opacity = 1;
        if (noticePopup.IsOpen)
        {
            // Re-open the same placement result so repeated notices re-evaluate
            // the centered workspace anchor without measuring the WebView.
            noticePopup.HorizontalOffset += 0.01;
            noticePopup.HorizontalOffset -= 0.01;
        }
        else noticePopup.IsOpen = true;
        // The fade-in is skipped when reduced motion is set, and the card stays at full opacity.
        if (!ShellMotion.GetReduceMotion(this))
            noticeCard.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
        // Stopping before starting resets the interval, so every notice stays for the full 2.2
        // seconds.
        noticeTimer.Stop();
        noticeTimer.Start();
    }

    /// <summary>
    /// Fades the card out over 180 ms and closes the popup only when the fade completes. With
    /// reduced motion the popup closes at once. Calling it when nothing is open only stops the
    /// timer.
    /// </summary>
    private void HideNotice()
    {
        noticeTimer?.Stop();
        if (noticePopup is not { IsOpen: true } || noticeCard is null) return;
        if (ShellMotion.GetReduceMotion(this)) { noticePopup.IsOpen = false; return; }
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
        // The opacity test keeps the popup open if ShowNotice removed the fade and restored full
        // opacity before Completed fired.
        fade.Completed += (_, _) => { if (noticeCard.Opacity < 0.05 && noticePopup is not null) noticePopup.IsOpen = false; };
        noticeCard.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Handles a page entering or leaving fullscreen for tab. An entry request is refused when the
    /// tab is not active, when the window state is already changing, or when the window is
    /// minimized, and the page is told to exit.
    /// </summary>
    internal void PageFullscreenChanged(BrowserTab tab, ChromiumWebBrowser? browser, bool on)
    {
        if (closed || !IsCurrentBrowser(tab, browser)) return;
        if (on)
        {
            // A repeated entry event from the tab already in page fullscreen changes nothing.
            if (ReferenceEquals(pageFullscreenTab, tab)) return;
            if (!ReferenceEquals(activeTab, tab) || windowStateChanging ||
                WindowState == WindowState.Minimized)
            {
                ExitPageFullscreenScript(tab);
                KeepNativeViewPlaced(tab);
                return;
            }
            CloseAllPopups();
            pageFullscreenTab = tab;
            // Records whether the window was not already fullscreen, so ending page fullscreen
            // restores the window only if this path changed it.
            pageFullscreenOwnsWindow = !isFullscreen;
            if (pageFullscreenOwnsWindow)
            {
                // While the flag is set, any nested entry event during the switch takes the
                // refusal branch above.
                windowStateChanging = true;
                try { ApplyFullscreenChange(); } finally { windowStateChanging = false; }
            }
            ApplyBrowserLayout();
            RefreshBookmarksBar();
        }
        else if (ReferenceEquals(pageFullscreenTab, tab)) EndPageFullscreen(false);
        // The native view is refitted on every path that gets here, both entry and exit.
        KeepNativeViewPlaced(tab);
        UpdateSidePeekWatch();
    }

    /// <summary>
    /// Clears the page fullscreen state and returns true only when it also left a window fullscreen
    /// that page fullscreen had entered. With tellPage set, the page is also asked to leave its
    /// fullscreen element.
    /// </summary>
    private bool EndPageFullscreen(bool tellPage)
    {
        var tab = pageFullscreenTab;
        if (tab is null) return false;
        pageFullscreenTab = null;
        if (tellPage) ExitPageFullscreenScript(tab);
        // If window fullscreen has already ended, isFullscreen is false, so only the layout and
        // bookmarks bar are refreshed.
        var ownedFullscreen = pageFullscreenOwnsWindow && isFullscreen;
        pageFullscreenOwnsWindow = false;
        if (ownedFullscreen)
        {
            // The earlier flag value is restored rather than cleared, so a caller that had already
            // set it keeps it set.
            bool previous = windowStateChanging;
            windowStateChanging = true;
            try { ApplyFullscreenChange(); }
            finally { windowStateChanging = previous; }
        }
        else { ApplyBrowserLayout(); RefreshBookmarksBar(); }
        KeepNativeViewPlaced(tab);
        UpdateSidePeekWatch();
        return ownedFullscreen;
    }

    /// <summary>
    /// The script runs only on a live, initialized browser that may run scripts. The empty catch
    /// absorbs the rejection the exitFullscreen promise can raise.
    /// </summary>
    private static void ExitPageFullscreenScript(BrowserTab tab)
    {
        var browser = tab.Browser;
        if (browser is null || browser.IsDisposed || !browser.IsBrowserInitialized ||
            !NativeRenderer.LorrolixCanRunScripts(browser)) return;
        browser.ExecuteScriptAsync("if (document.fullscreenElement) document.exitFullscreen().catch(() => {});");
    }

    /// <summary>
    /// Refits the native view after waits of 0, 40, 80, 160, 320 and 600 ms, which add up to about
    /// 1.2 seconds. Each call increments pageFullscreenRevision, so an older loop stops at its next
    /// step once a newer call starts.
    /// </summary>
    private async void KeepNativeViewPlaced(BrowserTab tab)
    {
        int revision = ++pageFullscreenRevision;
        foreach (int delay in new[] { 0, 40, 80, 160, 320, 600 })
        {
            await Task.Delay(delay);
            if (closed || revision != pageFullscreenRevision) return;
            if (tab.Browser is TabWebBrowser browser && !browser.IsDisposed) browser.FitNativeView();
        }
    }

    /// <summary>
    /// Copies the Chromium menu model into PageMenuEntry records and turns a null label into an
    /// empty string. Submenus are read only while depth is below 3, so an entry at depth 3 gets no
    /// children.
    /// </summary>
    internal static IReadOnlyList<PageMenuEntry> ReadPageMenu(IMenuModel model, int depth = 0)
    {
        var items = new List<PageMenuEntry>();
        for (int i = 0; i < model.Count; i++)
        {
            var type = model.GetTypeAt(i);
            IMenuModel? submenu = type is MenuItemType.SubMenu && depth < 3 ? model.GetSubMenuAt(i) : null;
            IReadOnlyList<PageMenuEntry> children = submenu is null
                ? Array.Empty<PageMenuEntry>() : ReadPageMenu(submenu, depth + 1);
            items.Add(new PageMenuEntry(type, model.GetCommandIdAt(i), model.GetLabelAt(i) ?? "",
                model.IsEnabledAt(i), model.IsCheckedAt(i), children));
        }
        // Never show stacked or dangling separators if Chromium supplies them
        // for an unusual document; ownership of commands stays with Chromium.
        var cleaned = new List<PageMenuEntry>();
        // A separator is kept only after a non-separator. For example, [sep, A, sep, sep, B, sep]
        // becomes [A, sep, B, sep], and the trailing pass below trims it to [A, sep, B].
        foreach (var item in items)
            if (item.Type != MenuItemType.Separator || cleaned.Count != 0 &&
                cleaned[^1].Type != MenuItemType.Separator) cleaned.Add(item);
        while (cleaned.Count > 0 && cleaned[^1].Type == MenuItemType.Separator)
            cleaned.RemoveAt(cleaned.Count - 1);
        return cleaned;
    }

    /// <summary>
    /// Shows entries at the cursor and reports one outcome: continueWith for a chosen command, or
    /// cancel otherwise. The settled flag makes later Choose calls do nothing, so the empty, error
    /// and closed paths can never report twice.
    /// </summary>
    internal void ShowPageMenu(IReadOnlyList<PageMenuEntry> entries,
        Action<CefMenuCommand> continueWith, Action cancel)
    {
        bool settled = false;
        void Choose(CefMenuCommand? command)
        {
            if (settled) return; settled = true;
            // A value below UserFirst that is not a defined enum member is logged and cancelled.
            // Any value at or above UserFirst is passed on.
            if (command is null) cancel();
            else if (!Enum.IsDefined(typeof(CefMenuCommand), command.Value) && command.Value < CefMenuCommand.UserFirst)
            {
                CrashLog.Write("Page menu returned an undefined command", null,
                    command.Value.ToString());
                cancel();
            }
            else continueWith(command.Value);
        }
        // A closed window or an empty menu cancels at once without building any UI.
        if (closed || entries.Count == 0) { Choose(null); return; }
        // Any failure while building or opening the menu is logged and reported as a cancel.
        try
        {
            var menu = new ContextMenu { Style = (Style)FindResource("AppMenuStyle"),
                Placement = PlacementMode.AbsolutePoint, PlacementTarget = this };
            // Each item's Click stores its command here, and the value is delivered only when the
            // menu closes.
            CefMenuCommand? picked = null;
            void Add(ItemsControl owner, IEnumerable<PageMenuEntry> source)
            {
                foreach (var entry in source)
                {
                    if (entry.Type is MenuItemType.Separator)
                    { owner.Items.Add(new Separator { Style = (Style)FindResource("AppMenuSeparatorStyle") }); continue; }
                    var check = CheckMark();
                    var item = new MenuItem { Header = PageMenuLabel(entry.Label), IsEnabled = entry.Enabled,
                        StaysOpenOnClick = false, InputGestureText = PageMenuGesture(entry.Command),
                        Icon = check };
                    check.Visibility = entry.Checked ? Visibility.Visible : Visibility.Collapsed;
                    // The recursive call fills the item with its children, so its Items count
                    // below decides between the submenu style and a leaf icon.
                    Add(item, entry.Children);
                    AutomationProperties.SetName(item, PageMenuLabel(entry.Label));
                    // A submenu item keeps the check mark as its icon. A leaf gets an SVG icon
                    // only when SvgIcon returns a FrameworkElement.
                    if (item.Items.Count > 0) { item.Style = (Style)FindResource("AppSubmenuItemStyle"); }
                    else if (BrowserChrome.SvgIcon(PageMenuIcon(entry.Command, entry.Label)) is FrameworkElement icon)
                    { item.Icon = icon; }
                    item.Click += (_, _) => { picked = entry.Command; };
                    owner.Items.Add(item);
                }
            }
            Add(menu, entries);
            // Choose is queued on the dispatcher rather than run inside Closed, so picked is read
            // after the current input handling. A menu closed without a click leaves picked null,
            // which cancels.
            menu.Closed += (_, _) => Dispatcher.BeginInvoke(() => Choose(picked));
            // The cursor position in device pixels is converted to WPF units. For example, at 150%
            // scaling, (300, 150) becomes (200, 100), and the menu opens 2 units right of and
            // below that point. Without the cursor or a composition target, MousePoint placement
            // is used instead.
            if (GetCursorPos(out var cursor) && PresentationSource.FromVisual(this)?.CompositionTarget is { } target)
            {
                var point = target.TransformFromDevice.Transform(new Point(cursor.X, cursor.Y));
                menu.HorizontalOffset = point.X + 2;
                menu.VerticalOffset = point.Y + 2;
            }
            else menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
        }
        catch (Exception ex) { CrashLog.Write("Page menu could not be shown", ex); Choose(null); }
    }

    private Path CheckMark()
    {
        var mark = new Path
        {
            Data = Geometry.Parse("M3,8.5 L6.5,12 L13,4.5"), Width = 16, Height = 16, Stretch = Stretch.Uniform,
            StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        mark.SetResourceReference(Path.StrokeProperty, "ChromeText");
        return mark;
    }

    /// <summary>
    /// Converts Chromium access-key markup to the WPF form. Literal underscores are doubled,
    /// "&amp;&amp;" becomes a literal ampersand through a placeholder, and a single "&amp;" becomes
    /// the "_" prefix. For example, "Save &amp;As_1" becomes "Save _As__1" and "A &amp;&amp; B"
    /// becomes "A &amp; B".
    /// </summary>
    private static string PageMenuLabel(string label) => label.Replace("_", "__", StringComparison.Ordinal)
        .Replace("&&", "\u0001", StringComparison.Ordinal).Replace("&", "_", StringComparison.Ordinal)
        .Replace("\u0001", "&", StringComparison.Ordinal).Trim();

    /// <summary>
    /// Gives the shortcut text shown beside known commands; any other command gets an empty string.
    /// </summary>
    private static string PageMenuGesture(CefMenuCommand command) => command switch
    {
        CefMenuCommand.Back => "Alt+Left",               CefMenuCommand.Forward => "Alt+Right",
        CefMenuCommand.Reload => "Ctrl+R",               CefMenuCommand.ReloadNoCache => "Ctrl+Shift+R",
        CefMenuCommand.Undo => "Ctrl+Z",                 CefMenuCommand.Redo => "Ctrl+Y",
        CefMenuCommand.Cut => "Ctrl+X",                  CefMenuCommand.Copy => "Ctrl+C",
        CefMenuCommand.Paste => "Ctrl+V",                CefMenuCommand.SelectAll => "Ctrl+A",
        CefMenuCommand.Find => "Ctrl+F",                 CefMenuCommand.Print => "Ctrl+P",
        CefMenuCommand.ViewSource => "Ctrl+U",           _ => "",
    };

    /// <summary>
    /// Builds a "page:" icon key. Known commands are mapped first. Otherwise the lowercased label,
    /// with ampersands removed, is tested against substrings in order, and the first match wins,
    /// with "dot" as the fallback. For example, "Open link in new tab" matches "new tab" before
    /// "link" and gives "page:newtab".
    /// </summary>
    private static string PageMenuIcon(CefMenuCommand command, string label)
    {
        var known = command switch
        {
            CefMenuCommand.Back or ChromiumBackCommand => "back",
            CefMenuCommand.Forward or ChromiumForwardCommand => "forward",
            CefMenuCommand.Reload or CefMenuCommand.ReloadNoCache => "reload",
            CefMenuCommand.StopLoad => "stop",               CefMenuCommand.Undo => "undo",
            CefMenuCommand.Redo => "redo",                   CefMenuCommand.Cut => "cut",
            CefMenuCommand.Copy => "copy",                   CefMenuCommand.Paste => "paste",
            CefMenuCommand.Delete => "delete",               CefMenuCommand.SelectAll => "selectall",
            CefMenuCommand.Find => "search",                 CefMenuCommand.Print => "print",
            CefMenuCommand.ViewSource => "source",           _ => null,
        };
        if (known is null)
        {
            var text = label.Replace("&", "", StringComparison.Ordinal).ToLowerInvariant();
            known = text.Contains("clean") ? "clean"
                : text.Contains("inspect") ? "inspect"
                : text.Contains("screenshot") ? "screenshot"
                : text.Contains("panel") || text.Contains("side page") ? "panel"
                : text.Contains("phone") ? "phone"
                : text.Contains("note") ? "note"
                : text.Contains("watch") ? "watch"
                : text.Contains("fact") ? "fact"
                : text.Contains("player") || text.Contains("media") ? "player"
                : text.Contains("rescue") ? "rescue"
                : text.Contains("customi") ? "brush"
                : text.Contains("translate") ? "translate"
                : text.Contains("new tab") ? "newtab"
                : text.Contains("window") ? "window"
                : text.Contains("image") || text.Contains("picture") ? "image"
                : text.Contains("save") || text.Contains("download") ? "save"
                : text.Contains("search") || text.Contains("look up") ? "search"
                : text.Contains("link") || text.Contains("address") ? "link"
                : text.Contains("copy") ? "copy"
                : text.Contains("print") ? "print"
                : text.Contains("source") ? "source"
                : text.Contains("reload") ? "reload"
                : "dot";
        }
        return "page:" + known;
    }

    /// <summary>
    /// Opens or activates the single notes window. It is temporary when the window or the active
    /// tab is private.
    /// </summary>
    internal void OpenPageNotes()
    {
        if (closed || clearingBrowsingData) return;
        CloseAllPopups();
        bool temporary = IsPrivateWindow || activeTab?.IsPrivate == true;
        // A window in the other mode is closed. If the field still holds that window afterward,
        // the method returns without opening another.
        if (pageNotesWindow is not null && pageNotesWindow.Temporary != temporary) pageNotesWindow.Close();
        if (pageNotesWindow is not null && pageNotesWindow.Temporary != temporary) return;
        if (pageNotesWindow is null)
        {
            pageNotesWindow = new PageNotesWindow(this, services.PageAnnotations, temporary);
            // Clearing the field on close makes the next call create a new window.
            pageNotesWindow.Closed += (_, _) => pageNotesWindow = null;
        }
        pageNotesWindow.Show();
        pageNotesWindow.Activate();
    }

    /// <summary>
    /// True only when the window is not closing or clearing data, the tab is neither burning nor
    /// transferring, the tab and page are still current, and PageAnnotationStore accepts the
    /// address.
    /// </summary>
    private bool CanAnnotate(BrowserTab tab, PageIdentity page) =>
        !closed && !clearingBrowsingData && !tab.IsBurning && !tab.IsTransferring &&
        IsCurrentBrowser(tab, tab.Browser) && IsCurrent(page) &&
        PageAnnotationStore.TryAddress(page.Address, out _);

    /// <summary>
    /// Must run on the dispatcher thread, and it casts tab.Browser to TabWebBrowser. The navigation
    /// version is captured now, so the predicate rejects anchors once the token is cancelled, notes
    /// are cleared, or the browser navigates or changes document.
    /// </summary>
    private AnnotationAnchorResolver CreateAnnotationResolver(BrowserTab tab, PageIdentity page,
        int generation, CancellationToken token)
    {
        Dispatcher.VerifyAccess();
        var browser = (TabWebBrowser)tab.Browser!;
        long version = browser.NativeNavigationVersion;
        return new AnnotationAnchorResolver(browser.GetBrowser(), observed =>
            !token.IsCancellationRequested && services.PageAnnotations.ClearGeneration == generation &&
            browser.NativeNavigationVersion == version && services.Documents.IsCurrent(observed, version));
    }

    /// <summary>
    /// Temporary notes go only into temporaryPageNotes. Other notes are saved by
    /// services.PageAnnotations on a worker thread. The state checks are repeated after each await
    /// because tabs, pages or the clear generation can change during the background step.
    /// </summary>
    async Task<PageAnnotation> IPageNotesController.SaveAsync(PageAnnotation annotation,
        PageIdentity? capturedPage, bool temporary, int generation, CancellationToken cancellationToken)
    {
        Dispatcher.VerifyAccess();
        if (closed || clearingBrowsingData || generation != services.PageAnnotations.ClearGeneration)
            throw new InvalidOperationException("The notes library changed. Your draft has been kept.");
        // The source tab is found by session id. A null capturedPage means the note is saved
        // without any page check.
        BrowserTab? sourceTab = capturedPage is null ? null
            : tabs.FirstOrDefault(tab => tab.Session.SessionId == capturedPage.SessionId);
        if (capturedPage is not null && (sourceTab is null || !CanAnnotate(sourceTab, capturedPage) ||
            sourceTab.IsPrivate != temporary))
            throw new InvalidOperationException("The source page changed. Your draft has been kept. Copy it before closing.");
        if (temporary)
        {
            // A full temporary list still accepts a note whose id is already present, because that
            // save replaces a record rather than adding one.
            if (temporaryPageNotes.Count >= PageAnnotationStore.MaximumRecords &&
                temporaryPageNotes.All(item => item.Id != annotation.Id))
                throw new InvalidOperationException("Temporary notes are full. Delete a note first.");
            var saved = annotation with { ModifiedAt = DateTimeOffset.UtcNow };
            // The candidate is the list as it would look after the save, so the size limit is
            // measured on the real result.
            var candidate = temporaryPageNotes.Where(item => item.Id != saved.Id).Append(saved).ToArray();
            // Validation and serialization run on a worker thread, and the shared list is changed
            // only after control returns to the dispatcher thread.
            await Task.Run(() =>
            {
                PageAnnotationStore.Validate(saved);
                if (JsonSerializer.SerializeToUtf8Bytes(candidate).Length > PageAnnotationStore.MaximumBytes)
                    throw new InvalidOperationException("Temporary page notes would exceed 16 MiB. Shorten or delete notes first.");
            }, cancellationToken);
            if (closed || clearingBrowsingData || generation != services.PageAnnotations.ClearGeneration ||
                cancellationToken.IsCancellationRequested ||
                (capturedPage is not null && !IsCurrent(capturedPage)))
                throw new InvalidOperationException("The source page changed. Your draft has been kept.");
            // Removing the old record before appending keeps at most one entry per id.
            temporaryPageNotes.RemoveAll(item => item.Id == saved.Id);
            temporaryPageNotes.Add(saved);
            return saved;
        }
        if (IsPrivateWindow || sourceTab?.IsPrivate == true)
            throw new InvalidOperationException("Private pages cannot save persistent page notes.");
        var sourceBrowser = sourceTab?.Browser as TabWebBrowser;
        // The navigation version is captured before the save, so the predicate passed to Save can
        // detect a navigation that happens while it runs.
        long? version = sourceBrowser?.NativeNavigationVersion;
        var stored = await Task.Run(() => services.PageAnnotations.Save(annotation, generation,
            () => !cancellationToken.IsCancellationRequested && (capturedPage is null ||
                version is long value && sourceBrowser?.NativeNavigationVersion == value &&
                services.Documents.IsCurrent(capturedPage, value)), capturedPage is null), cancellationToken);
        // Throwing here does not undo the stored save, which is why the message says the note may
        // already be in the library.
        if (closed || clearingBrowsingData || cancellationToken.IsCancellationRequested ||
            generation != services.PageAnnotations.ClearGeneration ||
            (capturedPage is not null && !IsCurrent(capturedPage)))
            throw new InvalidOperationException("The page changed while saving. The library may contain the saved note; your draft has been kept.");
        return stored;
    }

    /// <summary>
    /// Temporary notes come back as a newest-first array copy, and their generation is not checked.
    /// Persistent notes are listed on a worker thread only while the generation still matches.
    /// </summary>
    internal Task<IReadOnlyList<PageAnnotation>> ReadPageNotesAsync(bool temporary, int generation) => temporary
        ? Task.FromResult<IReadOnlyList<PageAnnotation>>(temporaryPageNotes.OrderByDescending(item => item.ModifiedAt).ToArray())
        : Task.Run<IReadOnlyList<PageAnnotation>>(() =>
            generation == services.PageAnnotations.ClearGeneration
                ? services.PageAnnotations.List()
                : throw new InvalidOperationException("Page notes were cleared."));

    /// <summary>
    /// Deleting a temporary id that is absent does nothing.
    /// </summary>
    internal async Task DeletePageNoteAsync(string id, bool temporary, int generation)
    {
        if (closed || clearingBrowsingData || generation != services.PageAnnotations.ClearGeneration)
            throw new InvalidOperationException("The notes library changed.");
        if (temporary)
        {
            temporaryPageNotes.RemoveAll(item => item.Id == id);
            return;
        }
        // Saved notes cannot be deleted from a private window.
        if (IsPrivateWindow)
            throw new InvalidOperationException("Open normal page notes to delete saved notes.");
        await Task.Run(() => services.PageAnnotations.Delete(id, generation));
    }

    /// <summary>
    /// Restores only persistent notes, and only while the clear generation still matches.
    /// </summary>
    internal async Task RestorePageNoteAsync(PageAnnotation note, int generation)
    {
        if (closed || clearingBrowsingData || generation != services.PageAnnotations.ClearGeneration)
            throw new InvalidOperationException("Page notes were cleared, so this deletion can no longer be undone.");
        if (IsPrivateWindow)
            throw new InvalidOperationException("Open normal page notes to restore saved notes.");
        await Task.Run(() => services.PageAnnotations.Restore(note, generation));
    }

    internal bool CopyPageNoteText(string text) => CopyBrowserToolText(text);

    /// <summary>
    /// Opens the note's source address in a new tab, passing temporary through to AddTab. An
    /// address that TryAddress rejects is ignored.
    /// </summary>
    internal void OpenPageNoteSource(PageAnnotation annotation, bool temporary)
    {
        if (!closed && !clearingBrowsingData && PageAnnotationStore.TryAddress(annotation.Source.Address, out var address))
            AddTab(address, true, temporary);
    }
}
