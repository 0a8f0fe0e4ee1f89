/*
 * Small state objects that handlers and closures use to reach the main window from bookmark-folder
 * menus, the home shortcut deck editor and the collapsible sidebar folders of saved links. The
 * deck editor form keeps its own copy of the shortcut document. Each edit builds a new document
 * with a with-expression, and SaveAsync stores it on a worker thread with the revision it started
 * from. The document that comes back then replaces the local copy and refreshes the picker and
 * link list. Sidebar folder views record open folders in the window's set of expanded folder ids
 * and animate the viewport height when motion is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// Per-folder context for bookmark menus: IsInFolder compares folder names ignoring case, so
    /// "Work" and "work" count as the same folder.
    /// </summary>
    private sealed class BookmarkFolderState
    {
        public String folder;

        public MainWindow owner;

        public System.Func<BookmarkEntry, System.Boolean> folderFilter;

        internal Boolean IsInFolder(BookmarkEntry item)
        {
            return String.Equals(item.Folder, folder, StringComparison.OrdinalIgnoreCase);
        }

        internal void OpenFolderInTabs()
        {
            owner.OpenBookmarkFolderInTabs(folder, owner);
        }

        internal void ManageFolder()
        {
            owner.ShowBookmarkManager(folder);
        }
    }

    /// <summary>
    /// Pairs one bookmark with its folder state so a click can reach the window through
    /// folderState.owner.
    /// </summary>
    private sealed class BookmarkItemState
    {
        public BookmarkEntry bookmark;

        public MainWindow.BookmarkFolderState folderState;

        internal void OnBookmarkClick(Object a, RoutedEventArgs b)
        {
            folderState.owner.NavigateToBookmark(bookmark);
        }
    }

    private sealed class ShortcutDeckEditorState
    {
        public MainWindow owner;

        public StudyToolWindow view;

        internal HomeShortcutDocument LoadDocument()
        {
            // When Read returns null, the editor uses whatever Migrate builds from nothing, so a
            // missing stored document still gives it something to show.
            return owner.services.HomeShortcuts.Read() ?? owner.services.HomeShortcuts.Migrate(null);
        }
    }

    private sealed class ShortcutDeckEditorForm
    {
        public HomeShortcutDocument document;

        public ComboBox picker;

        public TextBox name;

        public ListBox links;

        public MainWindow.ShortcutDeckEditorState editor;

        internal Boolean IsSelectedDeck(HomeShortcutDeck d)
        {
            return d.Id == document.SelectedDeck;
        }

        /// <summary>
        /// Copies the picked deck's name into the text box so a rename starts from the current
        /// name; a cleared selection leaves the box as it is.
        /// </summary>
        internal void OnDeckPicked(Object a, SelectionChangedEventArgs b)
        {
            HomeShortcutDeck deck = picker.SelectedItem as HomeShortcutDeck;

            if (deck != null)
            {
                name.Text = deck.Name;
            }
        }

        internal void RefreshLists()
        {
            // Takes the selection before ItemsSource is replaced, then picks the deck with the
            // same id in the new array, or the first deck if it is gone (for example after
            // removal); Decks[0] needs at least one deck, which RemoveDeckAsync keeps.
            HomeShortcutDeck selected = picker.SelectedItem as HomeShortcutDeck;

            picker.ItemsSource = document.Decks;
            picker.SelectedItem = document.Decks.FirstOrDefault(d => d.Id == selected?.Id) ?? document.Decks[0];
            links.ItemsSource = document.Links;
        }

        internal async Task SaveAsync(HomeShortcutDocument next)
        {
            // Applies to every save, so an edit that would leave seven or more decks stops here
            // with a status message and nothing stored.
            if (next.Decks.Length > 6)
            {
                editor.view.Status.Text = "You can have up to six decks.";
                return;
            }

            // GuardModsIntent is handed a callback that reruns this same save; a false result or a
            // retired view ends the save with nothing stored.
            if (editor.view.Retired || !editor.owner.GuardModsIntent(() => SaveAsync(next), null))
            {
                return;
            }

            Int64 expected = next.Revision;
            // Save runs off the UI thread under the view's lifetime token; the document it
            // returns, not next, becomes the local copy.
            HomeShortcutDocument saved = await Task.Run(() => editor.owner.services.HomeShortcuts.Save(next, expected), editor.view.Lifetime.Token);

            // Checked again after the await because the view may have been retired while the save
            // was running.
            if (!editor.view.Retired)
            {
                document = saved;
                RefreshLists();
                editor.view.Status.Text = "Deck changes saved.";
            }
        }

        internal async Task AddDeckAsync()
        {
            // The name must be 1–40 characters after trimming; unlike a rename, a bad name throws,
            // so the caller has to handle the exception. The new deck gets a 32-hex-digit id from
            // Guid format "N" and is added after the existing decks.
            String title = name.Text.Trim();

            if (title.Length == 0 || title.Length > 40)
            {
                throw new ArgumentException("Choose a deck name (1–40 characters).");
            }

            await SaveAsync(document with { Decks = [.. document.Decks, new HomeShortcutDeck(Guid.NewGuid().ToString("N"), title)] });
        }

        internal async Task RenameDeckAsync()
        {
            HomeShortcutDeck deck = picker.SelectedItem as HomeShortcutDeck;

            if (deck == null)
            {
                return;
            }

            String title = name.Text.Trim();

            if (title.Length == 0 || title.Length > 40)
            {
                editor.view.Status.Text = "Choose a deck name (1–40 characters).";
                return;
            }

            await SaveAsync(document with
            {
                Decks = [.. document.Decks.Select(d => d.Id == deck.Id ? d with { Name = title } : d)]
            });
        }

        internal async Task MoveLinksAsync()
        {
            HomeShortcutDeck deck = picker.SelectedItem as HomeShortcutDeck;

            if (deck == null)
            {
                return;
            }

            // Every selected link moves to the picked deck. A link already in that deck keeps its
            // folder, and one from another deck loses its folder id: a link in deck A, folder F,
            // moved to B ends with no folder, while one in B, folder G, stays in G.
            HashSet<String> ids = [.. links.SelectedItems.Cast<HomeShortcut>().Select(l => l.Id)];
            await SaveAsync(document with
            {
                Links = [.. document.Links.Select(l => ids.Contains(l.Id) ? l with { DeckId = deck.Id, FolderId = l.DeckId == deck.Id ? l.FolderId : null } : l)]
            });
        }

        internal async Task SelectDeckAsync()
        {
            if (picker.SelectedItem is HomeShortcutDeck deck)
            {
                // Only the selected-deck id changes; decks and links are saved unchanged.
                await SaveAsync(document with { SelectedDeck = deck.Id });
            }
        }

        internal async Task RemoveDeckAsync()
        {
            // The count is checked before the confirmation, so the last deck can never be removed;
            // like AddDeckAsync, this throws.
            if (document.Decks.Length <= 1)
            {
                throw new ArgumentException("Keep at least one shortcut deck.");
            }

            HomeShortcutDeck deck = picker.SelectedItem as HomeShortcutDeck;

            if (deck == null || LorrolixMessageBox.Show(editor.view, "Remove this deck and move its links and folders into the first remaining deck?", "Shortcut decks", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            // Example: removing B from [A, B, C] leaves [A, C], moves B's links and folders to A
            // (kept[0]), and makes A selected if B was. Removing A sends everything to B.
            HomeShortcutDeck[] kept = document.Decks.Where(d => d.Id != deck.Id).ToArray();
            await SaveAsync(document with
            {
                Decks = kept,
                Links = [.. document.Links.Select(l => l.DeckId == deck.Id ? l with { DeckId = kept[0].Id } : l)],
                Folders = [.. document.Folders.Select(f => f.DeckId == deck.Id ? f with { DeckId = kept[0].Id } : f)],
                SelectedDeck = document.SelectedDeck == deck.Id ? kept[0].Id : document.SelectedDeck
            });
        }
    }

    private sealed class SidebarFolderState
    {
        public HomeShortcutFolder folder;

        public MainWindow owner;

        public Func<HomeShortcut, Boolean> linkFilter;

        internal Boolean IsInFolder(HomeShortcut link)
        {
            // Matches by exact folder id, not by name.
            return link.FolderId == folder.Id;
        }

        internal void ReturnToHomepage(System.Windows.Point point)
        {
            owner.ReturnSidebarFolderToHomepage(folder.Id, point);
        }
    }

    private sealed class SidebarFolderView
    {
        public Border viewport;

        public TextBlock indicator;

        public FolderExpansionButton header;

        public StackPanel children;

        public MainWindow.SidebarFolderState folderState;

        internal void SetExpanded(Boolean value, Boolean animate)
        {
            // The on-screen height is read before the running animation is cleared, so an
            // interrupted expand or collapse carries on from where it visibly was.
            Double starting = viewport.ActualHeight;
            viewport.BeginAnimation(FrameworkElement.HeightProperty, null);

            if (value)
            {
                // The window-level set records open folders by id, not per view.
                folderState.owner.expandedShortcutFolders.Add(folderState.folder.Id);
            }
            else
            {
                folderState.owner.expandedShortcutFolders.Remove(folderState.folder.Id);
            }

            indicator.Text = value ? "−" : "+";
            header.SetExpanded(value);
            AutomationProperties.SetName(header, folderState.folder.Name);
            AutomationProperties.SetHelpText(header, value ? "Expanded saved folder" : "Collapsed saved folder");
            // Measuring at 220 wide with unlimited height gives the children's full height, which
            // is the target when expanding; 0 is the target when collapsing.
            children.Measure(new Size(220, Double.PositiveInfinity));
            Double target = value ? children.DesiredSize.Height : 0;
            // Stays visible in both directions so the animation shows; a collapse hides the
            // viewport only at its end.
            viewport.Visibility = Visibility.Visible;
            viewport.Height = target;

            if (animate && folderState.owner.MotionEnabled)
            {
                DoubleAnimation animation = new(starting, target, TimeSpan.FromMilliseconds(165));
                animation.EasingFunction = new QuadraticEase{ EasingMode = EasingMode.EaseOut };
                // Stop drops the animated value at the end, so the local Height set above is the
                // final size.
                animation.FillBehavior = FillBehavior.Stop;
                animation.Completed += delegate
                {
                    // Checks header.Expanded rather than value, so a folder reopened during the
                    // collapse is not hidden.
                    if (!header.Expanded)
                    {
                        viewport.Visibility = Visibility.Collapsed;
                    }
                };
                viewport.BeginAnimation(FrameworkElement.HeightProperty, animation);
            }
            else if (!value)
            {
                // Without animation, a collapse hides the viewport at once, and an expand just
                // takes the new height.
                viewport.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The same end-of-collapse rule as the inline Completed handler, in a form that can be
        /// attached as a named handler.
        /// </summary>
        internal void OnCollapseCompleted(Object a, EventArgs b)
        {
            if (!header.Expanded)
            {
                viewport.Visibility = Visibility.Collapsed;
            }
        }

        internal void SetExpandedAnimated(Boolean value)
        {
            SetExpanded(value, true);
        }
    }

    private sealed class SidebarFolderLinkState
    {
        public HomeShortcut link;

        public MainWindow.SidebarFolderView folderView;

        /// <summary>
        /// Opening goes through the window, reached via the folder view's state.
        /// </summary>
        internal void OnLinkClick(Object a, RoutedEventArgs b)
        {
            folderView.folderState.owner.OpenFolderWebsite(link);
        }
    }
}
