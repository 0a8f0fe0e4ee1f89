/*
 * A resizable window lists bookmark folders on the left, with the bookmarks bar always first, and
 * the chosen folder's bookmarks on the right. It holds no bookmark data: every read goes to the
 * owner's GetBookmarkFolders and SavedBookmarks, and every change goes to an owner method whose
 * result decides whether the lists are rebuilt. Refresh loads the folder names into both the
 * folder list and the move-to box and selects a folder. ShowFolder then filters the bookmarks
 * shown, and it also runs on every later selection change. The bar is listed under a fixed display
 * name but passed to the owner as null.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>
/// The bookmark manager: folders on the left (the bar first), their bookmarks on the right, with
/// open, edit, move, reorder and delete, and the folder actions. Every change goes through the
/// browser window, which saves it and tells the other windows.
/// </summary>
internal sealed class BookmarkManagerWindow : NativeBookmarkWindow
{
    /// <summary>
    /// Display name for the bar only; Folder() and the Move action turn it back into null before
    /// anything reaches the owner.
    /// </summary>
    private const string Bar = "Bookmarks bar";
    private readonly MainWindow owner;
    private readonly ListBox folders = ThemedList("Folders");
    private readonly ListBox bookmarks = ThemedList("Bookmarks");
    private readonly ComboBox moveTo = new() { MinWidth = 160, Margin = new Thickness(0, 0, 8, 8) };

    internal BookmarkManagerWindow(MainWindow owner, string? folder) : base(owner, "Bookmarks")
    {
        this.owner = owner;
        Width = 820; Height = 560; MinWidth = 560; MinHeight = 380;
        var layout = new Grid { Margin = new Thickness(18) };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        folders.Margin = new Thickness(0, 0, 12, 8);
        bookmarks.DisplayMemberPath = nameof(BookmarkEntry.Title);
        bookmarks.Margin = new Thickness(0, 0, 0, 8);
        Grid.SetColumn(bookmarks, 1);
        layout.Children.Add(folders);
        layout.Children.Add(bookmarks);
        var folderActions = new WrapPanel();
        // Each folder action calls Refresh with the folder it made, renamed or kept selected, so
        // the lists show the saved state; a null result from the editor leaves the lists
        // untouched.
        folderActions.Children.Add(ActionButton("New folder", (_, _) => { if (owner.EditBookmarkFolder(null) is { } made) Refresh(made); }));
        folderActions.Children.Add(ActionButton("Rename", (_, _) => { if (Folder() is { } name && owner.EditBookmarkFolder(name) is { } renamed) Refresh(renamed); }));
        folderActions.Children.Add(ActionButton("Delete folder", (_, _) =>
        {
            // The question is asked only when a real folder is selected; with the bar selected,
            // Folder() gives null and the handler returns without asking.
            if (Folder() is not { } name || LorrolixMessageBox.Show(this, $"Delete the folder \"{name}\"? Its bookmarks move to the bookmarks bar.",
                "Bookmarks", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            if (owner.DeleteBookmarkFolder(name)) Refresh(null);
        }));
        folderActions.Children.Add(ActionButton("Open all", (_, _) => owner.OpenBookmarkFolderInTabs(Folder(), this)));
        folderActions.Children.Add(ActionButton("Import…", (_, _) => { owner.ImportBookmarks(); Refresh(Folder()); }));
        folderActions.Children.Add(ActionButton("Export…", (_, _) => owner.ExportBookmarks()));
        Grid.SetRow(folderActions, 1);
        var actions = new WrapPanel();
        // Open closes the manager after navigating, as does a double-click on a bookmark.
        actions.Children.Add(ActionButton("Open", (_, _) => { if (Selected() is { } entry) { owner.NavigateToBookmark(entry); Close(); } }));
        actions.Children.Add(ActionButton("Edit", (_, _) => { if (Selected() is { } entry) { owner.EditBookmark(entry); Refresh(Folder()); } }));
        actions.Children.Add(ActionButton("Up", (_, _) => Reorder(-1)));
        actions.Children.Add(ActionButton("Down", (_, _) => Reorder(1)));
        actions.Children.Add(moveTo);
        actions.Children.Add(ActionButton("Move", (_, _) =>
        {
            if (Selected() is not { } entry || moveTo.SelectedItem is not string target) return;
            // Choosing the bar in the move box passes null, which takes the bookmark out of any
            // folder.
            if (owner.MoveBookmarkToFolder(entry, target == Bar ? null : target)) Refresh(Folder());
        }));
        actions.Children.Add(ActionButton("Delete", (_, _) => { if (Selected() is { } entry && owner.DeleteBookmark(entry)) Refresh(Folder()); }));
        Grid.SetRow(actions, 1); Grid.SetColumn(actions, 1);
        layout.Children.Add(folderActions);
        layout.Children.Add(actions);
        Content = layout;
        folders.SelectionChanged += (_, _) => ShowFolder();
        bookmarks.MouseDoubleClick += (_, _) => { if (Selected() is { } entry) { owner.NavigateToBookmark(entry); Close(); } };
        Refresh(folder);
        NativeToolAccessibility.Attach(this, layout, folders);
    }

    /// <summary>The selected folder's name; null for the bookmarks bar.</summary>
    private string? Folder() => folders.SelectedItem is string name && name != Bar ? name : null;

    private BookmarkEntry? Selected() => bookmarks.SelectedItem as BookmarkEntry;

    private void Refresh(string? select)
    {
        var names = owner.GetBookmarkFolders().Prepend(Bar).ToArray();
        folders.ItemsSource = names;
        moveTo.ItemsSource = names;
        // Matching ignores case, so select "work" picks a listed "Work"; a null or unknown select
        // matches no name and the bar is picked.
        folders.SelectedItem = names.FirstOrDefault(name => string.Equals(name, select, StringComparison.OrdinalIgnoreCase)) ?? Bar;
        // Called directly because the selection may stay the same, for example the bar before and
        // after, and then SelectionChanged would not fire and the bookmark list would stay stale.
        ShowFolder();
    }

    private void ShowFolder()
    {
        var folder = Folder();
        // Folder names compare ignoring case; for the bar both sides are null, and
        // string.Equals(null, null) is true, so only bookmarks without a folder show.
        bookmarks.ItemsSource = owner.SavedBookmarks.Where(entry => string.Equals(entry.Folder, folder, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>Moves the selected bookmark one place within its folder.</summary>
    private void Reorder(int step)
    {
        // The neighbour comes from the array shown, not the owner's full list, so a move stays
        // within the folder being viewed.
        if (Selected() is not { } entry || bookmarks.ItemsSource is not BookmarkEntry[] shown) return;
        // Example: with three bookmarks shown and the second selected, Up gives index 0 and Down
        // gives index 2; from the first, Up gives -1 and nothing happens.
        var index = Array.IndexOf(shown, entry) + step;
        // The owner does the move, given the neighbour and whether to go after it; a false result
        // leaves the list as it is.
        if (index < 0 || index >= shown.Length || !owner.ReorderBookmark(entry, shown[index], step > 0)) return;
        ShowFolder();
        // The list is rebuilt with new items, so the moved bookmark is found again by address to
        // keep it selected; with two bookmarks of one address, the first in the saved list is
        // chosen.
        bookmarks.SelectedItem = owner.SavedBookmarks.FirstOrDefault(item => item.Address == entry.Address);
    }
}
