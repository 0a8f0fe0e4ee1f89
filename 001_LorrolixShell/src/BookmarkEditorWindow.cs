/*
 * Two small dialogs collect bookmark data and check it before closing: one edits a bookmark's
 * name, address and folder, and the other names or renames a folder. Each builds a stack of
 * labelled inputs and an error line, then hands them to ShowForm, which appends Save and Cancel,
 * sets the window content and focuses the first input. The Save handler validates, writes Result
 * or FolderName and sets DialogResult to true, which closes the dialog. Any failed check instead
 * writes to the error line and leaves the dialog open, so a caller reads the property only after a
 * true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>Edits one bookmark: its name, address and folder. Result holds the edited entry once saved.</summary>
internal sealed class BookmarkEditorWindow : NativeBookmarkWindow
{
    /// <summary>
    /// Null until Save passes every check; a cancelled or closed dialog leaves it null.
    /// </summary>
    internal BookmarkEntry? Result { get; private set; }

    internal BookmarkEditorWindow(Window owner, BookmarkEntry entry, IReadOnlyList<string> folders, string title) : base(owner, title)
    {
        Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        var fields = new StackPanel { Margin = new Thickness(22) };
        fields.Children.Add(Label("Name", false));
        var name = Input(entry.Title, "Bookmark name", 180);
        fields.Children.Add(name);
        fields.Children.Add(Label("Address", false));
        var address = Input(entry.Address, "Bookmark address", 2048);
        fields.Children.Add(address);
        fields.Children.Add(Label("Folder — leave empty for the bookmarks bar", false));
        // Editable, so a new folder name can be typed as well as picked from the list; the entry's
        // current folder shows as the text, or nothing for the bar.
        var folder = new ComboBox { IsEditable = true, ItemsSource = folders, Text = entry.Folder ?? "", Margin = new Thickness(0, 0, 0, 8) };
        System.Windows.Automation.AutomationProperties.SetName(folder, "Bookmark folder");
        fields.Children.Add(folder);
        var error = Label("", true);
        fields.Children.Add(error);
        ShowForm(this, fields, name, (_, _) =>
        {
            var title = name.Text.Trim();
            var label = folder.Text.Trim();
            // Checks run in order and stop at the first failure, so only one message shows at a
            // time; a name of only spaces trims to empty and fails here.
            if (title.Length == 0 || title.Any(char.IsControl)) { error.Text = "Enter a name."; return; }
            // The stored address is the canonical form that TryCanonicalAddress returns, not the
            // raw typed text.
            if (!BookmarkHtml.TryCanonicalAddress(address.Text, out var canonical)) { error.Text = "Enter an http or https address without sign-in details."; return; }
            if (label.Length > 80 || label.Any(char.IsControl)) { error.Text = "Use a folder name of up to 80 characters."; return; }
            // An empty folder text is stored as null, which the bookmark manager treats as the
            // bookmarks bar.
            Result = new BookmarkEntry(title, canonical, label.Length == 0 ? null : label);
            DialogResult = true;
        });
    }

    /// <summary>Ends an editor's fields with Save (default) and Cancel, shows them and focuses the first input.</summary>
    internal static void ShowForm(Window window, StackPanel fields, TextBox focus, RoutedEventHandler save)
    {
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var saveButton = ActionButton("Save", save);
        // Enter in any field presses Save, and Escape presses Cancel through the IsCancel flag set
        // just below.
        saveButton.IsDefault = true;
        var cancel = ActionButton("Cancel", (_, _) => window.Close());
        cancel.IsCancel = true;
        actions.Children.Add(saveButton);
        actions.Children.Add(cancel);
        fields.Children.Add(actions);
        window.Content = fields;
        NativeToolAccessibility.Attach(window, fields, focus);
    }
}

/// <summary>Names a new bookmark folder, or renames one. FolderName holds the accepted name.</summary>
internal sealed class BookmarkFolderEditorWindow : NativeBookmarkWindow
{
    internal string? FolderName { get; private set; }

    /// <summary>
    /// folder is null for a new folder; every existing name then counts in the duplicate check
    /// below, because no name equals null.
    /// </summary>
    internal BookmarkFolderEditorWindow(Window owner, string? folder, IReadOnlyList<string> folders)
        : base(owner, folder is null ? "New folder" : "Rename folder")
    {
        Width = 420; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        var fields = new StackPanel { Margin = new Thickness(22) };
        fields.Children.Add(Label("Folder name", false));
        var name = Input(folder ?? "", "Folder name", 80);
        fields.Children.Add(name);
        var error = Label("", true);
        fields.Children.Add(error);
        BookmarkEditorWindow.ShowForm(this, fields, name, (_, _) =>
        {
            var value = name.Text.Trim();
            if (value.Length == 0 || value.Any(char.IsControl)) { error.Text = "Enter a folder name."; return; }
            // Another folder of the same name, ignoring case, would merge the two.
            if (folders.Any(other => !string.Equals(other, folder, StringComparison.OrdinalIgnoreCase) && string.Equals(other, value, StringComparison.OrdinalIgnoreCase)))
            { error.Text = "A folder of that name already exists."; return; }
            // Reaching here means the name is not empty and clashes with no other folder; renaming
            // Work to work passes, because the folder's own old name is left out of the check.
            FolderName = value;
            DialogResult = true;
        });
    }
}
