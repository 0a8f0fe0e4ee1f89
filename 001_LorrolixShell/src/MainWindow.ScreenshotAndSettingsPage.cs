using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using CefSharp;
using CefSharp.DevTools.Page;
using CefSharp.Wpf.HwndHost;
using Application = System.Windows.Application;
using Effect = System.Windows.Media.Effects.Effect;
using Exception = System.Exception;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace Lorrolix.Shell
{
    public partial class MainWindow : Window, IPageNotesController
    {
        /// <summary>
        /// Because this is async void, callers cannot await it or see its result. screenshotBusy is
        /// set for the whole capture and cleared in finally on every path, including the early
        /// returns after an await.
        /// </summary>
        internal async void TakeScreenshot(bool fullPage)
        {
            if (!CanTakeScreenshot)
            {
                return;
            }

            // The active tab is copied into a local so every step after an await works on the same
            // tab, even if the user switches tabs while the capture runs.
            BrowserTab tab = activeTab;
            if (tab == null)
            {
                return;
            }

            CloseAllPopups();
            screenshotBusy = true;
            ChromiumWebBrowser source = tab.Browser;

            try
            {
                // The DevTools client stays open until the end of the using block, which is after
                // the screenshot window has been shown.
                using (var client = source.GetDevToolsClient())
                {
                    Viewport viewport = null;
                    bool cut = false;

                    // For a full-page capture the clip comes from the page's CSS content size,
                    // clamped to 1..8000 wide and 1..MaximumScreenshotHeight tall. Example:
                    // content 9500 wide becomes 8000 and sets cut; a width of 0 becomes 1. A
                    // viewport capture keeps viewport null.
                    if (fullPage)
                    {
                        // Reading the layout metrics is bounded by a three-second wait, and the
                        // capture itself by a twenty-second wait.
                        var metrics = await ObservedTasks.WaitObservedAsync(client.Page.GetLayoutMetricsAsync(), TimeSpan.FromSeconds(3));
                        double width = Math.Max(1, Math.Min(metrics.CssContentSize.Width, 8000));
                        double height = Math.Max(1, Math.Min(metrics.CssContentSize.Height, MaximumScreenshotHeight));
                        // cut compares the unclamped sizes, so a page exactly at a limit is not
                        // reported as cut.
                        cut = metrics.CssContentSize.Height > MaximumScreenshotHeight || metrics.CssContentSize.Width > 8000;
                        viewport = new Viewport { X = 0, Y = 0, Width = width, Height = height, Scale = 1 };
                    }

                    // Arguments are PNG format, no quality setting, the clip above, capture from
                    // the surface, and capture beyond the viewport only when fullPage is true.
                    CaptureScreenshotResponse response = await ObservedTasks.WaitObservedAsync(
                        client.Page.CaptureScreenshotAsync(CaptureScreenshotFormat.Png, null, viewport, true, fullPage),
                        TimeSpan.FromSeconds(20));

                    // The window may have closed, or the tab may have been removed, while the
                    // capture was awaited. In that case nothing is shown, and finally still clears
                    // the busy flag.
                    if (closed || !tabs.Contains(tab))
                    {
                        return;
                    }

                    byte[] bytes = response.Data;
                    // Decoding runs on the thread pool. OnLoad reads the whole stream before the
                    // MemoryStream is disposed, and Freeze lets the UI thread use the bitmap after
                    // it crosses threads.
                    BitmapSource image = await Task.Run(() =>
                    {
                        using (var stream = new MemoryStream(bytes, false))
                        {
                            var bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = stream;
                            bitmap.EndInit();
                            bitmap.Freeze();
                            return (BitmapSource)bitmap;
                        }
                    });

                    // closed is checked again because decoding added another await.
                    if (closed)
                    {
                        return;
                    }

                    var view = new ScreenshotWindow(this, image, tab.DisplayTitle);
                    view.Show();

                    // The clipping notice is shown over the new screenshot window rather than over
                    // the main window.
                    if (cut)
                    {
                        LorrolixMessageBox.Show(view, "This page is very long, so the screenshot stops at " +
                            MaximumScreenshotHeight.ToString("N0") + " pixels.",
                            "Lorrolix", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception exception)
                when (IsPageScriptFailure(exception) || exception is NotSupportedException || exception is FileFormatException)
            {
                // Only page-script failures, NotSupportedException and FileFormatException (for
                // example PNG data that cannot be decoded) become this message. Other exceptions
                // are not caught here. No dialog is shown once the window has closed.
                if (!closed)
                {
                    LorrolixMessageBox.Show(this, "Lorrolix couldn't take a screenshot of this page. Try again once it has finished loading.",
                        "Lorrolix", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            finally
            {
                // Runs after every exit, including the returns for a closed window or a removed
                // tab.
                screenshotBusy = false;
            }
        }

        /// <summary>
        /// Reads the application's flag on every access, so it never holds a stale value.
        /// </summary>
        private bool clearingBrowsingData { get { return application.IsClearingBrowsingData; } }

        static bool SameLocalPage(string address, string expectedAddress)
        {
            Uri actual;
            Uri expected;

            return Uri.TryCreate(address, UriKind.Absolute, out actual) && actual.IsFile
                && Uri.TryCreate(expectedAddress, UriKind.Absolute, out expected)
                && string.Equals(actual.Host, expected.Host, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actual.LocalPath, expected.LocalPath, StringComparison.OrdinalIgnoreCase);
        }

        bool IsSettingsPage(string address)
        {
            return SameLocalPage(address, settingsAddress);
        }

        string ResolveInternalAddress(string address)
        {
            if (string.Equals(address.TrimEnd('/'), "lorrolix://research", StringComparison.OrdinalIgnoreCase))
            {
                return ResearchAddress;
            }
            if (string.Equals(address.TrimEnd('/'), "lorrolix://hunting", StringComparison.OrdinalIgnoreCase))
            {
                return HuntingAddress;
            }
            if (string.Equals(address.TrimEnd('/'), "lorrolix://engines", StringComparison.OrdinalIgnoreCase))
            {
                return EnginesPageAddress;
            }
            if (string.Equals(address.TrimEnd('/'), "lorrolix://factcheck", StringComparison.OrdinalIgnoreCase))
            {
                return FactCheckPageAddress;
            }
            if (string.Equals(address.TrimEnd('/'), "lorrolix://settings", StringComparison.OrdinalIgnoreCase))
            {
                return settingsAddress;
            }
            if (string.Equals(address.TrimEnd('/'), "lorrolix://extensions", StringComparison.OrdinalIgnoreCase))
            {
                // The extensions entry points at Chromium's own extensions page rather than a
                // local file.
                return "chrome://extensions/";
            }
            if (string.Equals(address.TrimEnd('/'), "lorrolix://start", StringComparison.OrdinalIgnoreCase))
            {
                return startAddress;
            }
            return address;
        }

        string ResolveNavigation(string text)
        {
            string resolved = text.Trim();

            if (resolved.StartsWith("lorrolix://", StringComparison.OrdinalIgnoreCase))
            {
                string target = ResolveInternalAddress(resolved);

                return target == resolved ? null : target;
            }

            return NavigationRouter.Resolve(resolved, settings.Current.SearchEndpoint);
        }

        void OpenSettingsTab()
        {
            OpenSettingsTab(null);
        }

        /// <summary>
        /// Fixed list of section names that can be added as a URL fragment or passed to
        /// showSection. A null or unknown name falls to default and gives false.
        /// </summary>
        static bool IsSettingsSection(string section)
        {
            switch (section)
            {
                case "history":
                case "taskbar":
                case "updates":
                case "hunting":
                case "general":
                case "logins":
                case "shield":
                case "manage":
                case "performance":
                case "look":
                case "mods":
                case "profiles":
                case "payments":
                case "extensions":
                case "study":
                case "about":
                case "companion":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Does nothing while browsing data is being cleared. Otherwise it closes popups and leaves
        /// fullscreen, so the settings tab is visible when it is selected or created.
        /// </summary>
        void OpenSettingsTab(string section)
        {
            if (clearingBrowsingData)
            {
                return;
            }

            CloseAllPopups();

            if (isFullscreen)
            {
                ChangeFullscreen(false);
            }

            // Only a normal tab that is not burning, has no burn error, and is on the settings
            // page can be reused.
            BrowserTab settings = tabs.FirstOrDefault(t => !t.IsPrivate
                && !t.IsBurning
                && t.BurnError == null
                && IsSettingsPage(t.Address));

            // When a section is requested but the existing tab cannot take a script (no document
            // id, or scripts not allowed), it is dropped. A new tab then opens with the section as
            // a fragment.
            if (IsSettingsSection(section) && settings != null
                && (settings.SettingsDocumentId == null || !NativeRenderer.LorrolixCanRunScripts(settings.Browser)))
            {
                settings = null;
            }
            if (settings != null)
            {
                SelectTab(settings, false);

                // The injected script checks the page's own location again, so showSection only
                // runs if the tab is still on the settings page when the script executes. Both
                // values are inserted as JSON string literals.
                if (IsSettingsSection(section))
                {
                    string expected = JsonSerializer.Serialize(settingsAddress);
                    settings.Browser.ExecuteScriptAsync(
                        "(() => { const expected = new URL(" + expected + "); const current = new URL(location.href); " +
                        "if (current.protocol === expected.protocol && current.hostname.toLowerCase() === expected.hostname.toLowerCase() && " +
                        "decodeURIComponent(current.pathname).toLowerCase() === decodeURIComponent(expected.pathname).toLowerCase()) " +
                        "window.lorrolixSettings?.showSection(" + JsonSerializer.Serialize(section) + "); })();");
                }

                return;
            }

            // Example: section "look" opens settingsAddress + "#look". An unknown or null section
            // opens the plain address.
            AddTab(settingsAddress + (IsSettingsSection(section) ? "#" + section : string.Empty), true, false);
        }

        void OpenDashboardSettings(object sender, RoutedEventArgs e)
        {
            OpenSettingsTab();
        }

        /// <summary>
        /// Tools and updates messages are handed to their own handlers first. Every other type must
        /// match the profiles or cards prefix or the explicit list below; anything else is dropped
        /// silently.
        /// </summary>
        void ReceiveSettingsMessage(BrowserTab tab, ChromiumWebBrowser browser, string type,
            IDictionary<string, object> message)
        {
            if (type == "lorrolix.settings.tools.open")
            {
                ReceiveStudyToolsMessage(tab, browser, message);
                return;
            }
            if (type.StartsWith("lorrolix.settings.updates.", StringComparison.Ordinal))
            {
                ReceiveUpdatesMessage(tab, browser, type, message);
                return;
            }

            bool profile = type.StartsWith("lorrolix.settings.profiles.", StringComparison.Ordinal);
            bool card = type.StartsWith("lorrolix.settings.cards.", StringComparison.Ordinal);
            if (!profile && !card && type != "lorrolix.settings.get" && type != "lorrolix.settings.set"
                && type != "lorrolix.settings.clear" && type != "lorrolix.settings.reminders.open"
                && type != "lorrolix.settings.recovery.open" && type != "lorrolix.settings.history.clear"
                && type != "lorrolix.settings.history.remove" && type != "lorrolix.settings.history.unlock"
                && type != "lorrolix.settings.history.enable" && type != "lorrolix.settings.history.disable"
                && type != "lorrolix.settings.history.reset" && type != "lorrolix.settings.history.change"
                && type != "lorrolix.settings.taskbar.up" && type != "lorrolix.settings.taskbar.down"
                && type != "lorrolix.settings.taskbar.remove" && type != "lorrolix.settings.taskbar.edit"
                && type != "lorrolix.settings.taskbar.restore" && type != "lorrolix.settings.taskbar.clear"
                && type != "lorrolix.settings.taskbar.recover"
                && type != "lorrolix.settings.logins.open" && type != "lorrolix.settings.logins.add"
                && type != "lorrolix.settings.logins.update" && type != "lorrolix.settings.logins.remove"
                && type != "lorrolix.settings.logins.clear" && type != "lorrolix.settings.logins.import"
                && type != "lorrolix.settings.taskbar.add" && type != "lorrolix.settings.history.open"
                && type != "lorrolix.settings.shield.refresh"
                && type != "lorrolix.settings.homepage.open" && type != "lorrolix.settings.pagenotes.open"
                && type != "lorrolix.settings.pagenotes.clear"
                && type != "lorrolix.settings.customization.open"
                && type != "lorrolix.settings.mods.open" && type != "lorrolix.settings.calculator.open"
                && type != "lorrolix.settings.history.lock" && type != "lorrolix.settings.music.external"
                && type != "lorrolix.settings.study.clear" && type != "lorrolix.settings.history.section"
                && type != "lorrolix.settings.panels.open" && type != "lorrolix.settings.media.open"
                && type != "lorrolix.settings.study.open"
                && type != "lorrolix.settings.extensions.install" && type != "lorrolix.settings.extensions.manage"
                && type != "lorrolix.settings.extensions.store")
            {
                return;
            }

            // documentId and requestId must both be present. A value that is not a string becomes
            // null through "as" and is rejected by the length check that follows.
            object documentIdObject;
            object requestIdObject;
            if (!message.TryGetValue("documentId", out documentIdObject))
            {
                return;
            }

            string documentId = documentIdObject as string;
            if (!message.TryGetValue("requestId", out requestIdObject))
            {
                return;
            }

            string requestId = requestIdObject as string;
            object keyValue;
            string key = message.TryGetValue("key", out keyValue) ? keyValue as string : null;
            // Limits are 1..80 characters for documentId and 1..64 for requestId. key is optional
            // and may stay null.
            if (documentId == null || documentId.Length == 0 || documentId.Length > 80
                || requestId == null || requestId.Length == 0 || requestId.Length > 64)
            {
                return;
            }

            // The current notes page for the tab's session is read here, before queueing, and
            // passed along with the other values.
            var notesSourcePage = services.Documents.CurrentPage(tab.Session.SessionId);
            object valueObject;
            object epochObject;
            object value = message.TryGetValue("value", out valueObject) ? valueObject : null;
            long? historyEpoch = ReadHistoryEpoch(message.TryGetValue("historyEpoch", out epochObject)
                ? epochObject : null);
            // The get message and every history message need a historyEpoch. If ReadHistoryEpoch
            // yields null, the message is ignored.
            if ((type == "lorrolix.settings.get" || type.StartsWith("lorrolix.settings.history.", StringComparison.Ordinal))
                && historyEpoch == null)
                return;
            // All further handling runs on the UI thread through QueueUi, in ApplySettingsMessage.
            QueueUi(() => ApplySettingsMessage(tab, browser, type, documentId, requestId, key, notesSourcePage,
                value, historyEpoch));
        }

        /// <summary>
        /// Returns without sending unless the tab has a SettingsDocumentId, its browser is still
        /// current, it shows the settings page, and scripts can run. requestId defaults to an empty
        /// string, and each include flag adds one optional list to the payload.
        /// </summary>
        void SendSettingsSnapshot(BrowserTab tab, string requestId = "", string error = null, string notice = null,
            bool includeHistory = false, bool includeLogins = false, bool includeTaskbar = false,
            bool includeProfiles = false, bool includeCards = false)
        {
            string documentId = tab.SettingsDocumentId;
            if (documentId == null || !IsCurrentBrowser(tab, tab.Browser) || !IsSettingsPage(tab.Browser.Address)
                || !NativeRenderer.LorrolixCanRunScripts(tab.Browser))
            {
                return;
            }

            BrowserPreferences preferences = settings.Current;
            bool viewHistory = CanViewSettingsHistory(tab);
            // Three cases: history not viewable sends an empty array, viewable but not requested
            // sends null, and viewable and requested sends the saved entries.
            IEnumerable<SearchHistoryEntry> historyEntries = !viewHistory ? Enumerable.Empty<SearchHistoryEntry>()
                : includeHistory ? searchHistory.Entries : null;
            // Favourites: not requested sends null, a private tab sends an empty array, and
            // otherwise the taskbar store's list is sent.
            IEnumerable<TaskbarFavourite> favouriteEntries = !includeTaskbar ? null
                : tab.IsPrivate ? Enumerable.Empty<TaskbarFavourite>() : services.Taskbar.Favourites;
            // Private tabs get null for hunting, logins, profiles and cards, plus fixed
            // explanatory error strings. History errors are reported only when history is
            // viewable, taking the load error, then the save error, then searchHistoryError.
            // Totals() is called once for each of the three totals fields.
            string payload = JsonSerializer.Serialize(new
            {
                documentId = documentId,
                requestId = requestId,
                preferences = new
                {
                    preferences.StartupBehavior, preferences.UiLanguage, preferences.SearchEndpoint,
                    preferences.SearchSuggestionsEnabled,
                    preferences.ClockFont, preferences.QuickbarPosition, preferences.BackgroundDim,
                    preferences.ShieldAggressiveness, preferences.HibernationMinutes,
                    preferences.TabMemoryLimitMb, preferences.PerformanceMode, preferences.ReduceMotion,
                    preferences.AskToSaveLogins,
                    preferences.AskToSaveCards,
                    preferences.ShowTaskbarHistory, preferences.ThemePreset, preferences.UiContrast,
                    preferences.BookmarksBarMode, preferences.ShowHomeLogo, preferences.ShowHomeClock,
                    preferences.ShowHomeShortcuts, preferences.ShowHomeBlockedCount,
                    preferences.AutoHomeShortcuts, preferences.ToolbarOrder,
                    preferences.ToolbarHiddenItems, preferences.ShowTabPreviews,
                    preferences.DownloadRingColor, preferences.DownloadNotifications,
                    preferences.WatchNotifications,
                    preferences.BrowserLayout, preferences.CenteredAddressBar,
                    preferences.MinimalUrl, preferences.AddressLoadingProgress,
                    preferences.FramelessMode, preferences.RoundedWebFrame, preferences.SidePeek,
                    preferences.FollowWindowsTheme, preferences.ChromeTint, preferences.TabSize,
                    preferences.ScrollingTabs, preferences.FloatingAddressBar, preferences.AiHunting,
                    preferences.HomeSky, preferences.DayNight, preferences.Companion,
                    preferences.CompanionVoice, preferences.CompanionSize, preferences.CompanionFurs,
                    preferences.HomeWeather, preferences.WeatherPlace, preferences.PrivateAudioEnabled,
                    preferences.PrivateAudioMuted, preferences.PrivateAudioVolume,
                    preferences.MusicWidgetEnabled, preferences.MusicPlayerSource,
                    preferences.MusicPlayerCustomUrl,
                    preferences.VideoBrowser,
                    defaultProtectionEnabled = protection.IsEnabled
                },
                hunting = tab.IsPrivate ? null : new
                {
                    connected = Hunting.AnyConnected,
                    agent = AiHunting.NameOf(Hunting.Default),
                    level = Hunting.Level,
                    agents = Hunting.Providers().Where(item => item.Connected)
                        .Select(item => new { item.Id, item.Name, item.Kind, item.Model,
                            isDefault = item.Id == Hunting.Default }).ToArray()
                },
                darkTheme = preferences.DarkTheme,
                newTags = NewTags.Unseen(settings),
                version = ReleaseInfo.DisplayVersion,
                privateSoundSelected = preferences.PrivateAmbientTrack.Length > 0,
                shieldEngineStatus = protection.Engine.StatusText,
                shieldEngineReady = protection.Engine.IsReady,
                history = historyEntries?.Select(entry => new { entry.Id, entry.Query, entry.SearchedAt }).ToArray(),
                historyAllowed = viewHistory,
                historyEpoch = tab.HistorySectionEpoch,
                historyAccessRevision = tab.HistoryAccessRevision,
                historyLockEnabled = services.HistoryLock.IsEnabled,
                historyLockManageAllowed = !tab.IsPrivate,
                historyLockError = services.HistoryLock.LoadError,
                historyError = tab.IsPrivate ? "Private tabs do not show saved search history."
                    : viewHistory ? (searchHistory.LoadError?.Message ?? searchHistory.SaveError?.Message ?? searchHistoryError) : null,
                logins = includeLogins && !tab.IsPrivate ? loginVault.Summaries : null,
                loginsAllowed = !tab.IsPrivate,
                loginsError = tab.IsPrivate ? "Open a normal Settings tab to manage saved logins." : loginVault.LoadError,
                favourites = favouriteEntries?.Select(entry => new { entry.Id, entry.Title, entry.Url,
                    hidden = services.Taskbar.IsHidden(entry.Url) }).ToArray(),
                taskbarAllowed = !tab.IsPrivate,
                taskbarNeedsRecovery = !tab.IsPrivate && services.Taskbar.LoadError != null,
                taskbarError = tab.IsPrivate
                    ? "Open Settings in a normal window to manage Favourites."
                    : services.Taskbar.LoadError ?? services.Taskbar.SaveError ?? taskbarRecordError,
                taskbarStatus = application.Taskbar?.LastError,
                profiles = includeProfiles && !tab.IsPrivate ? ProfilesForSettings(documentId) : null,
                cards = includeCards && !tab.IsPrivate ? CardsForSettings() : null,
                shieldTotals = new
                {
                    today = protection.Stats.Totals().Item1,
                    week = protection.Stats.Totals().Item2,
                    all = protection.Stats.Totals().Item3,
                    days = protection.Stats.LastDays(7)
                },
                wordmarkPicture = ModsMediaStore.Resolve(preferences.Customization?.WordmarkPicture ?? "")?.AbsoluteUri,
                notificationStatus = WindowsNotificationAdapter.LastError,
                error = error,
                notice = notice
            }, BridgeJson);
            // The payload JSON is inserted directly as a JavaScript object literal. As in
            // OpenSettingsTab, receive is called only if the page's location still matches the
            // settings address.
            string script = "(() => { const expected = new URL(" + JsonSerializer.Serialize(settingsAddress) + "); " +
                "const current = new URL(location.href); if (current.protocol === expected.protocol && " +
                "current.hostname.toLowerCase() === expected.hostname.toLowerCase() && " +
                "decodeURIComponent(current.pathname).toLowerCase() === decodeURIComponent(expected.pathname).toLowerCase()) " +
                "window.lorrolixSettings?.receive(" + payload + "); })();";
            CefSharp.WebBrowserExtensions.ExecuteScriptAsync(tab.Browser, script);
        }

        /// <summary>
        /// When called off the UI thread, it requeues itself there and returns. publishLook,
        /// returned by BeginLookChange, is called last, after every tab and view has been updated.
        /// </summary>
        void ApplyNativePreferences()
        {
            if (!Dispatcher.CheckAccess())
            {
                QueueUi(ApplyNativePreferences);
                return;
            }
            if (closed) return;
            Action publishLook = BeginLookChange();
            ApplyLanguagePreference();
            ApplyAppearancePreferences();
            ApplyShellPresentation();
            ApplyBrowserLayout(false);
            ApplyModsPreferences();
            ApplyModsVisuals();
            ApplyMusicWidgetPreferences();
            RefreshShortcutFolders();
            RefreshExtensionPins();
            // Existing tab previews are cleared as soon as previews are turned off.
            if (!settings.Current.ShowTabPreviews) ClearTabPreviews();
            UpdateAddressText(false);
            // Pending suggestion requests are cancelled in case online suggestions were turned
            // off. The address popup refreshes only while it is open during editing.
            CancelSearchCompletions(!OnlineSearchSuggestionsEnabled);
            CancelHomepageSuggestions(null, !OnlineSearchSuggestionsEnabled);
            if (addressEditing && AddressSuggestionsPopup.IsOpen) QueueAddressSuggestionsRefresh();
            // Strict blocking is on only when the value is exactly "strict".
            protection.StrictBlocking = settings.Current.ShieldAggressiveness == "strict";
            // Each tab gets dashboard appearance and a snapshot; SendSettingsSnapshot itself skips
            // tabs that are not settings pages. The login capture flag and observer are set only
            // where logins are allowed and scripts can run.
            foreach (BrowserTab tab in tabs)
            {
                ApplyDashboardAppearance(tab);
                if (CanUseLogins(tab, tab.Browser)
                    && NativeRenderer.LorrolixCanRunScripts(tab.Browser))
                {
                    tab.Browser.ExecuteScriptAsync("window.lorrolixLoginCaptureEnabled=" +
                        (settings.Current.AskToSaveLogins ? "true" : "false") + ";");
                    InstallLoginObserver(tab, tab.Browser, tab.Browser.Address);
                }
                SendSettingsSnapshot(tab);
            }
            ApplyTabOptions();
            UpdateSidePeekWatch();
            UpdateCompanion();
            RefreshHuntingViews();
            publishLook();
        }

        /// <summary>
        /// The private start page takes a separate path. Otherwise only a current browser on the
        /// normal start page is updated.
        /// </summary>
        void ApplyDashboardAppearance(BrowserTab tab, bool preview = false)
        {
            if (IsPrivateStartPage(tab.Browser.Address))
            {
                ApplyPrivateHomepagePreferences(tab);
                return;
            }
            if (!IsCurrentBrowser(tab, tab.Browser) || !IsNormalStartPage(tab.Browser.Address)) return;
            BrowserPreferences preferences = AppearancePreferences;
            // Clock font, quickbar position and background dim are sent as null until preferences
            // have been saved. Weather is sent only when enabled with a non-empty place. Top sites
            // are empty in a private window or when automatic shortcuts are off.
            string script = "window.lorrolixDashboard?.updatePreferences(" + JsonSerializer.Serialize(new
            {
                clockFont = settings.HasSavedPreferences ? preferences.ClockFont : null,
                quickbarPosition = settings.HasSavedPreferences ? preferences.QuickbarPosition : null,
                backgroundDim = settings.HasSavedPreferences ? (double?)preferences.BackgroundDim : null,
                themePreset = preferences.ThemePreset, uiContrast = preferences.UiContrast,
                showHomeLogo = preferences.ShowHomeLogo, showHomeClock = preferences.ShowHomeClock,
                showHomeShortcuts = preferences.ShowHomeShortcuts, showHomeBlockedCount = preferences.ShowHomeBlockedCount,
                version = ReleaseInfo.DisplayVersion, testerBuild = AppEdition.IsSeparate, preview,
                reduceMotion = preferences.ReduceMotion, composition = preferences.Appearance,
                mods = BuildModsDashboardPayload(), homeSky = preferences.HomeSky, dayNight = preferences.DayNight,
                weather = preferences.HomeWeather && preferences.WeatherPlace.Length > 0 ? HomeWeather.Latest : null,
                searchEndpoint = preferences.SearchEndpoint,
                searchProvider = NavigationRouter.SearchProviderName(preferences.SearchEndpoint),
                autoShortcuts = preferences.AutoHomeShortcuts,
                topSites = preferences.AutoHomeShortcuts && !IsPrivateWindow
                    ? HomeTopSites() : Array.Empty<object>()
            }, BridgeJson) + ");";
            ExecuteDashboardScript(tab, script);
            // The tab being used for mods editing does not get the saved mods visuals pushed to
            // it.
            if (tab != modsEditTab) PublishSavedModsVisuals(tab);
            // The weather refresh is started without being awaited, so the dashboard update above
            // goes out first.
            if (preferences.HomeWeather && preferences.WeatherPlace.Length > 0 && !IsPrivateWindow)
                RefreshHomeWeatherAsync(preferences.WeatherPlace);
        }

        /// <summary>
        /// Returns up to 16 most-visited non-internal sites, each with its cached icon as a data
        /// URI or null. Storage, invalid-operation and URI failures give an empty array, so the
        /// start page still loads.
        /// </summary>
        object[] HomeTopSites()
        {
            try
            {
                return services.Taskbar.MostVisited()
                    .Where(site => !FaviconService.IsInternalAddress(site.Url)).Take(16)
                    .Select(site => (object)new { url = site.Url, title = site.Title,
                        icon = IconDataUri(services.Favicons.GetCached(site.Url, false)) })
                    .ToArray();
            }
            catch (Exception exception) when (TaskbarStore.IsStorageFailure(exception)
                || exception is InvalidOperationException || exception is UriFormatException)
            {
                return Array.Empty<object>();
            }
        }

        /// <summary>
        /// Returns null for anything that is not a bitmap and for the shared globe and app icons.
        /// The icon is re-encoded as PNG and embedded only if it is under 40000 bytes; a
        /// 39,999-byte PNG is embedded, a 40,000-byte one gives null.
        /// </summary>
        private static string IconDataUri(ImageSource image)
        {
            BitmapSource bitmap = image as BitmapSource;
            if (bitmap == null || ReferenceEquals(image, FaviconService.GlobeIcon)
                || ReferenceEquals(image, FaviconService.LorrolixIcon))
            {
                return null;
            }
            try
            {
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bitmap));
                using (var memory = new MemoryStream())
                {
                    png.Save(memory);
                    return memory.Length < 40000
                        ? "data:image/png;base64," + Convert.ToBase64String(memory.ToArray())
                        : null;
                }
            }
            catch (Exception exception) when (exception is NotSupportedException
                || exception is InvalidOperationException || exception is ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The previous reading is saved before the await. Nothing is sent if the window closed,
        /// the read gave null, the reading is the same object, or the weather setting or place
        /// changed while the request was running.
        /// </summary>
        async Task RefreshHomeWeatherAsync(string place)
        {
            HomeWeather.Reading previous = HomeWeather.Latest;
            HomeWeather.Reading reading = await HomeWeather.ReadAsync(place);
            if (closed || reading == null || reading == previous
                || !settings.Current.HomeWeather || settings.Current.WeatherPlace != place)
                return;
            // Only sky, day/night and weather are sent, so other dashboard preferences are left as
            // they are.
            string script = "window.lorrolixDashboard?.updatePreferences(" + JsonSerializer.Serialize(new
            {
                homeSky = settings.Current.HomeSky,
                dayNight = settings.Current.DayNight,
                weather = reading
            }, BridgeJson) + ");";
            foreach (BrowserTab tab in tabs.Where(tab => IsCurrentBrowser(tab, tab.Browser) && IsNormalStartPage(tab.Browser.Address)))
                ExecuteDashboardScript(tab, script);
        }
    }
}
