/*
 * Builds one searchable list from the window's open tabs, the shell commands, the settings
 * sections and, where the profile library may be searched, bookmarks and recent searches. A
 * CommandPaletteWindow shows that list, and a chosen entry is routed by the kind prefix of its id
 * ("tab:", "command:" and so on) to a window action. The same window class also serves the unified
 * library. The library shows its bookmark, history and study entries at once and swaps in the full
 * list when reading articles and page notes have been read off the UI thread. The rest builds
 * app-menu rows, the extensions flyout and its saved order, small page tools that run a script or
 * ask AI Hunting, and shell-state refreshers. The palette and library windows are kept in fields
 * that their Closed handlers clear only while the field still points at them.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CefSharp;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    // ----- Command palette and library -----

    /// <summary>
    /// The palette over this window's open tabs, the shell's commands, the settings sections, the
    /// bookmarks and the recent searches. A question typed into it is offered to AI Hunting.
    /// </summary>
    private CommandPaletteWindow MakeCommandPalette()
    {
        // Every id is built as "kind:value" so RunPaletteEntryAsync can split it at the first
        // colon. Entries with no time of their own get DateTimeOffset.MinValue, while recent
        // searches carry their search time.
        var entries = new List<LocalSearchItem>();
        // Tabs flagged IsBurning are left out, so they cannot be picked from the palette.
        foreach (var tab in tabs.Where(tab => !tab.IsBurning))
            entries.Add(new("tab:" + tab.Session.SessionId, tab.DisplayTitle, "Open tab", tab.Address, tab.Address, DateTimeOffset.MinValue) { Glyph = PaletteGlyph("tabs") });
        // The command id is both the glyph key and the value handed to RunPaletteCommand. Keys
        // holds the shortcut text, which is empty for commands that have none.
        foreach (var (id, title, keys) in PaletteCommands)
            entries.Add(new("command:" + id, title, "Command", "", id, DateTimeOffset.MinValue) { Glyph = PaletteGlyph(id), Keys = keys });
        // A title is the section key with its first letter upper-cased, so "payments" shows as
        // "Payments" while the lower-case key is what OpenSettingsTab receives.
        foreach (var section in new[] { "general", "look", "logins", "payments", "history", "profiles", "performance", "companion", "updates" })
            entries.Add(new("settings:" + section, char.ToUpperInvariant(section[0]) + section[1..], "Settings", "Settings · " + section, section, DateTimeOffset.MinValue) { Glyph = PaletteGlyph("settings") });
        // Private contexts see no saved profile data.
        if (CanSearchProfileLibrary)
        {
            // A bookmark's address rides in its id, and the "bookmark" case opens that address in
            // a new tab. A missing folder becomes an empty string.
            foreach (var bookmark in bookmarks)
                entries.Add(new("bookmark:" + bookmark.Address, bookmark.Title, "Bookmark", bookmark.Address, bookmark.Folder ?? "", DateTimeOffset.MinValue) { Glyph = PaletteGlyph("bookmarks") });
            // With the history lock enabled, recent searches are left out but bookmarks still
            // show.
            if (!services.HistoryLock.IsEnabled)
                foreach (var search in searchHistory.Entries)
                    entries.Add(new("history:" + search.Id, search.Query, "History", "Searched " + search.SearchedAt.LocalDateTime.ToString("g"), search.Query, search.SearchedAt) { Glyph = PaletteGlyph("history") });
        }
        // CanUseFinishingTools is passed as a delegate, so the palette reads its current value
        // each time it calls it rather than a value fixed now.
        var palette = new CommandPaletteWindow(this, entries, () => CanUseFinishingTools, RunPaletteEntryAsync);
        // For each typed text this yields at most one extra entry: an "ask:" entry carrying the
        // raw text when PaletteQuestion accepts it and the window is not private, otherwise an
        // empty list.
        palette.Suggest = text => PaletteQuestion(text) && !IsPrivateWindow
            ? [new LocalSearchItem("ask:" + text, "Ask AI Hunting: " + text, "Command", "", text, DateTimeOffset.MaxValue) { Glyph = PaletteGlyph("hunting") }]
            : [];
        // The field is cleared only while it still refers to this palette, so an older palette
        // closing late does not wipe the record of a newer one.
        palette.Closed += (_, _) => { if (ReferenceEquals(commandPaletteWindow, palette)) commandPaletteWindow = null; };
        // The palette is recorded and returned without being shown; showing it is left to the
        // caller.
        commandPaletteWindow = palette;
        return palette;
    }

    /// <summary>
    /// Each id here needs a matching case in RunPaletteCommand, because that switch has no default
    /// and an unmatched id does nothing. The ids double as glyph keys for PaletteGlyph.
    /// </summary>
    private static readonly (string Id, string Title, string Keys)[] PaletteCommands =
    [
        ("new", "New tab", "Ctrl+T"), ("reload", "Reload", "Ctrl+R"), ("back", "Back", ""), ("forward", "Forward", ""),
        ("downloads", "Downloads", "Ctrl+J"), ("reader", "Reader view", "Ctrl+Shift+R"), ("find", "Find in page", "Ctrl+F"),
        ("address", "Go to address bar", "Ctrl+L"), ("reopen", "Reopen closed tab", "Ctrl+Shift+T"), ("hunting", "AI Hunting", ""),
        ("calculator", "Calculator", ""), ("performance", "Performance", "Shift+Esc"), ("sitecontrols", "Site controls", ""),
        ("library", "History and library", "Ctrl+Shift+L"), ("reading", "Reading library", ""), ("savearticle", "Save article for later", ""),
        ("research", "Research trails", ""), ("study", "Study sessions", ""), ("workspaces", "Workspaces", ""), ("notes", "Notes", ""),
        ("backup", "Profile backup", ""), ("setup", "Welcome setup", ""), ("automaticupdates", "Updates", ""), ("settings", "Settings", "")
    ];

    private Task RunPaletteEntryAsync(LocalSearchItem item)
    {
        var (kind, value) = (item.Id[..item.Id.IndexOf(':')], item.Id[(item.Id.IndexOf(':') + 1)..]);
        // The palette is closed before the chosen action runs; the null-conditional call covers
        // the case where no palette is recorded.
        commandPaletteWindow?.Close();
        switch (kind)
        {
            case "tab":
                // The tab is looked up again by session id, because it may have closed since the
                // list was built. If none matches, nothing happens.
                if (tabs.FirstOrDefault(tab => tab.Session.SessionId == value) is { } open) SelectTab(open);
                break;
            case "settings": OpenSettingsTab(value); break;
            case "bookmark": AddTab(value); break;
            // A history entry resolves its query text (the Title) through ResolveNavigation, and a
            // null result opens no tab.
            case "history": if (ResolveNavigation(item.Title) is { } destination) AddTab(destination); break;
            // The question is escaped into a fragment, so "what is 2+2?" is sent as
            // "#ask=what%20is%202%2B2%3F".
            case "ask": OpenAiHunting("#ask=" + Uri.EscapeDataString(value)); break;
            case "command": RunPaletteCommand(value); break;
        }
        // Every case finishes synchronously; the Task return only fits the delegate type the
        // palette takes.
        return Task.CompletedTask;
    }

    private void RunPaletteCommand(string id)
    {
        // The active tab is read once, so "reload" and "forward" act on the tab that was active
        // when the command arrived.
        var tab = activeTab;
        switch (id)
        {
            case "new": NewTab(); break;
            case "reload": if (tab is not null) RetryNavigation(tab); break;
            // The back navigation is started and not awaited; its task is discarded.
            case "back": _ = NavigateBackAsync(); break;
            // Forward runs only when the browser exposes a ForwardCommand that can execute right
            // now, so an empty forward history does nothing.
            case "forward": if (tab?.Browser.ForwardCommand is { } forward && forward.CanExecute(null)) forward.Execute(null); break;
            // The downloads panel is anchored to the Downloads button while it is visible, and to
            // the app menu button when that button is hidden.
            case "downloads": ShowDownloads(DownloadsButton.IsVisible ? DownloadsButton : MenuButton, new RoutedEventArgs()); break;
            case "reader": ToggleReaderMode(); break;
            case "find": ShowFind(); break;
            case "address": FocusAddressBar(); break;
            case "reopen": ReopenClosedTab(); break;
            case "hunting": OpenAiHunting(); break;
            case "calculator": OpenCalculator(); break;
            case "performance": OpenPerformancePanel(); break;
            case "sitecontrols": OpenSiteControls(); break;
            case "library": OpenUnifiedLibrary(); break;
            case "reading": OpenReadingLibrary(); break;
            // Saving the article is started and not awaited, like "back".
            case "savearticle": _ = SaveCurrentArticleAsync(); break;
            case "research": OpenResearchTrails(); break;
            case "study": OpenStudySessions(); break;
            case "workspaces": OpenWorkspaces(); break;
            case "notes": ShowNotesTray(); break;
            case "backup": OpenProfileBackup(); break;
            case "setup": OpenBrowserSetup(); break;
            case "automaticupdates": OpenBrowserUpdates(); break;
            case "settings": OpenSettingsTab(); break;
        }
    }

    /// <summary>
    /// History and library: one search over bookmarks, recent searches, saved page notes, study
    /// sessions and reading articles of this profile. A note opens in a preview first.
    /// </summary>
    private async void OpenUnifiedLibrary()
    {
        // Private contexts get no library at all; the method returns before anything is built.
        if (!CanSearchProfileLibrary) return;
        // A library that is still open is brought to the front instead of a second one being
        // built.
        if (unifiedLibraryWindow is { Retired: false } open) { open.Activate(); return; }
        CloseAllPopups();
        // Unlike the palette, library entries carry no glyphs. Tabs, commands and settings are not
        // included.
        var entries = new List<LocalSearchItem>();
        foreach (var bookmark in bookmarks)
            entries.Add(new("bookmark:" + bookmark.Address, bookmark.Title, "Bookmark", bookmark.Address, bookmark.Folder ?? "", DateTimeOffset.MinValue));
        if (!services.HistoryLock.IsEnabled)
            foreach (var search in searchHistory.Entries)
                entries.Add(new("history:" + search.Id, search.Query, "History", "Searched " + search.SearchedAt.LocalDateTime.ToString("g"), search.Query, search.SearchedAt));
        // A study session shows its page count, for example "3 pages". Its fifth field joins all
        // of its page titles with spaces.
        foreach (var collection in services.StudySessions.List())
            entries.Add(new("study:" + collection.Id, collection.Name, "Study session", collection.Tabs.Count + " pages", string.Join(' ', collection.Tabs.Select(tab => tab.Title)), collection.ModifiedAt));
        // This time the access check given to the window is CanSearchProfileLibrary, the same
        // condition tested at the top.
        var library = new CommandPaletteWindow(this, entries, () => CanSearchProfileLibrary, OpenLibraryEntryAsync);
        library.Title = "History and library";
        library.Closed += (_, _) => { if (ReferenceEquals(unifiedLibraryWindow, library)) unifiedLibraryWindow = null; };
        unifiedLibraryWindow = library;
        // The window is shown before the slow reads, so bookmarks, searches and study sessions can
        // be searched at once.
        library.Show();
        // Reading articles and page notes load off the UI thread and join the list when they are read;
        // a file that cannot be read leaves only its own entries out.
        // The window searches entries off the UI thread, so the articles go to a list of their own.
        List<LocalSearchItem> readings = [];
        // Holds the reading error message until the page notes are read, so both outcomes reach
        // the window in one SetEntries call.
        string? readingFailure = null;
        try
        {
            // The store's List runs on a thread-pool thread. Each article becomes a "reading:"
            // entry whose fifth field joins byline and source address, and whose time is its saved
            // time.
            readings = [.. (await Task.Run(ReadingLibraryStore.Shared.List)).Select(reading => new LocalSearchItem("reading:" + reading.Id, reading.Article.Title, "Reading",
                reading.Article.SiteName, reading.Article.Byline + " " + reading.Article.SourceUrl, reading.SavedAt))];
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A reading failure leaves readings empty, and the notes are still tried below.
            readingFailure = "Reading articles could not be read. " + error.Message;
        }
        try
        {
            // Notes are read only after the readings have finished, not in parallel with them.
            var notes = await Task.Run(services.PageAnnotations.List);
            // If the library was retired while the notes were read, the results are dropped.
            if (library.Retired) return;
            // SetEntries replaces the whole list with the synchronous entries, readings and notes.
            // The reading failure text, or null, goes as the second argument.
            library.SetEntries([.. entries, .. readings, .. notes.Select(note => new LocalSearchItem("note:" + note.Id, note.Source.Title, "Page note",
                note.Note, note.Anchor.Exact + " " + note.Source.Address, note.ModifiedAt))], readingFailure);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
        {
            // When notes fail, their message takes the place of any reading failure. An
            // InvalidOperationException message is passed as it stands; other errors get the "Page
            // notes could not be read." prefix.
            library.SetEntries([.. entries, .. readings], error is InvalidOperationException ? error.Message : "Page notes could not be read. " + error.Message);
        }

        // This local function is the library's open action. It uses the same "kind:value" split as
        // RunPaletteEntryAsync, but kinds that need waiting are awaited here.
        async Task OpenLibraryEntryAsync(LocalSearchItem item)
        {
            var (kind, value) = (item.Id[..item.Id.IndexOf(':')], item.Id[(item.Id.IndexOf(':') + 1)..]);
            switch (kind)
            {
                case "bookmark": AddTab(value); break;
                case "history": if (ResolveNavigation(item.Title) is { } destination) AddTab(destination); break;
                // The study collection is opened with false for its flag and no cancellation.
                case "study": await OpenStudyCollectionAsync(value, false, CancellationToken.None); break;
                case "reading": OpenSavedReadingArticle(value); break;
                case "note":
                    // Notes are read again at click time, so a note removed since the list was
                    // built finds no match and opens nothing.
                    var annotation = (await Task.Run(services.PageAnnotations.List)).FirstOrDefault(note => note.Id == value);
                    // Access is checked again after the read, because the window may have stopped
                    // allowing profile data in the meantime.
                    if (annotation is null || !CanSearchProfileLibrary) return;
                    var preview = new UnifiedLibraryNoteWindow(this, annotation, () => AddTab(annotation.Source.Address), OpenPageNotes);
                    // Open previews are tracked in libraryNotePreviews, and each removes itself
                    // from the list when it closes.
                    libraryNotePreviews.Add(preview);
                    preview.Closed += (_, _) => libraryNotePreviews.Remove(preview);
                    preview.Show();
                    break;
            }
        }
    }

    // ----- Extensions -----

    /// <summary>Installed extensions in the saved order; ones never ordered follow by name.</summary>
    private IEnumerable<InstalledExtension> OrderedExtensions(IReadOnlyList<InstalledExtension> installed)
    {
        var order = settings.Current.ExtensionOrder;
        // Known ids sort by their place in the saved order and all others after them, since they
        // share int.MaxValue, then by name ignoring case. With order ["b","a"] and installed a, d,
        // c, b, the result is b, a, c, d.
        return installed.OrderBy(item => Array.IndexOf(order, item.Id) is var at and >= 0 ? at : int.MaxValue)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>Moves an extension one place up or down, saves the order and lays the rows out again.</summary>
    private Task MoveExtensionAsync(InstalledExtension extension, IReadOnlyList<InstalledExtension> installed, StackPanel rows,
        TextBlock status, int step, string direction)
    {
        // The ids come from the effective order, so extensions that were never ordered get a
        // position and are saved too.
        var order = OrderedExtensions(installed).Select(item => item.Id).ToList();
        // A step of -1 moves the extension up and +1 moves it down. For example, from index 2 with
        // step -1 it goes to index 1.
        int from = order.IndexOf(extension.Id), to = from + step;
        // A move past either end, or for an extension not in the list, returns with nothing
        // changed.
        if (from < 0 || to < 0 || to >= order.Count) return Task.CompletedTask;
        order.RemoveAt(from);
        order.Insert(to, extension.Id);
        // The full list of installed ids is saved, so after the first move every extension has a
        // saved place.
        settings.Update("extensionOrder", order.ToArray());
        // The order is read again through OrderedExtensions to lay out the rows.
        var sorted = OrderedExtensions(installed).ToArray();
        rows.Children.Clear();
        // Each row learns whether it is first or last. Only the row just moved receives the
        // direction text; the others get an empty string.
        for (var index = 0; index < sorted.Length; index++)
            rows.Children.Add(CreateExtensionRow(sorted[index], rows, installed, status, index == 0, index == sorted.Length - 1,
                sorted[index].Id == extension.Id ? direction : ""));
        status.Text = extension.Name + " moved " + direction + ".";
        // Toolbar pins are refreshed after the new order is saved.
        RefreshExtensionPins();
        return Task.CompletedTask;
    }

    // ----- App menu -----

    /// <summary>The tools that have no toolbar button of their own.</summary>
    private void MoreToolsMenu(MenuItem more)
    {
        // Where a row has a last argument, it is the same condition the tool's own area uses. Page
        // tools use CanUsePageTools on the active tab, and profile-data tools use
        // CanSearchProfileLibrary or !IsPrivateWindow.
        Row(more, "Reminders", "tools", "", OpenReminders, CanOpenProfileReminders);
        Row(more, "Calculator", "tools", "", OpenCalculator);
        Row(more, "Page notes", "notes", "", OpenPageNotes, CanUsePageTools(activeTab));
        // Tools whose methods take arguments or return tasks are wrapped in lambdas; the translate
        // tasks are discarded and not awaited.
        Row(more, "Share page to phone", "share", "", () => SharePageToPhone(), CanUsePageTools(activeTab));
        Row(more, "Translate page", "share", "", () => _ = TranslateCurrentPageAsync(), CanUsePageTools(activeTab));
        Row(more, "Translate selected text", "share", "", () => _ = TranslateSelectedTextAsync(), CanUsePageTools(activeTab));
        Row(more, "Reading library", "tools", "", OpenReadingLibrary, CanSearchProfileLibrary);
        Row(more, "Study sessions", "study", "", OpenStudySessions, CanSearchProfileLibrary);
        Row(more, "Research trails", "study", "", OpenResearchTrails, CanSearchProfileLibrary);
        Row(more, "Site controls", "tools", "", OpenSiteControls, CanUsePageTools(activeTab));
        Row(more, "Form drafts", "tools", "", OpenFormDrafts, !IsPrivateWindow);
        Row(more, "Download rules", "@DownloadGlyph", "", OpenDownloadRules, !IsPrivateWindow);
        Row(more, "Performance", "tools", "Shift+Esc", OpenPerformancePanel);
        Row(more, "Profile backup", "tools", "", OpenProfileBackup, !IsPrivateWindow);
        Row(more, "What's new", "update", "", ShowReleaseLog);
        Row(more, "Toolbar order…", "tools", "", OpenToolbarOrder, CanCustomizeToolbar);
    }

    /// <summary>The toolbar's tools in order, with a box for each that shows it; Save keeps both.</summary>
    private void OpenToolbarOrder()
    {
        // Nothing opens once the window is closed or when the toolbar may not be customised.
        if (closed || !CanCustomizeToolbar) return;
        CloseAllPopups();
        var view = new StudyToolWindow(this, "Toolbar order", "Drag a tool, or select it and move it. Unchecked tools stay in the app menu.");
        // The order is the saved order followed by every utility button key not already in it,
        // with duplicates removed by ordinal comparison. Saved ["a","c"] with keys a, b, c gives
        // a, c, b. Hidden ids become a set for the check boxes.
        var editor = new ToolbarOrderEditor { owner = this, view = view, list = view.Library("Order", ""), visibility = new(),
            order = settings.Current.ToolbarOrder.Concat(utilityButtons.Keys).Distinct(StringComparer.Ordinal).ToList(),
            hidden = settings.Current.ToolbarHiddenItems.ToHashSet(StringComparer.Ordinal) };
        // Dragging uses the editor's own handlers: PreviewMouseMove starts a drag and Drop handles
        // the drop.
        editor.list.AllowDrop = true;
        editor.list.PreviewMouseMove += editor.StartDrag;
        editor.list.Drop += editor.Drop;
        editor.Rebind();
        // There is one check box per ToolbarTools entry, stored in visibility by key. A box is
        // checked when its key is not in the hidden set.
        foreach (var (key, label, _) in ToolbarTools)
        {
            var box = editor.visibility[key] = new CheckBox { Content = label, IsChecked = !editor.hidden.Contains(key), Margin = new Thickness(0, 0, 0, 8) };
            // A resource reference, not a fixed brush, lets the box follow a change of the
            // ChromeText resource.
            box.SetResourceReference(Control.ForegroundProperty, "ChromeText");
            view.Body.Children.Add(box);
        }
        // The move and preset buttons are added in this listed order below the check boxes.
        foreach (var (name, action) in new (string, Func<Task>)[] { ("Move up", editor.MoveUp), ("Move down", editor.MoveDown),
            ("Media preset", editor.ApplyMediaPreset), ("Study preset", editor.ApplyStudyPreset), ("Minimal preset", editor.ApplyMinimalPreset) })
            view.Body.Children.Add(view.Button(name, action));
        // A preset swaps in a new order list, so the save is built from the editor as it stands at the click.
        view.FooterAction(view.Button("Save", () => new ToolbarSave { owner = this, order = editor.order, visibility = editor.visibility, view = view }.SaveToolbarAsync()));
        view.Show();
    }

    /// <summary>Saved workspaces open here; the manager saves, renames and removes them.</summary>
    private void WorkspaceMenu(MenuItem menu)
    {
        // The manager row is added first in every case, with access as its condition; the saved
        // list follows only when access is allowed.
        Row(menu, "Manage workspaces…", "tabs", "", OpenWorkspaces, CanAccessSavedWorkspaces);
        if (!CanAccessSavedWorkspaces) return;
        SavedWorkspace[] saved;
        // The workspace store is created on first use and kept in the field for later menus. A
        // read error ends the menu after the manager row.
        try { saved = (workspaceStore ??= new WorkspaceStore()).List(); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException) { return; }
        // The separator appears only when at least one saved workspace follows it.
        if (saved.Length > 0) Separate(menu);
        // At most the first 12 saved workspaces become rows, in the order List returns them.
        foreach (var workspace in saved.Take(12))
            Row(menu, workspace.Name, "tabs", "", async () =>
            {
                // The restore's result text becomes a notice, and an InvalidOperationException
                // message is shown in a box instead.
                try { ShowNotice(await RestoreNamedWorkspaceAsync(workspace, false, CancellationToken.None)); }
                catch (InvalidOperationException error) { LorrolixMessageBox.Show(this, error.Message, "Workspaces", MessageBoxButton.OK, MessageBoxImage.Information); }
            });
    }

    /// <summary>The bookmarks submenu: the manager first, then up to 30 bookmarks kept outside any folder.</summary>
    private void WorkspaceBookmarkMenu(MenuItem saved) => new SavedBookmarksMenu { owner = this, saved = saved }.BuildSavedMenu(saved, new RoutedEventArgs());

    /// <summary>Reloads every awake tab of this window, so web apps and their frames start fresh.</summary>
    private void ReloadAppsAndFrames()
    {
        // Dormant tabs and tabs whose initialisation is not complete are skipped. The filtered
        // tabs are copied to an array before the loop.
        foreach (var tab in tabs.Where(tab => !tab.IsDormant && tab.InitializationComplete).ToArray()) RetryNavigation(tab);
    }

    /// <summary>"Capture with Lorrolix Extreme": the whole page, not only what is on screen.</summary>
    private void OpenScreenshotStudio() => TakeScreenshot(true);

    /// <summary>Lets the page's text be edited in place, or ends that again.</summary>
    private void ShowEditPage()
    {
        // The page must allow page tools and script running before its editing state is toggled.
        if (!CanUsePageTools(activeTab) || !NativeRenderer.LorrolixCanRunScripts(activeTab!.Browser)) return;
        // The script flips designMode between "on" and "off", so the same command both starts and
        // ends editing. The notice does not say which state was set.
        activeTab.Browser.ExecuteScriptAsync("document.designMode = document.designMode === 'on' ? 'off' : 'on';");
        ShowNotice("Page editing switched");
    }

    /// <summary>A QR code for any text, shown large enough to scan and copyable as a picture.</summary>
    private void ShowQrComposer()
    {
        if (closed) return;
        CloseAllPopups();
        var view = new StudyToolWindow(this, "Create QR code", "Type a link or text. Nothing leaves this computer.");
        // The field starts with the active page's address when page tools are allowed, and empty
        // otherwise.
        var text = view.Input("Text or link", CanUsePageTools(activeTab) ? activeTab!.Browser.Address : "", 2048);
        var picture = new Image { Width = 240, Height = 240, Margin = new Thickness(0, 0, 0, 12) };
        // Nearest-neighbour scaling keeps the QR modules' edges sharp when the picture is
        // stretched to 240 pixels.
        RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.NearestNeighbor);
        view.Body.Children.Add(picture);
        void Draw()
        {
            // Empty text clears the picture and the status without calling the generator.
            if (text.Text.Length == 0) { picture.Source = null; view.Status.Text = ""; return; }
            try
            {
                using var generator = new QRCoder.QRCodeGenerator();
                // Error correction level M is used for the code.
                using var data = generator.CreateQrCode(text.Text, QRCoder.QRCodeGenerator.ECCLevel.M);
                // GetGraphic(8) draws each QR module as 8 by 8 pixels.
                using var png = new MemoryStream(new QRCoder.PngByteQRCode(data).GetGraphic(8));
                // OnLoad decodes the whole PNG now, so the picture stays valid after the stream is
                // disposed at the end of this block.
                picture.Source = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                view.Status.Text = "";
            }
            catch (QRCoder.Exceptions.DataTooLongException) { picture.Source = null; view.Status.Text = "The text is too long for a QR code."; }
        }
        // The picture is redrawn on every text change.
        text.TextChanged += (_, _) => Draw();
        view.FooterAction(view.Button("Copy picture", () =>
        {
            // "Copied." appears only when a bitmap is present; with no picture the click does
            // nothing.
            if (picture.Source is BitmapSource image) { Clipboard.SetImage(image); view.Status.Text = "Copied."; }
            return Task.CompletedTask;
        }));
        // This first draw covers the prefilled address before the window shows.
        Draw();
        view.Show();
    }

    /// <summary>The study tools below hand the active page to AI Hunting with a ready question.</summary>
    private void AskHuntingAboutPage(string question)
    {
        if (!CanUsePageTools(activeTab)) return;
        // The question and the tab title go in one escaped fragment. "Summarise this page…" on a
        // tab titled "News" is sent as the escaped form of "Summarise this page… (page: News)".
        OpenAiHunting("#ask=" + Uri.EscapeDataString(question + " (page: " + activeTab!.DisplayTitle + ")"));
    }

    private void ValidateAiFix() => AskHuntingAboutPage("Check whether the fix on this page is correct, and say what is still wrong.");
    private void ShowLanguageTool() => AskHuntingAboutPage("Check the grammar and style of the text on this page and list the corrections.");
    private void ShowSfwNsfw() => AskHuntingAboutPage("Find the parts of this page that are not safe for work, and say which parts are.");
    private void ShowAiSummary() => AskHuntingAboutPage("Summarise this page in a few short points.");
    private void ShowQuiz() => AskHuntingAboutPage("Make a short quiz, with answers, from this page.");

    /// <summary>Opens the thesaurus the address bar's !thes bang uses.</summary>
    private void ShowThesaurus()
    {
        // The address used is the Home of the search note whose trigger is "thes". With no such
        // note, nothing opens.
        if (SearchNotes.List.FirstOrDefault(note => note.Trigger == "thes") is { } thesaurus) AddTab(thesaurus.Home);
    }

    /// <summary>Reads the text in a picture on the clipboard with Windows text recognition.</summary>
    private async void OcrClipboard()
    {
        if (closed) return;
        // A picture is needed before any window opens; otherwise only a message box appears.
        if (!Clipboard.ContainsImage() || Clipboard.GetImage() is not BitmapSource image)
        {
            LorrolixMessageBox.Show(this, "Copy a screenshot or picture first.", "OCR clipboard screenshot", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The window shows with "Reading…" before recognition starts, so the wait is visible.
        var view = new StudyToolWindow(this, "OCR clipboard screenshot", "Text read from the picture on the clipboard, on this computer.");
        var output = view.Input("Recognised text", "", 65536, true);
        view.Status.Text = "Reading…";
        view.Show();
        try
        {
            // The WPF bitmap is encoded as PNG, copied into a WinRT in-memory stream and decoded
            // into a SoftwareBitmap, which is what OcrEngine.RecognizeAsync takes.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var png = new MemoryStream();
            encoder.Save(png);
            using var stream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsBuffer(png.ToArray()));
            // The stream is rewound after writing, so the decoder reads from its start.
            stream.Seek(0);
            var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            using var bitmap = await decoder.GetSoftwareBitmapAsync();
            // A null engine, when no user-profile language supports recognition, becomes an
            // InvalidOperationException. The catch below turns it into status text.
            var engine = global::Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()
                ?? throw new InvalidOperationException("No text recognition language is installed in Windows.");
            var result = await engine.RecognizeAsync(bitmap);
            // If the window was retired during recognition, the result is dropped.
            if (view.Retired) return;
            output.Text = string.Join(Environment.NewLine, result.Lines.Select(line => line.Text));
            // The status gives the line count, for example "3 lines.", or says that no text was
            // found.
            view.Status.Text = result.Lines.Count == 0 ? "No text was found." : result.Lines.Count + " lines.";
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            if (!view.Retired) view.Status.Text = "The picture could not be read. " + error.Message;
        }
    }

    private void ShowExtensions() => ShowExtensionManager(false, null);

    /// <summary>The toolbar's Extensions button lists the installed extensions in their saved order, with the manager below.</summary>
    private async void ShowExtensionsClick(object sender, RoutedEventArgs e)
    {
        // The tab is read before any await, so a tab switch during the read can be detected below.
        var tab = activeTab;
        // Nothing opens when the window is closed, the profile refuses extensions, the sender is
        // not an element, or BeginToolbarFlyout declines.
        if (closed || ProfileRules.Refuses("extensions") || sender is not FrameworkElement anchor || !BeginToolbarFlyout(anchor)) return;
        var panel = new StackPanel();
        panel.Children.Add(FlyoutText("Extensions", true));
        // MoveExtensionAsync and the Pin button rebuild rows in place, so it holds the extension rows alone.
        var rows = new StackPanel();
        panel.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var status = FlyoutText("Reading the installed extensions…");
        panel.Children.Add(status);
        panel.Children.Add(FlyoutButton("Manage extensions", ShowExtensions));
        var popup = CreateShellFlyout(anchor, panel, 360);
        // The popup is recorded as the active toolbar flyout and opened before the installed
        // extensions are read.
        activeToolbarPopup = popup; activeFlyoutAnchor = anchor; popup.IsOpen = true; toolbarFlyoutOpen = popup.IsOpen;
        // With no usable tab, or while browsing data is being cleared, the flyout shows only a
        // message.
        if (tab == null || tab.IsBurning || clearingBrowsingData) { status.Text = "Extensions are listed for an open tab."; return; }
        try
        {
            var installed = await ExtensionSupport.ReadInstalledAsync(tab.Session);
            // After the read, nothing is listed when the window closed, the flyout closed, the
            // active tab changed, or the tab began burning or clearing.
            if (closed || !popup.IsOpen || activeTab != tab || tab.IsBurning || clearingBrowsingData) return;
            var sorted = OrderedExtensions(installed).ToArray();
            for (var index = 0; index < sorted.Length; index++)
                rows.Children.Add(CreateExtensionRow(sorted[index], rows, installed, status, index == 0, index == sorted.Length - 1, ""));
            // The status clears when extensions are listed, and says so when none is installed.
            status.Text = sorted.Length == 0 ? "No extension is installed." : "";
        }
        catch (Exception error) { if (popup.IsOpen) status.Text = "The installed extensions could not be read. " + error.Message; }
    }

    private void ShowAppearance() => OpenAppearanceEditor();

    /// <summary>Dims the page with a dark filter, or takes the filter off again.</summary>
    private void ShowPageColors()
    {
        if (!CanUsePageTools(activeTab) || !NativeRenderer.LorrolixCanRunScripts(activeTab!.Browser)) return;
        // The script toggles a style element with a fixed id. If the element exists it is removed;
        // otherwise it inverts and hue-rotates the whole page. Images, video, pictures and
        // canvases are inverted again, so they show close to their own colours.
        activeTab.Browser.ExecuteScriptAsync("(() => { const id = 'lorrolix-page-dim'; const old = document.getElementById(id); if (old) { old.remove(); return; }" +
            " const style = Object.assign(document.createElement('style'), { id, textContent: 'html { filter: invert(.9) hue-rotate(180deg) contrast(.9); } img, video, picture, canvas { filter: invert(1) hue-rotate(180deg); }' });" +
            " document.documentElement.append(style); })();");
    }

    /// <summary>"Assign this page to…": the star popover picks the page's bookmark folder.</summary>
    private void ShowListPicker()
    {
        // The popover opens only when page tools may be used on the active tab.
        if (CanUsePageTools(activeTab)) OpenBookmarkPopover();
    }

    /// <summary>"Move to category group…": the active tab is named into a tab group.</summary>
    private void ShowCategoryPicker()
    {
        // Pinned tabs, and tabs that fail CanUseWorkspaceTab, cannot be moved into a group.
        if (activeTab is not { IsPinned: false } tab || !CanUseWorkspaceTab(tab)) return;
        // The anchor is the tab's header in whichever tab strip it sits in, vertical or
        // horizontal.
        var anchor = (tab.IsVertical ? VerticalTabHeaders : TabHeaders).ItemContainerGenerator.ContainerFromItem(tab) as FrameworkElement;
        // A hidden or missing header falls back to the app menu button. The tab itself is passed
        // as the third argument only when it has no group yet.
        EditTabGroup(anchor is { IsVisible: true } ? anchor : MenuButton, tab.Group, tab.Group is null ? tab : null);
    }

    /// <summary>"Add to dashboard": the page becomes a quick link on the start page.</summary>
    private void ShowDashboardPicker()
    {
        // Private tabs are never added to the start page.
        if (!CanUsePageTools(activeTab) || activeTab!.IsPrivate) return;
        var tab = activeTab;
        // Only absolute http and https addresses qualify.
        if (!Uri.TryCreate(tab.Browser.Address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return;
        try
        {
            // When nothing is saved yet, the store's defaults are used as the starting document.
            var document = services.HomeShortcuts.Read() ?? HomeShortcutStore.Defaults();
            // A duplicate is found by exact AbsoluteUri match, so addresses that differ in case or
            // query count as different.
            if (document.Links.Any(link => link.Url == uri.AbsoluteUri)) { ShowNotice("Already on the start page"); return; }
            // A shortcut's name is 1 to 40 characters with no control characters or outer spaces.
            var name = new string(tab.DisplayTitle.Where(c => !char.IsControl(c)).Take(40).ToArray()).Trim();
            // The name is trimmed after being cut to 40 characters, so it can end up shorter. A
            // blank title falls back to the host; a title of only spaces on example.org becomes
            // "example.org". The link goes to the selected deck.
            var link = new HomeShortcut { Id = Guid.NewGuid().ToString("N"), Name = name.Length > 0 ? name : uri.Host, Url = uri.AbsoluteUri, DeckId = document.SelectedDeck };
            // The new link goes at the end of the list, and the revision that was read is passed
            // along with the new document.
            services.HomeShortcuts.Save(document with { Links = [.. document.Links, link] }, document.Revision);
            ShowNotice("Added to the start page");
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException or JsonException)
        {
            LorrolixMessageBox.Show(this, error.Message, "Add to dashboard", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>The pictures bookmarks and quick links show are managed in the shortcut media library.</summary>
    private void ShowIconManager() => OpenShortcutMediaLibrary();

    // ----- Shell state -----

    /// <summary>A change of the Shield engine's status reaches the Shield panel and open Settings pages.</summary>
    private void QueueShieldEngineStatus()
    {
        // The protection update is queued first, then the settings snapshot.
        QueueProtectionUpdate();
        // The tabs are copied when the queued action runs, and every tab is sent a snapshot.
        QueueUi(() => { foreach (var tab in tabs.ToArray()) SendSettingsSnapshot(tab); });
    }

    /// <summary>While the Mods editor is open, a resized window moves the widget preview and tells the editor its new space.</summary>
    private void OnModsEditorGeometryChanged(object sender, SizeChangedEventArgs e)
    {
        // Nothing happens unless the Mods editor is open.
        if (closed || modsEdit is null) return;
        ApplyMusicWidgetLayout();
        PublishModsEditor();
    }

    /// <summary>A thin divider sets the app menu apart from the tools before it while any tool shows.</summary>
    private void RefreshUtilityDividers()
    {
        // All existing dividers are removed first, so repeated calls leave at most one divider.
        foreach (var divider in UtilityToolstrip.Children.OfType<Border>().ToArray()) UtilityToolstrip.Children.Remove(divider);
        // No divider is added when there is no "menu" button, or when no other utility button is
        // visible.
        if (!utilityButtons.TryGetValue("menu", out var menu)
            || !utilityButtons.Any(pair => pair.Key != "menu" && pair.Value.Visibility == Visibility.Visible)) return;
        var line = new Border { Width = 1, Height = 18, Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        line.SetResourceReference(Border.BackgroundProperty, "ChromeDivider");
        // The divider is inserted just before the menu button.
        UtilityToolstrip.Children.Insert(UtilityToolstrip.Children.IndexOf(menu), line);
    }

    /// <summary>The profile button shows the profile again after a look change.</summary>
    private void UpdateProfileMarker() => RefreshProfileName();

    /// <summary>The suggestion icon for a query as a 32-pixel PNG data address the start page can show.</summary>
    private string ToDataUri(string query)
    {
        // The icon is drawn at 32 by 32 into a visual and rendered at 96 DPI, so 32 units become
        // 32 pixels. It is then encoded as PNG and returned as a base64 data address.
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawImage(SuggestionIcons.ForQuery(query, services.Favicons), new Rect(0, 0, 32, 32));
        var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var png = new MemoryStream();
        encoder.Save(png);
        return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
    }

    /// <summary>
    /// A normal window opens on the saved session when start-up restores one, and on the start
    /// page otherwise.
    /// </summary>
    private void RestoreStartupTabs()
    {
        // When TryRestoreGroupedStartup returns false, a single tab is added with no address
        // given.
        if (!application.TryRestoreGroupedStartup(this)) AddTab();
    }

    /// <summary>
    /// A first-run setup left waiting for this profile is offered once the window is up, so its
    /// bookmark import has a window to run in.
    /// </summary>
    private void RunSetupImportRequest()
    {
        // The setup is offered only in a window that is not private and is the first in the
        // application's window list.
        if (!IsPrivateWindow && application.BrowserWindows.FirstOrDefault() == this) MaybeShowBrowserSetup();
    }
}
