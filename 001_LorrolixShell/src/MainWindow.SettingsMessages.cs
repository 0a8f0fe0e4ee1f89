/*
 * Handles one message from a Settings page in a browser tab. It routes the message by its type
 * string to one of several kinds of work: a preference change, a native tool window, a library or
 * history action, or a wipe of profile data. It then replies with a settings snapshot. The tab's
 * SettingsDocumentId and HistorySectionEpoch are shared state: a "get" message sets them, and
 * every later message is checked against them, so replies never reach a stale page. Exceptions
 * thrown during the dispatch become the snapshot's error text. The message type's prefix also
 * decides which data flags that final snapshot carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    private sealed partial class SettingsQueryScope
    {
        /// <summary>
        /// Because the method is async void, callers cannot await it. The guard exits send no reply
        /// at all, the history-section and cancelled-clear paths send their own reply, and every
        /// other path ends in the single reply at the bottom.
        /// </summary>
        internal async void Handle()
        {
            // Drops the message if it comes from a tab or browser that is no longer current, from
            // a tab that is burning, or from a page whose address is not the Settings page.
            if (!owner.IsCurrentBrowser(tab, browser) || tab.IsBurning ||
                !owner.IsSettingsPage(browser.Address))
            {
                return;
            }

            // A "get" starts a new Settings document session for the tab. Later messages are only
            // handled if they carry the document id recorded here.
            if (type == "lorrolix.settings.get")
            {
                // This runs before the new document id and epoch are stored, using the same call
                // the section handler makes when history is hidden.
                owner.RelockSettingsHistory(tab, false);
                tab.SettingsDocumentId = documentId;
                // The value is the page's section flag. Anything other than a boolean true counts
                // as false.
                tab.IsHistorySection = value is bool section && section;
                tab.HistorySectionEpoch = historyEpoch!.Value;
                // Reloads the settings store so that the snapshot sent at the end reflects saved
                // state.
                owner.settings.Reload();
            }
            else if (tab.SettingsDocumentId != documentId)
            {
                // Any message other than "get" is ignored without a reply if it comes from a
                // document other than the one that last sent "get".
                return;
            }

            // A section message only updates the section flag and epoch. For example, if the tab
            // holds epoch 5, a message carrying epoch 4 is dropped, while epoch 5 or 6 is stored.
            if (type == "lorrolix.settings.history.section")
            {
                // A section message without a boolean value gets no reply.
                if (value is not bool sectionVisible)
                {
                    return;
                }
                // Discard an old response even if its document
                // still thinks it is current; the newer epoch
                // owns the tab's committed section and lock UI.
                if (historyEpoch!.Value < tab.HistorySectionEpoch)
                {
                    return;
                }
                // Equal epochs are accepted, so a repeated message from the current view can still
                // toggle the flag.
                tab.IsHistorySection = sectionVisible;
                tab.HistorySectionEpoch = historyEpoch.Value;
                if (!sectionVisible)
                {
                    // Hiding the section runs the same relock that a new "get" performs.
                    owner.RelockSettingsHistory(tab, false);
                }
                // Replies without a request id and sets only the first data flag, which is the one
                // the final reply ties to history messages.
                owner.SendSettingsSnapshot(tab, "", null, null, true, false, false, false, false);
                return;
            }

            string? error = null;
            // Only a "get" carries the pending page notice. It is cleared at the end once it has
            // been sent.
            string? notice = type == "lorrolix.settings.get" ? owner.settingsPageNotice : null;
            try
            {
                if (type == "lorrolix.settings.set")
                {
                    // Every exception in this block ends up as the reply's error text through the
                    // catch below, so throwing is how an action reports a refusal.
                    if (key == null || value == null)
                    {
                        throw new ArgumentException("A preference and value are required.");
                    }
                    // The shield default is written to the protection object, not to the settings
                    // store. Only turning it off can be refused by the profile rule; turning it on
                    // is always applied.
                    if (key == "defaultProtectionEnabled")
                    {
                        if (value is not bool isEnabled)
                        {
                            throw new ArgumentException("Shield default must be Hunting or Relaxing.");
                        }
                        if (!isEnabled && ProfileRules.IsOff("shield"))
                        {
                            throw new InvalidOperationException("Shield can't be turned off in this profile.");
                        }
                        owner.protection.IsEnabled = isEnabled;
                    }
                    else
                    {
                        // Enabling AI Hunting with no agent connected opens the AI Hunting window
                        // and then throws, so the true value is never stored. A false value, or
                        // any other key, goes straight to Update.
                        if (key == "aiHunting" && value is bool enableHunting && enableHunting &&
                            !Hunting.AnyConnected)
                        {
                            owner.OpenAiHunting();
                            throw new InvalidOperationException(
                                "AI Hunting is disabled. Connect your AI agent first.");
                        }
                        owner.settings.Update(key, value);
                    }
                }
                else if (type == "lorrolix.settings.music.external")
                {
                    // Launching Spotify externally needs a non-private tab that is the active tab,
                    // with no browsing-data clear running.
                    if (tab.IsPrivate || owner.activeTab != tab || owner.clearingBrowsingData)
                    {
                        throw new InvalidOperationException(
                            "Open normal Settings to launch Spotify outside Lorrolix.");
                    }
                    // The notice names whichever browser OpenInVideoBrowser reports having used.
                    string browserName = owner.OpenInVideoBrowser("https://open.spotify.com/", false);
                    notice = "Spotify opened in " + browserName + ". Playback and sign-in use " +
                        browserName + "'s own profile.";
                }
                else if (type == "lorrolix.settings.customization.open")
                {
                    owner.ShowNativeCustomization();
                    notice = "Lorrolix Mods live editor opened.";
                }
                else if (type == "lorrolix.settings.reminders.open" ||
                         type == "lorrolix.settings.calculator.open")
                {
                    // Both tools need this tab to be the active one with no clear running.
                    // Reminders additionally refuse private tabs and profiles where
                    // CanOpenProfileReminders is false.
                    if (owner.activeTab != tab || owner.clearingBrowsingData)
                    {
                        throw new InvalidOperationException("Open the current Settings tab to use this tool.");
                    }
                    if (type == "lorrolix.settings.reminders.open")
                    {
                        if (tab.IsPrivate || !owner.CanOpenProfileReminders)
                        {
                            throw new InvalidOperationException(
                                "Open normal Settings to manage your saved reminders.");
                        }
                        owner.OpenReminders();
                        notice = "Reminders opened. Alerts run while Lorrolix is open and catch up after a restart.";
                    }
                    else
                    {
                        owner.OpenCalculator();
                        notice = "Calculator opened. Its history stays in that window.";
                    }
                }
                else if (type.StartsWith("lorrolix.settings.cards.", StringComparison.Ordinal))
                {
                    // This is the same gate as for Spotify and profiles: a non-private tab that is
                    // the active one, with no browsing-data clear in progress.
                    if (tab.IsPrivate || owner.activeTab != tab || owner.clearingBrowsingData)
                    {
                        throw new InvalidOperationException(
                            "Open normal Settings to use your cards.");
                    }
                    // The text after the prefix is passed on as the action, so
                    // "lorrolix.settings.cards.remove" becomes "remove".
                    notice = await owner.ApplyCardAction(
                        type["lorrolix.settings.cards.".Length..], key);
                }
                else if (type.StartsWith("lorrolix.settings.profiles.", StringComparison.Ordinal))
                {
                    if (tab.IsPrivate || owner.activeTab != tab || owner.clearingBrowsingData)
                    {
                        throw new InvalidOperationException(
                            "Open normal Settings to manage profiles.");
                    }
                    // Unlike card actions, profile actions also receive the document id and the
                    // raw value.
                    notice = await owner.ApplyProfileAction(
                        type["lorrolix.settings.profiles.".Length..], documentId, key, value);
                }
                else if (type == "lorrolix.settings.mods.open")
                {
                    // Mods only refuse private tabs. The active tab and any running clear are not
                    // checked here.
                    if (tab.IsPrivate)
                    {
                        throw new InvalidOperationException(
                            "Open a normal Settings tab to save profile Mods.");
                    }
                    // Only the exact string "private-sound" passes true. Any other string, or a
                    // value that is not a string, passes false.
                    owner.OpenModsManager(value is string modsProfile &&
                        modsProfile == "private-sound");
                    notice = "Lorrolix Mods opened in a native window.";
                }
                else if (type == "lorrolix.settings.pagenotes.open" ||
                         type == "lorrolix.settings.pagenotes.clear")
                {
                    // Page notes also need notesSourcePage to be set and still current, in
                    // addition to the usual normal, active tab with no clear running.
                    if (tab.IsPrivate ||
                        owner.activeTab != tab ||
                        owner.clearingBrowsingData ||
                        notesSourcePage == null ||
                        !owner.IsCurrent(notesSourcePage))
                    {
                        throw new InvalidOperationException(
                            "Open normal Settings to manage saved page notes.");
                    }
                    // For a clear, answering No leaves the notice null, and the reply is still
                    // sent.
                    if (type == "lorrolix.settings.pagenotes.open")
                    {
                        owner.OpenPageNotes();
                        notice = "Page notes opened.";
                    }
                    else if (LorrolixMessageBox.Show(owner,
                                 "Delete all page notes in this profile? Plain study notes and open pages are kept. This cannot be undone.",
                                 "Clear page notes",
                                 MessageBoxButton.YesNo,
                                 MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // A modal dialog can outlast another tab or
                        // Settings document. Re-check before the
                        // background wipe and before reporting it.
                        if (!owner.IsCurrent(notesSourcePage) ||
                            tab.SettingsDocumentId != documentId ||
                            owner.clearingBrowsingData)
                        {
                            return;
                        }
                        // The wipe runs on a thread-pool thread so that the window stays
                        // responsive while it works.
                        await Task.Run(owner.services.PageAnnotations.Clear);
                        if (!owner.IsCurrent(notesSourcePage) ||
                            tab.SettingsDocumentId != documentId ||
                            owner.clearingBrowsingData)
                        {
                            // If the state changed during the wipe, no reply is sent, although the
                            // notes have already been cleared.
                            return;
                        }
                        notice = "Page notes cleared.";
                    }
                }
                else if (type == "lorrolix.settings.study.open" ||
                         type == "lorrolix.settings.study.clear" ||
                         type == "lorrolix.settings.recovery.open" ||
                         type == "lorrolix.settings.homepage.open" ||
                         type == "lorrolix.settings.media.open")
                {
                    // This group refuses private tabs and a running clear, but does not require
                    // this tab to be the active one.
                    if (tab.IsPrivate)
                    {
                        throw new InvalidOperationException(
                            "Open a normal Settings tab to manage saved study sessions and homepage media.");
                    }
                    if (owner.clearingBrowsingData)
                    {
                        throw new InvalidOperationException("Browsing data is being cleared.");
                    }
                    if (type == "lorrolix.settings.study.open")
                    {
                        owner.OpenStudySessions();
                        notice = "Saved study sessions opened.";
                    }
                    else if (type == "lorrolix.settings.study.clear")
                    {
                        // Once confirmed, study sessions are cleared directly on this thread, with
                        // no re-check after the dialog.
                        if (LorrolixMessageBox.Show(owner,
                                "Delete all saved study sessions from this profile? Open tabs will remain. This cannot be undone.",
                                "Lorrolix study sessions", MessageBoxButton.YesNo,
                                MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            owner.services.StudySessions.Clear();
                            notice = "Saved study sessions cleared.";
                        }
                    }
                    else if (type == "lorrolix.settings.recovery.open")
                    {
                        owner.OpenRecoveryWindow();
                        notice = "Recovery opened if a previous session is available.";
                    }
                    else if (type == "lorrolix.settings.homepage.open")
                    {
                        owner.OpenAppearanceEditor();
                        notice = "Homepage customization opened.";
                    }
                    else if (type == "lorrolix.settings.media.open")
                    {
                        owner.OpenShortcutMediaLibrary();
                        notice = "Shortcut media library opened.";
                    }
                }
                else if (type == "lorrolix.settings.panels.open")
                {
                    // Website panels and the shield refresh carry no tab or clearing checks.
                    owner.OpenWebsitePanelManager();
                    notice = "Website panel opened.";
                }
                else if (type == "lorrolix.settings.shield.refresh")
                {
                    // The refresh is awaited, so a failure becomes the reply's error instead of
                    // the success notice.
                    await owner.protection.Engine.RefreshAsync();
                    notice = "Brave filters updated. Reload open sites to apply the new page filters.";
                }
                else if (type.StartsWith("lorrolix.settings.extensions.", StringComparison.Ordinal))
                {
                    // "store" opens the extension store, "install" opens the manager with true,
                    // and any other suffix opens the manager with false.
                    if (owner.clearingBrowsingData)
                    {
                        throw new InvalidOperationException("Browsing data is being cleared.");
                    }
                    if (type == "lorrolix.settings.extensions.store")
                        owner.OpenExtensionStore();
                    else
                        owner.ShowExtensionManager(
                            type == "lorrolix.settings.extensions.install", null);
                }
                else if (type.StartsWith("lorrolix.settings.taskbar.", StringComparison.Ordinal))
                {
                    if (tab.IsPrivate)
                    {
                        throw new InvalidOperationException(
                            "Open Settings in a normal window to manage taskbar Favourites.");
                    }
                    if (owner.clearingBrowsingData)
                    {
                        throw new InvalidOperationException("Browsing data is being cleared.");
                    }
                    // This is the text after the prefix: for example,
                    // "lorrolix.settings.taskbar.up" gives "up".
                    string taskbarAction = type["lorrolix.settings.taskbar.".Length..];
                    if (taskbarAction is "add" or "edit")
                    {
                        // Add and edit need a dictionary value with a string title of at most 120
                        // characters and a string url of at most 2048 characters. Empty strings
                        // pass this check.
                        if (value is not IDictionary<string, object?> fields ||
                            !fields.TryGetValue("title", out object? titleValue) ||
                            titleValue is not string suppliedTitle ||
                            suppliedTitle.Length > 120 ||
                            !fields.TryGetValue("url", out object? urlValue) ||
                            urlValue is not string suppliedUrl ||
                            suppliedUrl.Length > 2048)
                        {
                            throw new ArgumentException(
                                "A website name and address are required.");
                        }
                        if (taskbarAction == "add")
                        {
                            owner.services.Taskbar.AddFavourite(suppliedTitle, suppliedUrl);
                        }
                        else
                        {
                            // A missing key is passed as an empty string here, and in remove,
                            // restore and move as well.
                            owner.services.Taskbar.EditFavourite(
                                key ?? string.Empty, suppliedTitle, suppliedUrl);
                        }
                    }
                    else if (taskbarAction == "recover")
                    {
                        if (LorrolixMessageBox.Show(owner,
                            "Reset unreadable taskbar data? Lorrolix will first keep an untouched backup, then reset taskbar history and Favourites. You may need to add your Favourites again.\n\nThe backup contains previous browsing metadata and is kept until you delete it yourself.",
                            "Recover Lorrolix taskbar data",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            // A null backup path means the data was readable and nothing was
                            // reset.
                            string? backupPath = owner.services.Taskbar.RecoverUnreadable();
                            notice = backupPath == null
                                ? "Taskbar data is readable again; your entries were kept."
                                : "Taskbar data reset. Backup saved to: " + backupPath;
                        }
                    }
                    else if (taskbarAction == "clear")
                    {
                        if (LorrolixMessageBox.Show(owner,
                            "Clear Most visited, Recently visited and Recently closed taskbar history? Your Favourites will be kept.",
                            "Lorrolix taskbar", MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            owner.services.Taskbar.ClearHistory();
                        }
                    }
                    else if (taskbarAction == "remove")
                    {
                        if (LorrolixMessageBox.Show(owner,
                            "Remove this website from taskbar Favourites?",
                            "Lorrolix taskbar", MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            owner.services.Taskbar.RemoveFavourite(key ?? string.Empty);
                        }
                    }
                    else if (taskbarAction == "restore")
                    {
                        owner.services.Taskbar.RestoreFavourite(key ?? string.Empty);
                    }
                    else
                    {
                        // Any action not matched above is treated as a move: "up" moves by -1, and
                        // every other suffix, such as "down", moves by +1.
                        owner.services.Taskbar.MoveFavourite(
                            key ?? string.Empty, taskbarAction == "up" ? -1 : 1);
                    }
                    // Reached only when the taskbar action did not throw. A cancelled dialog also
                    // clears the record error.
                    owner.taskbarRecordError = null;
                }
                else if (type.StartsWith("lorrolix.settings.logins.", StringComparison.Ordinal))
                {
                    if (tab.IsPrivate)
                    {
                        throw new InvalidOperationException(
                            "Open a normal Settings tab to manage saved logins.");
                    }
                    if (owner.clearingBrowsingData)
                    {
                        throw new InvalidOperationException("Browsing data is being cleared.");
                    }
                    if (type == "lorrolix.settings.logins.add")
                    {
                        owner.AddLoginManually();
                    }
                    else if (type == "lorrolix.settings.logins.import")
                    {
                        owner.OpenLoginImport(null);
                    }
                    else if (type == "lorrolix.settings.logins.clear")
                    {
                        if (LorrolixMessageBox.Show(owner,
                            "Delete all saved logins from this computer? This cannot be undone.",
                            "Lorrolix saved logins", MessageBoxButton.YesNo,
                            MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            owner.loginVault.Clear();
                        }
                    }
                    else
                    {
                        // The key must parse as a Guid in "N" format (32 hex digits, no hyphens)
                        // and match a summary Id by string equality. Anything else is reported as
                        // a login that no longer exists.
                        LoginSummary? selected = key != null && Guid.TryParseExact(key, "N", out _)
                            ? owner.loginVault.Summaries.FirstOrDefault(item => item.Id == key)
                            : null;
                        if (selected == null)
                        {
                            throw new ArgumentException(
                                "This saved login no longer exists.");
                        }
                        // Any login action other than update or open falls to the delete
                        // confirmation, whatever its suffix.
                        if (type == "lorrolix.settings.logins.update")
                        {
                            owner.EditSavedLogin(selected.Id);
                        }
                        else if (type == "lorrolix.settings.logins.open")
                        {
                            // Opens the login's origin in a new tab.
                            owner.AddTab(selected.Origin, true, false);
                        }
                        else if (LorrolixMessageBox.Show(owner,
                            "Delete the saved login for " + selected.Username + " at " +
                            selected.Origin + "?", "Lorrolix saved logins",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                            MessageBoxResult.Yes)
                        {
                            owner.loginVault.Remove(selected.Id);
                        }
                    }
                }
                else if (type.StartsWith("lorrolix.settings.history.", StringComparison.Ordinal))
                {
                    // A delayed request must not change the visible
                    // section's lock state after the user may have
                    // left Search History while it waited.
                    if (historyEpoch != tab.HistorySectionEpoch)
                    {
                        throw new InvalidOperationException(
                            "Search History has changed. Wait for the current view to connect.");
                    }
                    if (tab.IsPrivate)
                    {
                        throw new InvalidOperationException(
                            "Open a normal Settings tab to manage search history.");
                    }
                    if (owner.clearingBrowsingData)
                    {
                        throw new InvalidOperationException("Browsing data is being cleared.");
                    }
                    // The action is the text after the history prefix, for example "clear" or
                    // "remove".
                    string historyAction = type["lorrolix.settings.history.".Length..];
                    // Lock-management actions skip the unlock check below, since they are the
                    // actions that change the lock.
                    if (historyAction is "enable" or "unlock" or "change" or
                        "disable" or "lock" or "reset")
                    {
                        await owner.ManageHistoryLockAsync(tab, browser, historyAction);
                    }
                    else
                    {
                        // Any other history action is data access;
                        // refuse unless the history is unlocked.
                        if (!owner.CanViewSettingsHistory(tab))
                        {
                            throw new InvalidOperationException(
                                "Unlock Search History before viewing or changing saved searches.");
                        }
                        if (type == "lorrolix.settings.history.clear")
                        {
                            // Clearing also drops any stored search-history error.
                            owner.searchHistory.Clear();
                            owner.searchHistoryError = null;
                        }
                        else
                        {
                            // This uses the same "N"-format Guid lookup as saved logins, matched
                            // against history entry Ids.
                            SearchHistoryEntry? entry = key != null &&
                               Guid.TryParseExact(key, "N", out _)
                                ? owner.searchHistory.Entries.FirstOrDefault(item => item.Id == key)
                                : null;
                            if (entry == null)
                            {
                                throw new ArgumentException("This search is no longer in history.");
                            }
                            // Any action other than remove re-runs the search. If
                            // ResolveNavigation yields nothing, no tab opens, but the reply is
                            // still sent.
                            if (type == "lorrolix.settings.history.remove")
                            {
                                owner.searchHistory.Remove(entry.Id);
                            }
                            else if (owner.ResolveNavigation(entry.Query) is { } destination)
                            {
                                BrowserTab? opened = owner.AddTab(destination, true, false);
                                if (opened != null)
                                {
                                    // The query is remembered against the tab that was opened, but
                                    // only when AddTab returned one.
                                    owner.RememberSubmittedSearch(opened, entry.Query, false);
                                }
                            }
                        }
                    }
                }
                else if (type == "lorrolix.settings.clear")
                {
                    if (tab.IsPrivate)
                    {
                        throw new InvalidOperationException(
                            "Open normal Settings to clear saved profile data. Private tabs only hold temporary website data.");
                    }
                    // MessageBoxResult.No is the default result, so pressing Enter on the dialog
                    // cancels the clear.
                    bool requested = LorrolixMessageBox.Show(owner,
                        "Clear browsing data for profile “" + ProfilePaths.CurrentDisplayName + "”?\n\n" +
                        "This closes its open normal and private tabs, signs websites out, and removes website cookies/cache/storage, installed extensions and their data, search and taskbar history, site zoom levels, research trails, recovery snapshots, rescued drafts, AI Hunting chats, Watches and notification receipts.\n\n" +
                        "Bookmarks, saved logins, study sessions, page notes, workspaces, offline articles, permission choices, download rules, downloaded files and appearance settings are kept. Delete saved collections separately in their libraries. Other profiles are unaffected. This cannot be undone.",
                        "Clear Lorrolix profile data",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No,
                        MessageBoxOptions.None) == MessageBoxResult.Yes;
                    if (!requested)
                    {
                        // The cancel sends its own reply, with this notice and all data flags
                        // false, then returns so that the final reply is not sent as well.
                        owner.SendSettingsSnapshot(
                            tab, requestId, null, "Clear cancelled. No data changed.",
                            false, false, false, false, false);
                        return;
                    }
                    // FinishBrowsingPurge runs in the finally block, so the purge also ends when
                    // Chats.Clear or ClearBrowsingDataAsync throws. That exception then reaches
                    // the outer catch as the reply's error.
                    owner.application.BeginBrowsingPurge();
                    try
                    {
                        Chats.Clear();
                        notice = await owner.ClearBrowsingDataAsync(tab);
                    }
                    finally
                    {
                        owner.application.FinishBrowsingPurge();
                    }
                }
                else
                {
                    // This fallback branch is reached by "get" and by any unrecognised type. It
                    // reports a failed settings load if there was one.
                    Exception? loadError = owner.settings.LoadError;
                    if (loadError != null)
                    {
                        error = "Saved settings could not be loaded: " + loadError.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from every branch land here. A notice set before the throw, such as
                // the page notice on a "get", is still sent alongside the error.
                error = ex.Message;
            }
            // Each data flag is true for "get" or for its own prefix. For example,
            // "lorrolix.settings.logins.clear" sets only the second flag, while "get" sets all
            // five.
            owner.SendSettingsSnapshot(
                tab, requestId, error, notice,
                type == "lorrolix.settings.get" ||
                    type.StartsWith("lorrolix.settings.history.", StringComparison.Ordinal),
                type == "lorrolix.settings.get" ||
                    type.StartsWith("lorrolix.settings.logins.", StringComparison.Ordinal),
                type == "lorrolix.settings.get" ||
                    type.StartsWith("lorrolix.settings.taskbar.", StringComparison.Ordinal),
                type == "lorrolix.settings.get" ||
                    type.StartsWith("lorrolix.settings.profiles.", StringComparison.Ordinal),
                type == "lorrolix.settings.get" ||
                    type.StartsWith("lorrolix.settings.cards.", StringComparison.Ordinal));
            // The page notice has been delivered with this response.
            if (type == "lorrolix.settings.get" &&
                notice == owner.settingsPageNotice)
            {
                owner.settingsPageNotice = null;
            }
        }
    }
}
