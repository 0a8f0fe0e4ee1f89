/*
 * Tears down a browser window when it closes: it stops drags and media, disposes each panel and
 * tool, and unhooks its handlers from shared services. It records and remembers the open tabs,
 * saves the session and the study notes, then disposes each tab's browser and starts releasing its
 * session. A private window also drops its downloads and tab icons. If it was the last private
 * window, a notice opens on another visible window.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    protected override void OnClosed(EventArgs e)
    {
        CancelTabDrag();
        DisposeProfileSwitcher();
        DisposeEverydayTools();
        ClosePhoneHandoff(null);
        DisposeUpdatesViews();
        DisposeWatches();
        DisposeShortcutMedia();
        DisposeBrowserTools();
        DisposePerformancePanel();
        duplicateReview?.Close();
        // From here on ShowPlayerNotice does nothing, and this window is skipped when a
        // replacement window is picked below.
        closed = true;
        StopYoutube();
        EndModsEditor();
        DisposeModsVisuals();
        ClearTabPreviews();
        RecordTaskbarClosed(tabs);
        // Tabs are remembered here while their browsers still exist, since the loop further down
        // disposes them.
        foreach (BrowserTab tab in tabs)
        {
            RememberClosedTab(tab);
        }
        DisposePageTools();
        // Each handler is removed so the shared stores stop calling into this closed window.
        protection.StateChanged -= QueueProtectionUpdate;
        protection.Engine.StatusChanged -= QueueShieldEngineStatus;
        settings.Changed -= ApplyNativePreferences;
        searchHistory.Changed -= SearchHistoryChanged;
        services.Favicons.Changed -= SuggestionIconsChanged;
        loginVault.Changed -= LoginsChanged;
        services.HistoryLock.Changed -= HistoryLockChanged;
        DisposeResearchTrails();
        DisposePageNotes();
        services.Taskbar.Changed -= TaskbarStoreChanged;
        DisposeSharedUserData();
        hibernationTimer.Stop();
        // The snapshot is taken while tabs is still filled and before any tab browser is disposed.
        SaveSessionSnapshot();
        DisposeToolbarPopups();
        CancelSearchCompletions();
        searchSuggestions.Dispose();
        CancelShortcutIconRequests();
        CancelHomepageSuggestions();
        DisposeDownloadsPanel();
        DisposeAppearance();
        DisposeTabSearch();
        DisposePaletteAndLibrary();
        DisposeDefaultSpeedMaintenance();
        DisposeBrowserUpdates();
        DisposeProfileExperience();
        DisposeReadingLibrary();
        DisposeWorkspaces();
        activeTab = null;
        AddressBar.ClearValue(TextBox.TextProperty);
        Button backButton = BackButton;
        Button forwardButton = ForwardButton;
        Button reloadButton = ReloadButton;
        reloadButton.Command = null;
        forwardButton.Command = backButton.Command = null;
        try
        {
            // If writing fails, the user sees the error, but closing still goes on.
            ShellUserData.WriteNotes(services.Notes);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LorrolixMessageBox.Show("Your study notes could not be saved. " + error.Message,
                "Lorrolix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        foreach (BrowserTab tab in tabs)
        {
            tab.ReaderArticle = null;
            tab.ReaderToken = null;
            DisposeTabBrowser(tab);
            // The release task is stored by session and is not awaited here.
            closingSessions[tab.Session] = ReleaseClosedSessionAsync(tab);
        }
        // Copying the values first lets an action change the dictionary without breaking this
        // loop.
        foreach (Action dispose in pendingBrowserDisposals.Values.ToArray()) dispose();
        // A private window's downloads and its tabs' icons are forgotten with it.
        if (IsPrivateWindow)
        {
            services.Downloads.ForgetPrivateScope(downloadWindowScope);
            foreach (BrowserTab tab in tabs) services.Favicons.ForgetPrivateScope(tab.Session.SessionId);
        }
        application.BrowserWindowClosed(this);
        // Closing one of two private windows skips this block, and only the last one shows the
        // notice.
        if (IsPrivateWindow && !application.BrowserWindows.Any(window =>
            window != this && window.IsPrivateWindow))
        {
            MainWindow? replacement = application.BrowserWindows.FirstOrDefault(window =>
                window != this && !window.closed && window.IsVisible &&
                window.WindowState != WindowState.Minimized);
            if (replacement is not null)
            {
                try
                {
                    new FireOutWindow(replacement,
                        Math.Max(1, tabs.Count + privateTabsClosed)).Show();
                }
                catch (InvalidOperationException) { }
            }
        }
        // Runs even when the notice failed, because InvalidOperationException is caught above.
        base.OnClosed(e);
    }
    private void ShowPlayerNotice(string heading, string message)
    {
        if (closed) return;
        try { new PlayerNoticeWindow(this, heading,
            string.IsNullOrWhiteSpace(message) ? "Something went wrong. Try again." : message)
                .ShowDialog(); }
        catch (Exception error) { CrashLog.Write(
            "Player notice could not be shown", error); }
    }
}
