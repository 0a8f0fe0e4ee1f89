/*
 * Builds the window's bookmarks bar and carries out every bookmark and folder change made from it
 * or from the bookmark dialogs. RefreshBookmarksBar decides whether the bar shows, then rebuilds
 * its buttons; their click and right-click menus lead to navigation, the editor dialogs and the
 * save methods below. Each change first builds a new list, writes it through ShellUserData, and
 * only after the write succeeds replaces the in-memory bookmarks (and folder list) and calls
 * services.NotifyBookmarksChanged. Saves are refused once the window is closed or browsing data is
 * being cleared, and dialogs are owned by the bookmark manager while it is open.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Text.Json;
using CefSharp;
using CefSharp.Wpf;
using Path = System.Windows.Shapes.Path;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    /// <summary>
    /// Rebuilds the bar from scratch on every call, so callers can invoke it after any change to
    /// bookmarks, settings, fullscreen state or the active tab without tracking what changed.
    /// </summary>
    private void RefreshBookmarksBar()
    {
        if (closed) return;
        string mode = settings.Current.BookmarksBarMode;
        string? address = activeTab?.Address;
        // Mode "hidden" never shows the bar, "always" shows it on any page, and any other mode
        // shows it only while the active tab is on a start page; fullscreen hides it in every
        // mode. For example, mode "always" in fullscreen gives false.
        bool visible = !isFullscreen && mode != "hidden" && (mode == "always" || activeTab is not null && IsStartPage(address));
        // With no bookmarks and no folders at all, there is nothing to list, so the bar stays
        // collapsed even in "always" mode.
        if (visible && !bookmarks.Any() && !GetBookmarkFolders().Any())
            visible = false;
        FavouritesBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The grid row is set to zero height as well as collapsing the bar, so a hidden bar leaves
        // no empty strip.
        BookmarksRow.Height = new GridLength(visible ? 34 : 0);
        // Children are cleared before the early return so a hidden bar keeps no stale buttons from
        // an earlier refresh.
        FavouritesItems.Children.Clear();
        if (!visible) return;

        // Root bookmarks are those with a null or blank folder; both lists are first capped at 25
        // entries.
        var rootBookmarks = bookmarks.Where(bookmark => string.IsNullOrWhiteSpace(bookmark.Folder)).Take(25).ToArray();
        var folders = GetBookmarkFolders().Take(25).ToArray();
        // Root bookmarks fill the MaximumTabPreviews slots first and folders take whatever is
        // left; Math.Max keeps the count from going negative. With a limit of 8, 6 root bookmarks
        // and 5 folders give 6 bookmark buttons and 2 folder buttons.
        foreach (var bookmark in rootBookmarks.Take(MaximumTabPreviews))
            FavouritesItems.Children.Add(CreateBookmarkButton(bookmark));
        foreach (string folder in folders.Take(Math.Max(0, MaximumTabPreviews - FavouritesItems.Children.Count)))
        {
            var button = new Button
            {
                Style = (Style)FindResource("BookmarkBarButton"),
                ToolTip = folder
            };
            var icon = new Path
            {
                Data = (Geometry)FindResource("FolderGlyph"),
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.4
            };
            // A resource reference rather than a fixed brush, so the glyph's stroke follows theme
            // changes.
            icon.SetResourceReference(Shape.StrokeProperty, "ChromeSecondaryText");
            button.Content = CreateBookmarkButtonContent(icon, folder);
            AutomationProperties.SetName(button, $"Bookmark folder: {folder}");
            // Left click lists the folder's contents; right click is marked handled so the bar's
            // own right-click menu does not open as well, and shows the folder actions instead.
            button.Click += (_, _) => OpenBookmarkFolder(button, folder);
            button.PreviewMouseRightButtonUp += (_, e) =>
            {
                e.Handled = true;
                OpenBookmarkFolderActions(button, folder);
            };
            FavouritesItems.Children.Add(button);
        }

        // Adds an overflow button when the capped counts together exceed the slot limit; the
        // counts are taken after the 25 cap, so 30 root bookmarks count as 25.
        if (rootBookmarks.Length + folders.Length > MaximumTabPreviews)
        {
            var moreButton = new Button
            {
                Style = (Style)FindResource("BookmarkBarButton"),
                Content = "More bookmarks…",
                ToolTip = "Open every bookmark and folder in the manager"
            };
            AutomationProperties.SetName(moreButton, "More bookmarks and folders");
            moreButton.Click += (_, _) => ShowBookmarkManager();
            FavouritesItems.Children.Add(moreButton);
        }

        // When no button was added, a hint that opens the manager and a button to dismiss it take
        // the bar's place.
        if (FavouritesItems.Children.Count == 0)
        {
            var hintButton = new Button
            {
                Content = "Add bookmarks with the star · Manage folders",
                Style = (Style)FindResource("BookmarkBarButton"),
                MaxWidth = 320,
                ToolTip = "Save a website with the bookmark star, or create a folder"
            };
            hintButton.SetResourceReference(Control.ForegroundProperty, "ChromeSecondaryText");
            // The plain variant swaps the text and drops the button chrome, and its muted
            // foreground replaces the reference set just above.
            if (UiOptions.PlainBookmarksHint)
            {
                hintButton.Content = "Bookmark a site with the star and it shows up here";
                hintButton.Background = Brushes.Transparent;
                hintButton.BorderThickness = new Thickness(0);
                hintButton.FontStyle = FontStyles.Italic;
                hintButton.SetResourceReference(Control.ForegroundProperty, "ChromeMutedText");
            }
            hintButton.Click += ManageFavouritesClick;
            FavouritesItems.Children.Add(hintButton);

            var dismissHint = new Button
            {
                Style = (Style)FindResource("ToolbarButton"), Width = 22, Height = 22,
                Margin = new Thickness(2, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Hide this hint"
            };
            dismissHint.Content = new Path { Data = (Geometry)FindResource("CloseGlyph"), Style = (Style)FindResource("Glyph"), Width = 9, Height = 9 };
            AutomationProperties.SetName(dismissHint, "Hide the bookmarks hint");
            // Writes the dismissal marker, then rebuilds the bar.
            dismissHint.Click += (_, _) => { BookmarkHintDismissed = true; RefreshBookmarksBar(); };
            FavouritesItems.Children.Add(dismissHint);
        }
    }

    /// <summary>
    /// The dismissal is stored as a marker file in the profile folder; only whether the file exists
    /// is ever read.
    /// </summary>
    private static string BookmarkHintMarker => ProfilePaths.FilePath("bookmark-hint-dismissed");
    private bool BookmarkHintDismissed
    {
        // Any file-system error reads as not dismissed.
        get { try { return File.Exists(BookmarkHintMarker); } catch { return false; } }
        set
        {
            try
            {
                // The timestamp is written only so the file has content; setting false deletes the
                // marker.
                if (value) File.WriteAllText(BookmarkHintMarker, DateTime.UtcNow.ToString("O"));
                else File.Delete(BookmarkHintMarker);
            }
            catch { } // Non-critical
        }
    }

    /// <summary>
    /// Builds a bar button for one bookmark: cached favicon plus title, tooltip with title and
    /// address, left click navigates in the active tab, right click opens the per-bookmark actions.
    /// </summary>
    private Button CreateBookmarkButton(BookmarkEntry bookmark)
    {
        var button = new Button
        {
            Style = (Style)FindResource("BookmarkBarButton"),
            ToolTip = $"{bookmark.Title}\n{bookmark.Address}"
        };
        button.Content = CreateBookmarkButtonContent(new Image
        {
            Source = GetBookmarkIcon(bookmark.Address),
            Width = 16,
            Height = 16
        }, bookmark.Title);
        AutomationProperties.SetName(button, bookmark.Title);
        button.Click += (_, _) => NavigateToBookmark(bookmark);
        button.PreviewMouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            OpenBookmarkActions(button, bookmark);
        };
        return button;
    }

    /// <summary>
    /// Lays out icon and label in an auto-width column and a star column; it also serves as the
    /// header of folder menu items.
    /// </summary>
    private Grid CreateBookmarkButtonContent(FrameworkElement icon, string title)
    {
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        icon.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(icon);

        // The display setting comes from the draft preferences. "short" cuts titles longer than 16
        // characters to 16 plus "…" (a 20-character title keeps its first 16), "icons" collapses
        // the label, and any other value shows the full title, trimmed with an ellipsis only when
        // space runs out.
        string display = AppearanceOptions.From(AppearancePreferences).BookmarkDisplay;
        var label = new TextBlock
        {
            Text = display == "short" && title.Length > 16 ? title[..16] + "…" : title,
            Visibility = display == "icons" ? Visibility.Collapsed : Visibility.Visible,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(label, 1);
        content.Children.Add(label);
        return content;
    }

    private ContextMenu CreateBookmarkMenu()
        => new()
        {
            Style = (Style)FindResource("TabMenuStyle")
        };

    /// <summary>
    /// Disabled items serve as placeholders or as actions that do not apply, such as opening an
    /// empty folder.
    /// </summary>
    private void AddBookmarkCommand(ContextMenu menu, string title, Action command, bool enabled = true)
    {
        var item = new MenuItem
        {
            Header = title,
            Style = (Style)FindResource("TabMenuItemStyle"),
            IsEnabled = enabled
        };
        item.Click += (_, _) => command();
        menu.Items.Add(item);
    }

    /// <summary>
    /// Lists up to 50 bookmarks whose folder matches the name case-insensitively, followed by
    /// folder commands, in a menu anchored to the folder button.
    /// </summary>
    private void OpenBookmarkFolder(Button anchor, string folder)
    {
        var menu = CreateBookmarkMenu();
        foreach (BookmarkEntry bookmark in bookmarks.Where(item => string.Equals(item.Folder, folder, StringComparison.OrdinalIgnoreCase)).Take(50))
        {
            var item = new MenuItem
            {
                Header = CreateBookmarkButtonContent(new Image
                {
                    Source = GetBookmarkIcon(bookmark.Address),
                    Width = 16,
                    Height = 16
                }, bookmark.Title),
                ToolTip = bookmark.Address,
                Style = (Style)FindResource("TabMenuItemStyle")
            };
            AutomationProperties.SetName(item, bookmark.Title);
            item.Click += (_, _) => NavigateToBookmark(bookmark);
            menu.Items.Add(item);
        }

        // Emptiness is checked before the command items are added, since they would raise the item
        // count.
        bool empty = menu.Items.Count == 0;
        if (empty)
            AddBookmarkCommand(menu, "This folder is empty", () => { }, false);
        menu.Items.Add(new Separator { Style = (Style)FindResource("AppMenuSeparatorStyle") });
        AddBookmarkCommand(menu, "Open all in tabs", () => OpenBookmarkFolderInTabs(folder, this), !empty);
        AddBookmarkCommand(menu, "Manage this folder…", () => ShowBookmarkManager(folder));
        OpenMenu(anchor, menu);
    }

    /// <summary>
    /// Right-click menu for a folder; "Open all in tabs" is enabled only when some bookmark sits in
    /// that folder, and removing the folder moves its bookmarks to the root.
    /// </summary>
    private void OpenBookmarkFolderActions(Button anchor, string folder)
    {
        var menu = CreateBookmarkMenu();
        AddBookmarkCommand(menu, "Open all in tabs", () => OpenBookmarkFolderInTabs(folder, this), bookmarks.Any(item => string.Equals(item.Folder, folder, StringComparison.OrdinalIgnoreCase)));
        AddBookmarkCommand(menu, "Rename folder…", () => EditBookmarkFolder(folder));
        AddBookmarkCommand(menu, "Manage bookmarks…", () => ShowBookmarkManager(folder));
        AddBookmarkCommand(menu, "Remove folder (keep bookmarks)", () => DeleteBookmarkFolder(folder));
        OpenMenu(anchor, menu);
    }

    /// <summary>
    /// Right-click menu for a single bookmark; "Manage bookmarks…" passes the bookmark's folder,
    /// which may be null, to the manager.
    /// </summary>
    private void OpenBookmarkActions(Button anchor, BookmarkEntry bookmark)
    {
        var menu = CreateBookmarkMenu();
        AddBookmarkCommand(menu, "Open bookmark", () => NavigateToBookmark(bookmark));
        AddBookmarkCommand(menu, "Edit bookmark / move to folder…", () => EditBookmark(bookmark));
        AddBookmarkCommand(menu, "Remove bookmark", () => DeleteBookmark(bookmark));
        AddBookmarkCommand(menu, "Manage bookmarks…", () => ShowBookmarkManager(bookmark.Folder));
        OpenMenu(anchor, menu);
    }

    /// <summary>
    /// Bookmark and folder buttons mark their preview right-click as handled, and WPF shares that
    /// state with the bubbling event, so this menu opens only for clicks on empty bar space. It is
    /// anchored to the manage button.
    /// </summary>
    private void OpenFavouritesBarMenu(object sender, MouseButtonEventArgs e)
    {
        if (e.Handled) return;
        e.Handled = true;
        var menu = CreateBookmarkMenu();
        AddBookmarkCommand(menu, "New folder…", () => EditBookmarkFolder(null));
        AddBookmarkCommand(menu, "Manage bookmarks…", () => ShowBookmarkManager());
        OpenMenu(ManageFavouritesButton, menu);
    }

    private void ManageFavouritesClick(object? sender, RoutedEventArgs? e) => ShowBookmarkManager();

    /// <summary>
    /// Only one manager exists at a time: a second request activates the open one. ShowDialog
    /// blocks until it closes, and the finally block clears the field even if the dialog throws, so
    /// later calls can open a new one.
    /// </summary>
    private void ShowBookmarkManager(string? folder = null)
    {
        if (closed) return;
        CloseAllPopups();
        if (bookmarkManager is not null)
        {
            bookmarkManager.Activate();
            return;
        }
        bookmarkManager = new BookmarkManagerWindow(this, folder);
        try
        {
            bookmarkManager.ShowDialog();
        }
        finally
        {
            bookmarkManager = null;
        }
    }

    internal IReadOnlyList<BookmarkEntry> SavedBookmarks => bookmarks;

    internal ImageSource GetBookmarkIcon(string address)
        => services.Favicons.GetCached(address, IsPrivateWindow);

    /// <summary>
    /// Merges the stored folder names with folders referenced by bookmarks, drops blanks, removes
    /// case-insensitive duplicates keeping the first seen, and sorts. Stored "Work" plus bookmark
    /// folders "work" and "News" give ["News", "Work"].
    /// </summary>
    internal IReadOnlyList<string> GetBookmarkFolders()
        => services.BookmarkFolders
            .Concat(bookmarks.Select(item => item.Folder).OfType<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Returns null when the current page has no bookmarkable address or there is no tab; a blank
    /// page title falls back to the address, and the entry has no folder.
    /// </summary>
    internal BookmarkEntry? CurrentPageBookmark()
    {
        if (!TryGetBookmarkAddress(out string address) || activeTab is null) return null;
        string title = activeTab.Title;
        return new(string.IsNullOrWhiteSpace(title) ? address : title, address, null);
    }

    internal void NavigateToBookmark(BookmarkEntry bookmark)
    {
        // Navigation is skipped while the active tab is burning or transferring.
        if (closed || activeTab is not { } tab || tab.IsBurning || tab.IsTransferring) return;
        Navigate(activeTab, bookmark.Address);
    }

    /// <summary>
    /// A null previous adds a new entry; otherwise the entry equal to previous is replaced in
    /// place, and false is returned if it is no longer in the list. The duplicate check skips that
    /// slot, so an edit may keep its own address, while addresses are compared ordinally, so case
    /// variants count as distinct.
    /// </summary>
    internal bool SaveBookmark(BookmarkEntry? previous, BookmarkEntry updated)
    {
        var next = bookmarks.ToList();
        int index = previous is null ? -1 : next.IndexOf(previous);
        if (previous is not null && index < 0) return false;
        if (next.Where((_, itemIndex) => itemIndex != index).Any(item => item.Address == updated.Address))
        {
            // Keep the duplicate guard attached to the surface currently yielding focus to the visible message box.
            LorrolixMessageBox.Show(bookmarkManager ?? (Window)this, "This address is already bookmarked. Edit the existing bookmark instead.", "Lorrolix", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        if (index < 0) next.Add(updated);
        else next[index] = updated;
        return SaveBookmarkCollection(next);
    }

    internal bool MoveBookmarkToFolder(BookmarkEntry bookmark, string? folder)
    {
        // Finds the stored entry by address, and returns false when it is missing or already in
        // the requested folder (case-insensitive, with null matching null, the root).
        var current = bookmarks.FirstOrDefault(item => item.Address == bookmark.Address);
        if (current is null || string.Equals(current.Folder, folder, StringComparison.OrdinalIgnoreCase)) return false;
        return SaveBookmark(current, current with { Folder = folder });
    }

    /// <summary>
    /// Removes the moving entry, then searches for the target again because the removal shifts
    /// later indices. For [A, B, C], moving A after C: A is removed to give [B, C], C is at 1,
    /// insertion at 2 gives [B, C, A].
    /// </summary>
    internal bool ReorderBookmark(BookmarkEntry moving, BookmarkEntry target, bool after)
    {
        var next = bookmarks.ToList();
        int source = next.FindIndex(item => item.Address == moving.Address);
        int targetIndex = next.FindIndex(item => item.Address == target.Address);
        if (source < 0 || targetIndex < 0) return false;
        BookmarkEntry item = next[source];
        next.RemoveAt(source);
        int insertion = next.FindIndex(entry => entry.Address == target.Address) + (after ? 1 : 0);
        next.Insert(insertion, item);
        return SaveBookmarkCollection(next);
    }

    /// <summary>
    /// A null folder matches bookmarks with a null folder. More than 15 tabs need a Yes from the
    /// user, and only the first new tab is selected.
    /// </summary>
    internal void OpenBookmarkFolderInTabs(string? folder, Window owner)
    {
        var folderBookmarks = bookmarks
            .Where(item => string.Equals(item.Folder, folder, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (folderBookmarks.Length == 0 || closed || clearingBrowsingData) return;
        if (folderBookmarks.Length > 15)
        {
            var result = LorrolixMessageBox.Show(owner, $"Open {folderBookmarks.Length} tabs from \"{folder}\"?",
                "Open all in tabs", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
        }

        for (int index = 0; index < folderBookmarks.Length; index++)
            AddTab(folderBookmarks[index].Address, select: index == 0);
    }

    /// <summary>
    /// Removes the first entry equal to the given one; false when none matches, without writing.
    /// </summary>
    internal bool DeleteBookmark(BookmarkEntry bookmark)
    {
        var next = bookmarks.ToList();
        if (!next.Remove(bookmark)) return false;
        return SaveBookmarkCollection(next);
    }

    /// <summary>
    /// Disk first, memory second: if the write throws an IO or access error, the in-memory list
    /// stays as it was and the error is shown. Other exception types propagate to the caller.
    /// </summary>
    private bool SaveBookmarkCollection(List<BookmarkEntry> next)
    {
        if (closed || clearingBrowsingData) return false;
        try
        {
            ShellUserData.WriteBookmarks(next);
            bookmarks.Clear();
            bookmarks.AddRange(next);
            services.NotifyBookmarksChanged();
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ReportBookmarkError(error);
            return false;
        }
    }

    /// <summary>
    /// A null previous creates a folder; otherwise it renames one. The clash check ignores the
    /// folder being renamed, so a case-only rename such as "work" to "Work" is allowed, and
    /// bookmarks in the old folder move to the new name.
    /// </summary>
    internal bool SaveBookmarkFolder(string? previous, string name)
    {
        if (closed || clearingBrowsingData || string.IsNullOrWhiteSpace(name)) return false;
        name = name.Trim();
        var currentFolders = GetBookmarkFolders();
        if (currentFolders.Any(folder => !string.Equals(folder, previous, StringComparison.OrdinalIgnoreCase)
                                       && string.Equals(folder, name, StringComparison.OrdinalIgnoreCase)))
            return false;
        // The new list starts from GetBookmarkFolders, so folder names that were only implied by
        // bookmarks become stored folders as well.
        string[] nextFolders = currentFolders
            .Where(folder => !string.Equals(folder, previous, StringComparison.OrdinalIgnoreCase))
            .Append(name)
            .ToArray();
        var nextBookmarks = bookmarks.Select(item =>
            previous is not null && string.Equals(item.Folder, previous, StringComparison.OrdinalIgnoreCase)
                ? item with { Folder = name }
                : item).ToList();
        return SaveBookmarksAndFolders(nextBookmarks, nextFolders);
    }

    /// <summary>
    /// Deleting a folder keeps its bookmarks by moving them to the root (null folder).
    /// </summary>
    internal bool DeleteBookmarkFolder(string folder)
    {
        string[] nextFolders = GetBookmarkFolders()
            .Where(name => !string.Equals(name, folder, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var nextBookmarks = bookmarks.Select(item =>
            string.Equals(item.Folder, folder, StringComparison.OrdinalIgnoreCase)
                ? item with { Folder = null }
                : item).ToList();
        return SaveBookmarksAndFolders(nextBookmarks, nextFolders);
    }

    /// <summary>
    /// Writes folders, then bookmarks. If the bookmark write fails, the previous folder list is
    /// written back and the original error rethrown; a failed rollback is only logged. In-memory
    /// lists change only after both writes succeed.
    /// </summary>
    private bool SaveBookmarksAndFolders(List<BookmarkEntry> next, IEnumerable<string> nextFolders)
    {
        if (closed || clearingBrowsingData) return false;
        string[] previousFolders = services.BookmarkFolders.ToArray();
        string[] folders = nextFolders.ToArray();
        try
        {
            ShellUserData.WriteBookmarkFolders(folders);
            try
            {
                ShellUserData.WriteBookmarks(next);
            }
            catch
            {
                try { ShellUserData.WriteBookmarkFolders(previousFolders); }
                catch (Exception rollbackError) when (rollbackError is IOException or UnauthorizedAccessException)
                { CrashLog.Write("Bookmark folder rollback failed", rollbackError); }
                throw;
            }
            bookmarks.Clear();
            bookmarks.AddRange(next);
            services.BookmarkFolders.Clear();
            services.BookmarkFolders.AddRange(folders);
            services.NotifyBookmarksChanged();
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ReportBookmarkError(error);
            return false;
        }
    }

    private void ReportBookmarkError(Exception error)
        // Report from the visible dialog when available so the modal parent is not left waiting
        // behind an invisible owned message box.
        => LorrolixMessageBox.Show(bookmarkManager ?? (Window)this, "The bookmark change could not be saved. " + error.Message,
            "Lorrolix", MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>
    /// The editor is owned by the manager when it is open; a save happens only when the dialog
    /// returns true with a result.
    /// </summary>
    internal void EditBookmark(BookmarkEntry bookmark)
    {
        CloseAllPopups();
        var editor = new BookmarkEditorWindow(bookmarkManager ?? (Window)this, bookmark, GetBookmarkFolders(), "Edit bookmark");
        if (editor.ShowDialog() == true && editor.Result is { } updated)
            SaveBookmark(bookmark, updated);
    }

    /// <summary>
    /// Returns the saved folder name, or null when the dialog is cancelled or the save is refused.
    /// </summary>
    internal string? EditBookmarkFolder(string? folder)
    {
        CloseAllPopups();
        var editor = new BookmarkFolderEditorWindow(bookmarkManager ?? (Window)this, folder, GetBookmarkFolders());
        return editor.ShowDialog() == true && editor.FolderName is { } name && SaveBookmarkFolder(folder, name)
            ? name
            : null;
    }

    /// <summary>
    /// Unhooks the bar's right-click handler and closes any open bookmark manager.
    /// </summary>
    private void DisposeAppearance()
    {
        FavouritesBar.MouseRightButtonUp -= OpenFavouritesBarMenu;
        bookmarkManager?.Close();
        bookmarkManager = null;
        utilityButtons.Clear();
    }

    /// <summary>
    /// Appearance reads the draft preferences.
    /// </summary>
    private BrowserPreferences AppearancePreferences => DraftPreferences;
}
