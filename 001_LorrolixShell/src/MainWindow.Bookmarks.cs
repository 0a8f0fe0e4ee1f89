/*
 * Builds the toolbar popover that saves, edits or removes the bookmark for the current page, and
 * imports bookmarks from an HTML file into the existing collection. The popover looks up any
 * existing entry for the page's address, edits a new record built from it, and writes through
 * SaveBookmark or DeleteBookmark. It closes popups and refreshes the indicator only when that
 * write succeeds; otherwise it stays open with an error line. Import reads the file with
 * BookmarkHtml.Read and skips address-and-folder pairs already present. It then counts what would
 * be added, asks for confirmation, and saves bookmarks and folders in a single call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CefSharp;
using Microsoft.Win32;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    private void OpenBookmarkPopover()
    {
        if (!BeginToolbarFlyout(BookmarkButton))
        {
            return;
        }

        if (CurrentPageBookmark() is not { } page)
        {
            return;
        }

        // The match is plain string equality on Address, unlike the import below, which
        // canonicalizes existing addresses. Whether a match is found decides the heading, whether
        // Remove is offered, and what SaveBookmark receives as the previous entry.
        BookmarkEntry? previous = bookmarks.FirstOrDefault(item => item.Address == page.Address);
        // The name and folder fields start from the saved bookmark when one exists, and from the
        // page's own title and folder otherwise.
        BookmarkEntry entry = previous ?? page;
        var content = new StackPanel();
        content.Children.Add(FlyoutText(previous == null ? "Save bookmark" : "Edit bookmark", true));
        content.Children.Add(FlyoutText("Name", false));
        var name = new TextBox { Text = entry.Title, MaxLength = 180 };
        name.Style = (Style)FindResource("FlyoutInput");
        AutomationProperties.SetName(name, "Bookmark name");
        content.Children.Add(name);
        TextBlock folderHint = FlyoutText("Folder — leave empty for the bar", false);
        folderHint.Margin = new Thickness(0, 10, 0, 4);
        content.Children.Add(folderHint);
        // The editable combo lets the user pick a known folder or type a new label; text that is
        // empty after trimming becomes a null folder, which the hint describes as the bar.
        var folder = new ComboBox { IsEditable = true, Text = entry.Folder ?? string.Empty,
            ItemsSource = GetBookmarkFolders(), MinHeight = 30, MaxDropDownHeight = 200 };
        folder.Style = (Style)FindResource("FlyoutFolderCombo");
        AutomationProperties.SetName(folder, "Bookmark folder");
        content.Children.Add(folder);
        // Starts empty and is filled only by the Save and Remove handlers when they fail, so the
        // popover stays open and shows the reason.
        TextBlock error = FlyoutText(string.Empty, false);
        error.Margin = new Thickness(0, 8, 0, 0);
        content.Children.Add(error);
        Popup popup = CreateShellFlyout(BookmarkButton, content, 310);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        Button save = FlyoutButton("Save", () =>
        {
            string title = name.Text.Trim();
            string label = folder.Text.Trim();
            // The trimmed name must be non-empty and the trimmed folder at most 80 characters; for
            // example, a name of only spaces is rejected, while an empty folder is accepted.
            if (title.Length == 0 || label.Length > 80)
            {
                error.Text = "Enter a name and a folder of up to 80 characters.";
                return;
            }

            // The address always comes from the original entry, so editing can change only the
            // name and the folder.
            var updated = new BookmarkEntry(title, entry.Address, label.Length == 0 ? null : label);
            // The previous entry is passed along, and is null for a new bookmark; on failure
            // nothing is closed and the user can retry.
            if (!SaveBookmark(previous, updated))
            {
                error.Text = "Could not save this bookmark. Try again.";
                return;
            }

            CloseAllPopups();
            UpdateBookmarkIndicator();
            BookmarkButton.Focus();
        });
        save.Style = (Style)FindResource("FlyoutPrimaryButton");
        save.Width = double.NaN;
        save.MinWidth = 90;
        // IsDefault lets Enter in the name box trigger Save.
        save.IsDefault = true;
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        // Remove is offered only when the page already has a bookmark.
        if (previous != null)
        {
            buttons.Children.Add(FlyoutButton("Remove", () =>
            {
                if (!DeleteBookmark(previous))
                {
                    error.Text = "Could not remove this bookmark. Try again.";
                    return;
                }

                CloseAllPopups();
                UpdateBookmarkIndicator();
                BookmarkButton.Focus();
            }));
        }

        // Cancel is added before Save, so Save ends up rightmost in the right-aligned row.
        Button cancel = FlyoutButton("Cancel", CloseAllPopups);
        cancel.Width = double.NaN;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        buttons.Children.Add(cancel);
        save.Margin = new Thickness(0);
        buttons.Children.Add(save);
        content.Children.Add(buttons);
        FocusShellElement(BookmarkButton);
        // The popup and its anchor are recorded before opening so that other flyout code can find
        // and close it; toolbarFlyoutOpen then mirrors the actual open state.
        activeToolbarPopup = popup;
        activeFlyoutAnchor = BookmarkButton;
        popup.IsOpen = true;
        toolbarFlyoutOpen = popup.IsOpen;
        // Focusing and selecting the name lets typing replace the suggested title at once.
        name.Focus();
        Keyboard.Focus(name);
        name.SelectAll();
    }

    internal void ImportBookmarks()
    {
        // Import does nothing while the window is closed or browsing data is being cleared.
        if (closed || clearingBrowsingData)
        {
            return;
        }

        CloseAllPopups();
        // Dialogs are owned by the bookmark manager window when it exists, and by this window
        // otherwise.
        Window owner = bookmarkManager ?? (Window)this;
        var dialog = new OpenFileDialog
        {
            Title = "Import bookmarks",
            Filter = "Bookmark HTML (*.html;*.htm)|*.html;*.htm",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(owner) != true)
        {
            return;
        }

        try
        {
            BookmarkHtml.ImportResult imported = BookmarkHtml.Read(dialog.FileName);
            var merged = bookmarks.ToList();
            var mergedFolders = GetBookmarkFolders().ToList();
            // Folder labels are compared case-insensitively, so an imported "work" does not add a
            // second folder next to an existing "Work".
            var folderSet = new HashSet<string>(mergedFolders, StringComparer.OrdinalIgnoreCase);
            // Maps an address (compared exactly) to the folder labels it already sits in
            // (case-insensitive); a null folder is stored as the empty string.
            var known = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // A placement is an address in a folder; each is taken once.
            bool RegisterImportedPlacement(string address, string? folder)
            {
                // Returns true only the first time an address-and-folder pair is seen, which is
                // what lets a duplicate be counted as skipped.
                if (!known.TryGetValue(address, out var folders)) known[address] = folders = new(StringComparer.OrdinalIgnoreCase);
                return folders.Add(folder ?? "");
            }
            foreach (BookmarkEntry existing in merged)
            {
                // Existing bookmarks are registered under their canonical address; one that cannot
                // be canonicalized is not registered at all.
                if (BookmarkHtml.TryCanonicalAddress(existing.Address, out string? address))
                {
                    RegisterImportedPlacement(address, existing.Folder);
                }
            }

            int duplicates = 0;
            foreach (BookmarkEntry item in imported.Bookmarks)
            {
                if (RegisterImportedPlacement(item.Address, item.Folder))
                {
                    merged.Add(item);
                }
                else
                {
                    duplicates++;
                }
            }
            foreach (string importedFolder in imported.Folders)
            {
                if (folderSet.Add(importedFolder))
                {
                    mergedFolders.Add(importedFolder);
                }
            }

            // Both counts are differences from the current collection, because merged and
            // mergedFolders started as copies of it.
            int bookmarkOutcome = merged.Count - bookmarks.Count;
            int folderOutcome = mergedFolders.Count - GetBookmarkFolders().Count;
            string message = $"Add {bookmarkOutcome:N0} bookmarks and {folderOutcome:N0} folders to your collection?";
            if (imported.FlattenedFolders)
            {
                message += "\nNested folders will use flat labels such as Parent / Child.";
            }
            if (imported.RenamedFolders > 0)
            {
                message += $"\n{imported.RenamedFolders:N0} colliding folder labels will have a number added to keep their bookmarks separate.";
            }
            if (duplicates > 0)
            {
                message += $"\n{duplicates:N0} duplicate bookmarks will be skipped.";
            }
            if (imported.Skipped > 0)
            {
                message += $"\n{imported.Skipped:N0} addresses will be skipped because they are not valid HTTP or HTTPS websites without credentials.";
            }

            // If nothing is new, the user only gets an information box and nothing is saved.
            if (bookmarkOutcome == 0 && folderOutcome == 0)
            {
                LorrolixMessageBox.Show(owner, "No new bookmarks or folders were found." +
                    (imported.Skipped > 0
                        ? $"\n{imported.Skipped:N0} unsupported addresses were skipped."
                        : string.Empty), "Import bookmarks", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // No is the default answer, so dismissing the box with Enter leaves the collection
            // unchanged.
            if (LorrolixMessageBox.Show(owner, message, "Import bookmarks", MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.None) != MessageBoxResult.Yes)
            {
                return;
            }

            if (SaveBookmarksAndFolders(merged, mergedFolders))
            {
                LorrolixMessageBox.Show(owner,
                    $"Imported {bookmarkOutcome:N0} bookmarks and {folderOutcome:N0} folders.",
                    "Import bookmarks", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception exception) when (exception is IOException ||
            exception is InvalidDataException || exception is UnauthorizedAccessException ||
            exception is DecoderFallbackException)
        {
            // Only the file, format, access and decoding failures listed above are caught; the
            // exception's own message is appended to the text shown to the user.
            LorrolixMessageBox.Show(owner, "The bookmarks could not be imported. " + exception.Message,
                "Import bookmarks", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
