/*
 * Handles the profile work of the shell window. Profile pages send actions with a profile's rules
 * key, and most actions that change profiles first need the sending document to have unlocked
 * Manage profiles. Deleting a profile, launching one, or reading the profile catalog runs on
 * worker threads, and results come back as short status text or exceptions. The toolbar profile
 * switcher builds its menu in two steps: a loading placeholder first, then the catalog. A
 * generation counter drops loads that are out of date. The same code keeps the avatar and reader
 * button in sync and answers navigation checks against profile limits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// Runs one page request for the profile named by key and returns the text to show. Refusals
    /// are thrown as InvalidOperationException and bad input as ArgumentException. The local
    /// functions below capture key and documentId, so every case resolves and checks against the
    /// same page and profile.
    /// </summary>
    private async Task<string> ApplyProfileAction(string action, string? documentId, string key, object? value)
    {
        switch (action)
        {
            case "open":
                var openTarget = ResolveProfile();
                // Opening the profile this window already runs just reports that and launches
                // nothing.
                if (ProfilePaths.Matches(openTarget.Id))
                {
                    return "You are already in " + openTarget.Name + ".";
                }

                // The launch runs on a worker thread so the window stays responsive while it
                // starts.
                await Task.Run(() => ProfileCatalog.Launch(openTarget, privateWindow: false));
                return openTarget.Name + " opens in its own window.";
            case "picture":
                // Throws if the profile has gone; a cancelled file dialog gives false and the
                // second message.
                return ChooseProfilePicture(ResolveProfile().Id, this) ? "Picture saved." : "No picture chosen.";
            case "picture.reset":
                ResetProfilePicture(ResolveProfile().Id);
                return "Picture removed.";
            case "create":
                RequireManage();
                ProfileCatalog.Create(StringValue(value));
                return "Profile added.";
            case "rename":
                RequireManage();
                ProfileCatalog.Rename(ResolveProfile().Id, StringValue(value));
                // Renaming may hit the current profile, so the header text is read again from
                // ProfilePaths.
                RefreshProfileName();
                return "Renamed.";
            case "delete":
                RequireManage();
                var deleted = ResolveProfile();
                // A null Id marks the Default profile.
                if (deleted.Id == null)
                {
                    throw new InvalidOperationException("The Default profile can't be deleted.");
                }

                // These checks refuse at once, before any PIN or confirmation dialog is shown.
                if (ProfilePaths.Matches(deleted.Id))
                {
                    throw new InvalidOperationException("You are in this profile. Open another one first.");
                }

                if (ProfileGate.IsRunning(deleted.Id))
                {
                    throw new InvalidOperationException("Close " + deleted.Name + "'s windows first.");
                }

                // Only a true answer from the PIN dialog lets deletion go on.
                if (!PinWindow.Ask(this, "Delete " + deleted.Name, "This profile is locked. Type its PIN to delete it.", key))
                {
                    return "Nothing was deleted.";
                }

                if (LorrolixMessageBox.Show(this,
                        "Delete the profile \"" + deleted.Name + "\"?\n\n"
                        + "Its history, bookmarks, sign-ins, extensions and settings go to the Recycle Bin. Files you downloaded stay.",
                        "Delete profile", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return "Nothing was deleted.";
                }

                // DeleteProfile checks the running state again on the worker thread, because time
                // passes while the dialogs are open.
                await Task.Run(() => DeleteProfile(deleted.Id));
                return deleted.Name + " was deleted.";
            case "unlock":
                if (!PinWindow.Ask(this, "Manage profiles", "Type the PIN for managing profiles.", "manage"))
                {
                    return "Still locked.";
                }

                // Unlocking is recorded per document id, so other open pages stay locked until
                // they unlock too; lock removes only this document.
                manageUnlocked.Add(documentId!);
                return "Unlocked.";
            case "lock":
                manageUnlocked.Remove(documentId!);
                return "Locked.";
            case "pin":
                RequireManage();
                var pinned = ResolveProfile();
                if (!PinWindow.Ask(this, pinned.Name + "'s PIN", "Type the PIN it has now.", key))
                {
                    return "The PIN was not changed.";
                }

                // The current PIN has to be confirmed before a new one is chosen; a null from
                // Choose means the user cancelled.
                var pin = PinWindow.Choose(this, "A PIN for " + pinned.Name, "4 to 8 digits. Lorrolix asks for it when this profile opens.");
                if (pin == null)
                {
                    return "The PIN was not changed.";
                }

                ProfileRules.SetPin(key, pin);
                return pinned.Name + " is locked with a PIN.";
            case "pin.remove":
                RequireManage();
                var unpinned = ResolveProfile();
                if (!PinWindow.Ask(this, "Remove " + unpinned.Name + "'s PIN", "Type the PIN it has now.", key))
                {
                    return "The PIN was not changed.";
                }

                ProfileRules.RemovePin(key);
                return unpinned.Name + " opens without a PIN.";
            case "managepin":
                RequireManage();
                var newPin = PinWindow.Choose(this, "A PIN for managing", "Without it nobody can change locks, limits or the start-up profile.");
                if (newPin == null)
                {
                    return "The PIN was not changed.";
                }

                // The document that sets the manage PIN is also marked unlocked, so it can go on
                // without typing the PIN again.
                ProfileRules.SetPin("manage", newPin);
                manageUnlocked.Add(documentId!);
                return "Manage profiles is locked with a PIN.";
            case "managepin.remove":
                RequireManage();
                ProfileRules.RemovePin("manage");
                return "Manage profiles opens without a PIN.";
            case "startup":
                RequireManage();
                ProfileRules.SetStartup(StringValue(value));
                return "Saved.";
            case "limit":
                RequireManage();
                // Called only for its exception: the key must still name an existing profile
                // before a limit is stored.
                ResolveProfile();
                // Splits at the first '=' only. "name=off" gives ["name","off"] and passes true;
                // "name" gives one part and passes false; "name=a=off" gives ["name","a=off"] and
                // passes false.
                var part = StringValue(value).Split('=', 2);
                ProfileRules.SetLimit(key, part[0], part.Length == 2 && part[1] == "off");
                return "Saved.";
            case "sites":
                RequireManage();
                ResolveProfile();
                ProfileRules.SetSites(key, StringValue(value));
                return "Saved.";
            default:
                throw new ArgumentException("Unknown profile action.");
        }

        // The profile the page names by its rules key.
        BrowserProfile ResolveProfile() =>
            ProfileCatalog.Read().FirstOrDefault(profile => ProfileRules.KeyFor(profile.Id) == key)
            ?? throw new InvalidOperationException("That profile no longer exists.");

        // With a manage PIN set, only a document that unlocked it may change profiles.
        void RequireManage()
        {
            // A missing document id is checked as the empty string.
            if (!CanManageProfiles(documentId ?? "")) throw new InvalidOperationException("Unlock Manage profiles first.");
        }

        // Null or a non-string value both throw, so actions that need text fail before any change.
        static string StringValue(object? value) => value as string ?? throw new ArgumentException("The value must be text.");
    }

    /// <summary>
    /// Runs off the UI thread, after the page action has passed its checks and the user has
    /// confirmed.
    /// </summary>
    private static void DeleteProfile(string id)
    {
        if (ProfileGate.IsRunning(id))
        {
            // Somebody started the profile between our last check and now.
            throw new InvalidOperationException("Close that profile's windows first.");
        }

        // The link check runs before the directory is touched, so if it throws, nothing has been
        // removed.
        var home = ProfilePaths.DirectoryFor(id);
        ProfilePaths.AssertNoLinks(home);
        if (Directory.Exists(home))
        {
            // The folder goes to the Recycle Bin, and the library shows UI only when an error
            // occurs.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(home,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }

        // Catalog and rules entries are dropped only after the directory step succeeds; if that
        // step throws, they stay.
        ProfileCatalog.Remove(id);
        ProfileRules.Forget(id);
    }

    private void RefreshProfileName()
    {
        ProfileName.Text = ProfilePaths.CurrentDisplayName;
        ProfileButton.ToolTip = "Current profile: " + ProfilePaths.CurrentDisplayName + " · Switch profile";
    }

    private void ListenForRefusals()
    {
        // The event is static, so the handler is removed on Closed to stop a closed window from
        // still being called.
        ProfileRules.Refused += TellRefused;
        Closed += (_, _) => ProfileRules.Refused -= TellRefused;
    }

    private void TellRefused(string words)
    {
        // Posted to this window's dispatcher, so the note is shown on the UI thread whatever
        // thread raised Refused.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, () =>
        {
            // Every window subscribes, but only the active, open window with a tab shows the note.
            if (!closed && IsActive && activeTab is { } tab)
            {
                ShowTabNote(tab, "Not in this profile", words);
            }
        });
    }

    /// <summary>True when a limit has cancelled the navigation; false when it may go ahead.</summary>
    private static bool CancelBlockedSite(string address)
    {
        // The extensions page is judged by the "extensions" limit, not by the site list.
        if (address.StartsWith("chrome://extensions", StringComparison.OrdinalIgnoreCase))
        {
            return ProfileRules.Refuses("extensions");
        }

        if (!ProfileRules.Blocks(address))
        {
            return false;
        }

        // A blocked address is reported before the navigation is cancelled.
        ProfileRules.SayBlocked(address);
        return true;
    }

    private void InitializeProfileSwitcher()
    {
        ProfileName.Text = ProfilePaths.CurrentDisplayName;
        // Private windows say so in the tooltip and the accessible name; RefreshProfileName later
        // writes only the normal tooltip.
        ProfileButton.ToolTip = (IsPrivateWindow ? "Private window in " : "Current profile: ")
            + ProfilePaths.CurrentDisplayName + " · Switch profile";
        System.Windows.Automation.AutomationProperties.SetName(ProfileButton,
            (IsPrivateWindow ? "Private window, profile " : "Profile ") + ProfilePaths.CurrentDisplayName);

        ProfilePictureStore.Changed += ProfilePictureChanged;
        // Runs on activation as well as change notices: pictures can also arrive while no Lorrolix window is open.
        Activated += RefreshProfilePictureOnActivation;
        // The first picture is read now; later updates come from the two handlers attached above.
        ProfileAvatarView.Picture = profilePictures.Read(ProfilePaths.CurrentId)?.Image;

        RefreshProfileSwitcherLayout();
    }

    private void RefreshProfilePictureOnActivation(object? sender, EventArgs e)
    {
        RefreshProfilePicture();
    }

    private void ProfilePictureChanged(string id)
    {
        // Exits before queueing so a closed window posts no more UI work.
        if (IsShellClosed)
        {
            return;
        }

        QueueUi(() =>
        {
            // Checked again when the queued work runs, since the window may have closed meanwhile.
            // Only changes for this window's own profile matter.
            if (!IsShellClosed && ProfilePaths.Matches(id))
            {
                RefreshProfilePicture();
            }
        }, System.Windows.Threading.DispatcherPriority.Normal);
    }

    private void RefreshProfilePicture()
    {
        if (IsShellClosed)
        {
            return;
        }

        var picture = profilePictures.Read(ProfilePaths.CurrentId)?.Image;
        // Compared by reference, so only a different image object counts as a change.
        var changed = !ReferenceEquals(ProfileAvatarView.Picture, picture);
        ProfileAvatarView.Picture = picture;

        // Mods visuals are reapplied even when the picture object is the same.
        ApplyModsVisuals();

        if (!changed)
        {
            return;
        }

        // New-tab and bookmark backgrounds can carry the profile picture as inline data, so a
        // change has to reach every page too.
        foreach (var tab in tabs.ToArray())
        {
            SendSettingsSnapshot(tab);
        }
    }

    /// <summary>
    /// Imports a chosen picture for <paramref name="id"/> and reports whether one was chosen.
    /// </summary>
    internal bool ChooseProfilePicture(string id, Window owner)
    {
        // An unknown id throws before the file dialog opens.
        if (!ProfileCatalog.Read().Any(profile => profile.Id == id))
        {
            throw new ArgumentException("This profile no longer exists.");
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose profile picture",
            Filter = "PNG picture (*.png)|*.png",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool; cancel and null both mean no picture was chosen.
        if (dialog.ShowDialog(owner) != true)
        {
            return false;
        }

        profilePictures.Import(id, dialog.FileName);
        return true;
    }

    internal void ResetProfilePicture(string id)
    {
        profilePictures.Reset(id);
    }

    private void RefreshProfileSwitcherLayout()
    {
        // ActualWidth is 0 before the first layout, so the set Width stands in until then.
        var toolbarWidth = ActualWidth > 0 ? ActualWidth : Width;
        ProfileName.Visibility = Visibility.Collapsed;
        ProfileButton.Width = ToolTileSize;
        ProfileButton.MaxWidth = ToolTileSize;
        ProfileButton.Padding = new Thickness(6, 0, 6, 0);
        foreach (var key in new[] { "logins", "player", "music", "extensions", "dock" })
        {
            // Each button hides below its own width. At 900 wide, player and music (1080) hide,
            // while logins, extensions (820) and dock (780) stay, unless the user's appearance
            // settings hide them.
            var width = key is "player" or "music" ? 1080d : key == "dock" ? 780d : 820d;
            if (utilityButtons.TryGetValue(key, out var button))
            {
                button.Visibility = toolbarWidth < width
                    || AppearancePreferences.ToolbarHiddenItems.Contains(key, StringComparer.Ordinal)
                    ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        // An open popup anchored to a button that just collapsed is closed with the rest.
        if (activeFlyoutAnchor is { Visibility: Visibility.Collapsed })
        {
            CloseAllPopups();
        }

        RefreshUtilityDividers();
    }

    private void OpenProfileSwitcher(object sender, RoutedEventArgs e)
    {
        OpenProfileSwitcher();
    }

    private async void OpenProfileSwitcher()
    {
        if (IsShellClosed || clearingBrowsingData)
        {
            return;
        }

        // Each opening takes a new generation. A later opening or DisposeProfileSwitcher changes
        // the counter, so this load drops its results.
        var generation = ++profileMenuGeneration;
        var menu = new ContextMenu { Style = (Style)FindResource("TabMenuStyle") };
        menu.Items.Add(new MenuItem
        {
            Header = "Loading profiles…",
            IsEnabled = false,
            Style = (Style)FindResource("TabMenuItemStyle")
        });
        FocusShellElement(ProfileButton);
        OpenMenu(ProfileButton, menu, null);
        // If OpenMenu did not show the menu, the catalog is never read.
        if (!menu.IsOpen)
        {
            return;
        }

        try
        {
            // The catalog is read on a worker thread; afterwards the window, generation and menu
            // are all checked again.
            var profiles = await Task.Run(ProfileCatalog.Read);
            if (IsShellClosed || generation != profileMenuGeneration || !menu.IsOpen)
            {
                return;
            }

            menu.Items.Clear();
            if (IsPrivateWindow)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = "Profiles open in normal windows",
                    IsEnabled = false,
                    Style = (Style)FindResource("TabMenuItemStyle")
                });
            }

            // Counts profiles in catalog order, giving each one without a picture its own fallback
            // face.
            var place = 0;
            foreach (var profile in profiles)
            {
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(ProfileFace(profilePictures.Read(profile.Id)?.Image, place++));
                content.Children.Add(new TextBlock
                {
                    Text = profile.Name,
                    MaxWidth = 230,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                });
                var i = new MenuItem
                {
                    Header = content,
                    IsCheckable = true,
                    IsChecked = ProfilePaths.Matches(profile.Id),
                    Style = (Style)FindResource("TabMenuItemStyle")
                };
                System.Windows.Automation.AutomationProperties.SetName(i,
                    profile.Name + (ProfilePaths.Matches(profile.Id)
                        ? ", current profile" : ", open profile"));
                // The foreach variable is new on each pass, so each item opens its own profile.
                i.Click += (_, _) => OpenProfile(profile.Id);
                menu.Items.Add(i);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException)
        {
            // The same staleness check as on success, so an old failure does not overwrite a newer
            // menu.
            if (IsShellClosed || generation != profileMenuGeneration || !menu.IsOpen)
            {
                return;
            }

            menu.Items.Clear();
            menu.Items.Add(new MenuItem
            {
                Header = "Profiles could not be loaded",
                ToolTip = ex.Message,
                IsEnabled = false,
                Style = (Style)FindResource("TabMenuItemStyle")
            });
            // The failure is shown as a disabled item with the message as its tooltip, and it is
            // logged too.
            CrashLog.Write("Profile switcher could not read catalog", ex);
        }

        // The menu may have closed during the load; the Manage item is added only while it is
        // still open.
        if (!menu.IsOpen)
        {
            return;
        }

        menu.Items.Add(new Separator { Style = (Style)FindResource("AppMenuSeparatorStyle") });
        var manage = new MenuItem
        {
            Header = "Manage profiles…",
            Style = (Style)FindResource("TabMenuItemStyle")
        };
        manage.Click += (_, _) => OpenProfilesManager();
        menu.Items.Add(manage);
    }

    private static FrameworkElement ProfileFace(System.Windows.Media.ImageSource? picture, int place)
    {
        var face = new System.Windows.Shapes.Ellipse
        {
            Width = 22,
            Height = 22,
            StrokeThickness = 1,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        face.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "ChromeDivider");

        if (picture != null)
        {
            face.Fill = new System.Windows.Media.ImageBrush(picture) { Stretch = System.Windows.Media.Stretch.UniformToFill };
            return face;
        }

        // The first profile uses face 0, and the rest cycle through faces 1 to 5: place 1 gives 1,
        // 5 gives 5, 6 gives 1 and 7 gives 2.
        var topHat = place == 0 ? 0 : 1 + (place - 1) % 5;
        // Results are cached per face, including null after a failed load, so a missing file is
        // not tried again each time the menu opens.
        if (!caveFaces.TryGetValue(topHat, out var cave))
        {
            try
            {
                var source = new System.Windows.Media.Imaging.BitmapImage();
                source.BeginInit();
                // OnLoad reads the file during EndInit, and Freeze makes the bitmap read-only so
                // cached copies can be shared.
                source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                source.UriSource = new Uri(Path.Combine(AppContext.BaseDirectory, "Pages", "cave", $"furs-{topHat}.png"));
                source.EndInit();
                source.Freeze();
                cave = source;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException)
            {
                cave = null;
            }
            caveFaces[topHat] = cave;
        }

        if (cave != null)
        {
            // A solid square is drawn under the image, so transparent parts of the face show that
            // colour.
            var card = new System.Windows.Media.DrawingGroup();
            card.Children.Add(new System.Windows.Media.GeometryDrawing(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(43, 34, 26)),
                null,
                new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 1, 1))));
            card.Children.Add(new System.Windows.Media.ImageDrawing(cave, new Rect(0, 0, 1, 1)));
            // The Viewbox shows only a sub-rectangle of the drawing, given as fractions of its
            // bounds, and stretches it over the 22-pixel circle.
            face.Fill = new System.Windows.Media.DrawingBrush(card)
            {
                Viewbox = new Rect(0.359, 0.2035, 0.2946, 0.2463),
                ViewboxUnits = System.Windows.Media.BrushMappingMode.RelativeToBoundingBox,
                Stretch = System.Windows.Media.Stretch.Fill
            };
        }

        return face;
    }

    private async void OpenProfile(string profileId)
    {
        // The guard gets this call as the action to repeat; a false result stops the open here.
        if (!GuardModsIntent(() => OpenProfile(profileId)))
        {
            return;
        }

        CloseAllPopups();
        if (IsShellClosed || clearingBrowsingData)
        {
            return;
        }

        // Choosing the current profile only moves focus back to the button.
        if (ProfilePaths.Matches(profileId))
        {
            ProfileButton.Focus();
            return;
        }

        // The Default profile has a null id, so the pending set stores it under "default".
        var key = profileId ?? "default";
        // Add returns false when a launch for this profile is already pending, so repeated clicks
        // start only one.
        if (!pendingProfileLaunches.Add(key))
        {
            return;
        }

        try
        {
            // The profile is looked up again on the worker thread; SingleOrDefault throws if two
            // entries share the id.
            await Task.Run(() => ProfileCatalog.Launch(
                ProfileCatalog.Read().SingleOrDefault(candidate => candidate.Id == profileId)
                    ?? throw new InvalidOperationException("This profile is no longer registered."), true));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            CrashLog.Write("Profile launch failed", ex);
            if (!IsShellClosed)
            {
                LorrolixMessageBox.Show(this, "The profile could not open. " + ex.Message,
                    "Lorrolix profiles", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // Cleared in finally, on success or failure, so the profile can be opened again later.
            pendingProfileLaunches.Remove(key);
        }
    }

    private PageIdentity? CurrentPage(string? sessionId)
    {
        var page = services.Documents.CurrentPage(sessionId);
        // Returns null unless the page the documents service reports is still the one a live tab
        // shows.
        return page != null && IsCurrent(page) ? page : null;
    }

    private bool IsCurrent(PageIdentity page)
    {
        // A page counts only while the window is open and a non-burning tab has the same session,
        // the same native navigation version and the same shown address.
        return !IsShellClosed && tabs.Any(tab =>
            tab.Session.SessionId == page.SessionId && IsCurrentBrowser(tab, tab.Browser)
            && !tab.IsBurning && tab.Browser is TabWebBrowser embedded
            && services.Documents.IsCurrent(page, embedded.NativeNavigationVersion)
            && SamePresentationAddress(tab.Browser.Address, page.Address));
    }

    private void DisposeProfileSwitcher()
    {
        // Changing the generation makes any switcher load that is still running drop its results.
        profileMenuGeneration++;
        ProfilePictureStore.Changed -= ProfilePictureChanged;
        Activated -= RefreshProfilePictureOnActivation;
        // Anything still queued from these pages belongs to no tab any more.
        foreach (var tab in tabs)
        {
            services.Documents.Invalidate(tab.Session.SessionId);
        }
    }

    /// <summary>
    /// Worked out again on each read from the app's base directory.
    /// </summary>
    private static string ReaderPageAddress => new Uri(Path.Combine(AppContext.BaseDirectory, "Pages", "reader.html")).AbsoluteUri;
    private bool IsReaderPage(string address) => SameLocalPage(address, ReaderPageAddress);

    private bool CanExtractReader()
    {
        // Reader extraction needs usable page tools, no extraction already running, a finished
        // load, script support and an address with a site key.
        return CanUsePageTools(activeTab) && activeTab is { ReaderExtractionPending: false, Browser.IsLoading: false }
            && NativeRenderer.LorrolixCanRunScripts(activeTab.Browser)
            && SiteZoomStore.SiteKey(activeTab.Browser.Address) != null;
    }

    private void RefreshReaderAvailability()
    {
        // Visibility depends only on the site key; whether it is enabled is decided separately by
        // CanExtractReader.
        var visible = activeTab is { } active && SiteZoomStore.SiteKey(active.Address) != null;
        ReaderButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ReaderButton.IsEnabled = CanExtractReader();
        ReaderButton.ToolTip = activeTab?.ReaderExtractionPending == true
            ? "Preparing readable article…"
            : "Read article in Reader Mode";
    }

    private async void OpenReaderMode(object sender, RoutedEventArgs e)
    {
        await OpenReaderModeAsync();
    }

    /// <summary>
    /// Counts the listed exception types and their subclasses, plus the plain Exception type
    /// itself; other subclasses of Exception do not count.
    /// </summary>
    internal static bool IsPageScriptFailure(Exception error) =>
        error is IOException or InvalidDataException or UnauthorizedAccessException
        or InvalidOperationException or System.Text.Json.JsonException or TimeoutException or ArgumentException or OperationCanceledException
        || error.GetType() == typeof(Exception);
}
