/*
 * Assembles the main app menu out of rows, submenus, separators, drawn icons, a bookmarks submenu
 * that fills itself on first open, and an inline zoom row, and runs the automatic update
 * machinery. The menu is rebuilt on every ShowAppMenu call, and customization entries are disabled
 * or left empty when the window or the active tab is private. The update backend, coordinator and
 * cancellation source are static, so every window shares them. StartBrowserUpdates adds this
 * window as an owner and creates those objects together with a six-hour timer only if they do not
 * exist yet. DisposeBrowserUpdates removes the window again and tears everything down once no
 * owner is left.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.Windows.Shapes.Path;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    private void AddAppearancePresetMenu(ItemsControl menu)
    {
        var presets = new MenuItem { Header = "Lorrolix Mods / saved presets" };
        // Presets are unavailable in a private window or while the active tab is private.
        presets.IsEnabled = !IsPrivateWindow && activeTab?.IsPrivate != true;
        presets.Click += (_, _) => OpenLiveModsEditor();
        menu.Items.Add(presets);
    }

    private void OpenAppearanceEditor()
    {
        OpenLiveModsEditor();
    }

    private void OpenAppMenu(object sender, RoutedEventArgs e) => ShowAppMenu();
    private void ShowAppMenu()
    {
        var menu = new ContextMenu { Style = (Style)FindResource("AppMenuStyle") };
        // The latest menu is kept in appMenu, and closing it clears the toolbarFlyoutOpen flag.
        appMenu = menu;
        menu.Closed += (_, _) => toolbarFlyoutOpen = false;
        bool canCustomize = !IsPrivateWindow && activeTab?.IsPrivate != true;
        menu.Items.Add(CreateToolsTrayItem(canCustomize));
        Separate(menu);
        Row(menu, "New tab", "newtab", "Ctrl+T", NewTab);
        Row(menu, "New window", "window", "Ctrl+N", () => NewWindowRequested?.Invoke(false));
        Row(menu, "New private window", "private", "Ctrl+Shift+N", () => NewWindowRequested?.Invoke(true));
        Separate(menu);
        Row(menu, "Command palette", "palette", "Ctrl+K", OpenCommandPalette);
        // For this row the gesture column carries a "New" badge instead of a shortcut, and the
        // header text reflects whether the setting is on.
        Row(menu, settings.Current.AiHunting ? "AI Hunting" : "AI Hunting (off)", "@HuntingGlyph", NewTags.IsNew(settings, "hunting") ? UiText.T("New") : "", OpenAiHunting, canCustomize);

        Row(menu, "History and library", "@HistoryGlyph", "Ctrl+Shift+L",
            OpenUnifiedLibrary, CanSearchProfileLibrary);
        // The bookmarks list is not built here; it fills in on first open, which keeps opening the
        // app menu cheap.
        menu.Items.Add(BookmarksSubmenu());
        Row(menu, "Downloads", "@DownloadGlyph", "Ctrl+J", () => services.Downloads.ShowPanel());
        Row(menu, "Saved logins", "@KeyGlyph", "", () => OpenSettingsTab("logins"));
        Row(menu, "Extensions", "@ExtensionsGlyph", "", ShowExtensions);
        Separate(menu);
        menu.Items.Add(MenuPanel(BuildZoomRow()));
        Separate(menu);
        Row(menu, "Find in page", "find", "Ctrl+F", ShowFind);
        Sub(menu, "Page tools", "screenshot", page =>
        {
            Row(page, "View source", "source", UiText.T("Latest HTML"), ShowSourcePanel);
            Row(page, "Take screenshot", "screenshot", "", () => TakeScreenshot(false));
            Row(page, "Capture with Lorrolix Extreme…", "extreme", "", OpenScreenshotStudio);
            AddAppearancePresetMenu(page);
            Row(page, "Developer tools", "code", "F12", OpenPageInspect);
            Row(page, "Edit page…", "edit-page", "", ShowEditPage);
            Row(page, "Validate AI fix", "", "", ValidateAiFix);
            Separate(page);
            Row(page, "Create QR code…", "add", "", ShowQrComposer);
            Row(page, "Copy link as QR code", "share", "", CopyUrl);
        });
        Sub(menu, "Study and research", "study", study =>
        {
            Row(study, "Grammar and style check", "", "", ShowLanguageTool);
            Row(study, UiText.T("Search thesaurus / synonyms…"), "support", "", ShowThesaurus);
            Row(study, "OCR clipboard screenshot", "screenshot", "", OcrClipboard);
            Row(study, "Find SFW/NSFW ranges", "support", "", ShowSfwNsfw);
            Row(study, "AI page summary", "@AiGlyph", "", ShowAiSummary);
            Row(study, "Quiz from page", "", "", ShowQuiz);
            Separate(study);
            Row(study, "Clear study and page records…", "clear",
                "", ClearStudyData);
        });
        Sub(menu, "Tabs and workspaces", "tabs", tabs =>
        {
            Sub(tabs, "Workspaces", "", WorkspaceMenu);
            // The tab menu's copy: a private tab's copy stays private, and a vertical tab keeps its place.
            Row(tabs, "Duplicate this tab", "", "", () => { if (activeTab != null) DuplicateTab(activeTab); });
            Row(tabs, "Reload apps / frames", "reload", "", ReloadAppsAndFrames);
            Row(tabs, "Open last closed tab", "reopen", "Ctrl+Shift+T", ReopenLastClosedTab);
        });
        Sub(menu, "More tools", "tools", MoreToolsMenu);
        Separate(menu);
        Sub(menu, "Customize", "brush", customize =>
        {
            // In a private context the Customize submenu is still added, but with no items.
            if (!canCustomize)
            {
                return;
            }

            Row(customize, settings.Current.ReaderMode ? "Reader view" : "Reader view (off)",
                "@ReaderGlyph", "Ctrl+Shift+R", ToggleReaderMode);
            Row(customize, settings.Current.ParserMode ? "Robust parsers (JSON / XML fix)" : "Robust parsers (off)",
                "@JsonGlyph", "", SetParserMode);
            Row(customize, settings.Current.ProtectCookies ? "Cookie protection" : "Cookie protection (off)",
                "@ShieldGlyph", "", SetCookieProtection);
            Row(customize, settings.Current.PortAuthorityProtection ? "Port Authority" : "Port Authority (off)",
                "@PortAuthorityGlyph", "", TogglePortAuthority);
            Row(customize, settings.Current.IncognitoKeyboard ? "Incognito keyboard" : "Incognito keyboard (off)",
                "@IncognitoKeyboardGlyph", "", ToggleIncognitoKeyboard);
            Row(customize, settings.Current.PermissionsMode ? "Permission middleman" : "Permission middleman (off)",
                "@PermissionsGlyph", "", SetPermissionsMode);
            Row(customize, settings.Current.FilterDownloads ? "Block unsafe downloads" : "Block unsafe downloads (off)",
                "@DownloadGlyph", "", SetDownloadFilter);
            Row(customize, settings.Current.LevitationMode ? "Levitation mode" : "Levitation mode (off)",
                "@LevitationGlyph", "", SetLevitationMode);
            Row(customize, settings.Current.FileManagerMode ? "Local file browser" : "Local file browser (off)",
                "@FolderGlyph", "", SetFileManagerMode);
            // Any color mode other than light or dark is shown as system.
            Row(customize, settings.Current.ColorMode switch {"light"=>"Mode: light","dark"=>"Mode: dark",_=>"Mode: system"}, "@ColorModeGlyph", "", CycleColorMode);
            Row(customize, "Smart page dimming / burin blindness", "@AccessibilityGlyph", "", ShowPageColors);
            Row(customize, "Choose theme color", "brush", "", ShowAppearance);
            Row(customize, "Lorrolix Mods editor / presets", "code", "", OpenLiveModsEditor);
            Row(customize, settings.Current.VibeUi ? "Vibe UI shader background" : "Vibe UI shader background (off)",
                "@VibeUiGlyph", "", SetVibeUi);
            Row(customize, settings.Current.PommeUiMouseTrail ? "Pomme-UI mouse trail" : "Pomme-UI mouse trail (off)",
                "@PommeUiGlyph", "", () =>
                {
                    // The setting is toggled on a copied record through settings.Update, and the
                    // profile marker is refreshed right after.
                    settings.Update(s => s with { PommeUiMouseTrail = !s.PommeUiMouseTrail });
                    UpdateProfileMarker();
                });
            Separate(customize);
            Row(customize, "Assign this page to…", "list", "F2", ShowListPicker);
            Row(customize, "Move to category group…", "search", "", ShowCategoryPicker);
            Row(customize, "Add to dashboard / feeds", "add", "", ShowDashboardPicker);
            Row(customize, "Bookmark icon overrides…", "edit", "", ShowIconManager);
        });
        Row(menu, "Profiles (" + ProfilePaths.CurrentDisplayName + ")", "profile", "", OpenProfilesManager);
        Sub(menu, "Updates", "update", updates =>
        {
            Row(updates, "Check now", "update", "", () => RunBrowserUpdates((coordinator, token) => coordinator.CheckAsync(token)));
            Row(updates, "Open NorraRia", "window", "", OpenBrowserUpdates);
            Row(updates, "Restart to install", "reload", "", () => RunBrowserUpdates((coordinator, token) => coordinator.RestartAsync(token)));
        });
        // Recovery is offered only while a pending session record exists.
        if (services.Recovery.ReadPending() != null)
        {
            Row(menu, "Recover previous session…", "recover", "", OpenRecoveryWindow);
        }

        // The retry row appears only after a failed attempt to clear browsing data.
        if (profileClearFailed)
        {
            Row(menu, "Retry clearing browsing data", "reopen", "",
                () => StartClearBrowsingData(false));
        }

        Row(menu, "Settings", "@SettingsGlyph", "", OpenSettingsTab);
        Separate(menu);
        Row(menu, "Exit", "exit", "", Close);
        // Right-aligns the menu under the button, 8 pixels below it. For example, a 40-pixel
        // button and a 300-pixel menu give an x offset of 40 - 300 = -260.
        OpenMenu(MenuButton, menu,
            (popupSize, _, _) => new[] { new CustomPopupPlacement(
                new Point(MenuButton.ActualWidth - popupSize.Width, MenuButton.ActualHeight + 8),
                PopupPrimaryAxis.Horizontal) });
    }

    /// <summary>
    /// Every row is a styled MenuItem whose gesture text sits at the right and whose click simply
    /// invokes the action; rows are enabled unless told otherwise.
    /// </summary>
    private MenuItem Row(ItemsControl parent, string header, string icon, string gesture,
        Action action, bool enabled = true)
    {
        var item = new MenuItem { Header = header };
        item.InputGestureText = gesture;
        item.IsEnabled = enabled;
        item.Style = (Style)FindResource("AppMenuItemStyle");
        item.Icon = MenuIcon(icon);
        item.Click += (_, _) => action();
        parent.Items.Add(item);
        return item;
    }
    /// <summary>
    /// The build callback runs immediately, before the item is attached, so submenu contents are
    /// created together with the rest of the menu.
    /// </summary>
    private MenuItem Sub(ItemsControl parent, string header, string icon, Action<MenuItem> build)
    {
        var item = new MenuItem { Header = header };
        item.Style = (Style)FindResource("AppMenuItemStyle");
        item.Icon = MenuIcon(icon);
        build(item);
        parent.Items.Add(item);
        return item;
    }
    private void Separate(ItemsControl parent)
    {
        parent.Items.Add(new Separator { Style = (Style)FindResource("AppMenuSeparatorStyle") });
    }

    private MenuItem MenuPanel(FrameworkElement content)
    {
        var item = new MenuItem { Header = content };
        item.Style = (Style)FindResource("AppMenuPanelStyle");
        return item;
    }

    /// <summary>
    /// An icon name starting with "@" is a resource key, and FindResource throws if that key is
    /// missing. A name starting with "page:" is looked up in PageMenuIcons, falling back to "dot".
    /// Any other name comes from MenuIcons, falling back to "tools", so an unknown name still gets
    /// an icon.
    /// </summary>
    private Path MenuIcon(string name)
    {
        Geometry data = name.StartsWith('@') ? (Geometry)FindResource(name[1..]) :
            name.StartsWith("page:", StringComparison.Ordinal) ?
                Geometry.Parse(PageMenuIcons.TryGetValue(name[5..], out string? pageIcon) ? pageIcon : PageMenuIcons["dot"]) :
                Geometry.Parse(MenuIcons.TryGetValue(name, out string? icon) ? icon : MenuIcons["tools"]);
        Path path = new Path { Data = data, Width = 16, Height = 16, Stretch = Stretch.Uniform, StrokeThickness = 1.4,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        // A resource reference rather than a fixed brush keeps the stroke following theme changes.
        path.SetResourceReference(Shape.StrokeProperty, "ChromeSecondaryText"); return path;
    }

    private MenuItem BookmarksSubmenu()
    {
        MenuItem saved = new() { Header = "Bookmarks", Style = (Style)FindResource("AppMenuItemStyle"),
            Icon = MenuIcon("@StarGlyph") };
        saved.Items.Add(new MenuItem { Header = "Loading…", IsEnabled = false,
            Style = (Style)FindResource("AppMenuItemStyle") });
        // The flag is captured by the handler, so only the first opening replaces the "Loading…"
        // placeholder; later openings of the same menu show the items built then.
        bool built = false;
        saved.SubmenuOpened += (_, _) =>
        {
            if (built)
            {
                return;
            }

            built = true;
            saved.Items.Clear();
            WorkspaceBookmarkMenu(saved);
        };
        return saved;
    }

    private FrameworkElement BuildZoomRow()
    {
        Grid row = new() { Margin = new Thickness(10, 0, 8, 0), MinHeight = 30 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Path icon = MenuIcon("@ZoomGlyph"); icon.VerticalAlignment = VerticalAlignment.Center; icon.HorizontalAlignment = HorizontalAlignment.Left; row.Children.Add(icon);
        TextBlock label = new() { Text = "Zoom", VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.ForegroundProperty, (object)"ChromeText");
        Grid.SetColumn(label, 1); row.Children.Add(label);
        var group = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(group, 2);
        // The field is replaced each time the menu is built, so it always refers to the label in
        // the newest zoom row.
        percent = new TextBlock { Width = 46, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12.5 };
        percent.SetResourceReference(TextBlock.ForegroundProperty, (object)"ChromeText");
        UpdateZoom();
        // The zoom out and zoom in buttons each call AdjustZoom with a step of 10, negative for
        // out and positive for in.
        group.Children.Add(MenuZoomButton("M3,8 L13,8", "Zoom out", () => AdjustZoom(-10)));
        group.Children.Add(percent);
        group.Children.Add(MenuZoomButton("M3,8 L13,8 M8,3 L8,13", "Zoom in", () => AdjustZoom(10)));
        var divider = new Border { Width = 1, Height = 18, Margin = new Thickness(6,0,4,0), VerticalAlignment = VerticalAlignment.Center };
        divider.SetResourceReference(Border.BackgroundProperty, (object)"ChromeDivider");
        group.Children.Add(divider);
        group.Children.Add(MenuZoomButton(MenuIcons["fullscreen"], "Fullscreen (F11)", ToggleFullscreen));
        row.Children.Add(group);
        return row;
    }

    private Button MenuZoomButton(string glyph, string name, Action action)
    {
        var button = new Button
        {
            Style = (Style)FindResource("ToolbarButton"),
            Width = 28,
            Height = 26,
            ToolTip = name,
            Content = new Path
            {
                Data = Geometry.Parse(glyph),
                Style = (Style)FindResource("Glyph"),
                Width = 12,
                Height = 12
            }
        };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    internal void StartBrowserUpdates()
    {
        // A per-window flag keeps repeated calls from the same window from counting it as an owner
        // twice.
        if (automaticUpdatesRegistered)
        {
            return;
        }

        automaticUpdatesRegistered = true;
        automaticUpdatesOwners++;
        // The external updater's background check is started at most once, and only for the
        // separate edition running the default profile.
        if (AppEdition.IsSeparate && !updaterBackgroundCheckStarted && ProfilePaths.IsDefault)
        {
            updaterBackgroundCheckStarted = true;
            LaunchUpdater(true);
        }

        // Later owners reuse the shared backend, so the timer and coordinator are created only
        // once.
        if (automaticUpdateBackend != null)
        {
            return;
        }

        automaticUpdatesLifetime = new CancellationTokenSource();
        // The backend receives the assembly version, or 4.0.0 when the assembly has none, along
        // with the app folder and the profile launch argument.
        automaticUpdateBackend = new AutomaticUpdateBackend(
            AutomaticUpdateDeployment.Configuration,
            typeof(MainWindow).Assembly.GetName().Version ?? new Version(4, 0, 0),
            AppContext.BaseDirectory,
            ProfilePaths.LaunchArgument);
        automaticUpdateCoordinator = new AutomaticUpdateCoordinator(automaticUpdateBackend);
        automaticUpdatesTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        automaticUpdatesTimer.Tick += AutomaticUpdatesTick;
        automaticUpdatesTimer.Start();
        // Calling the tick immediately makes the first check run at startup instead of six hours
        // later.
        AutomaticUpdatesTick(null, EventArgs.Empty);
    }

    /// <summary>
    /// Runs as an async void timer handler on shared static state. It returns without checking
    /// unless a backend exists, is configured and has automatic updates on, and the coordinator and
    /// lifetime exist.
    /// </summary>
    private static async void AutomaticUpdatesTick(object? sender, EventArgs e)
    {
        AutomaticUpdateBackend? backend = automaticUpdateBackend;
        if (backend == null || !backend.Configured || !automaticUpdateBackend!.Preferences.Automatic ||
            automaticUpdateCoordinator == null || automaticUpdatesLifetime == null)
        {
            return;
        }

        AutomaticUpdateState state = automaticUpdateCoordinator.State;
        // While an update is ready or a restart is under way, no new check is started.
        if (state is AutomaticUpdateState.Ready or AutomaticUpdateState.Restarting)
        {
            return;
        }

        await automaticUpdateCoordinator.CheckAsync(automaticUpdatesLifetime.Token,
            true);
    }


    private static string UpdaterPath =>
        System.IO.Path.Combine(AppContext.BaseDirectory, "NorraRia.exe");

    /// <summary>
    /// Returns true only when both NorraRia.exe and install-state.ini are present in the app folder
    /// and the process starts. The Process object is disposed at once and is not waited on. Start
    /// failures are logged and reported as false.
    /// </summary>
    private static bool LaunchUpdater(bool background)
    {
        string installState = System.IO.Path.Combine(AppContext.BaseDirectory, "install-state.ini");
        if (!File.Exists(UpdaterPath) || !File.Exists(installState))
        {
            return false;
        }

        try
        {
            var startInfo = new ProcessStartInfo(UpdaterPath)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory
            };
            if (background)
            {
                startInfo.ArgumentList.Add("--background");
            }

            using Process? process = Process.Start(startInfo);
            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception ||
            exception is IOException || exception is InvalidOperationException)
        {
            CrashLog.Write("NorraRia could not be started", exception);
            return false;
        }
    }

    /// <summary>
    /// Hands off to the external updater when it can be launched; otherwise it falls back to the
    /// built-in updates window, reusing the one already open.
    /// </summary>
    internal void OpenBrowserUpdates()
    {
        if (LaunchUpdater(false))
        {
            return;
        }

        StartBrowserUpdates();
        if (automaticUpdatesWindow != null)
        {
            automaticUpdatesWindow.Show();
            automaticUpdatesWindow.Activate();
            return;
        }

        automaticUpdatesWindow = new AutomaticUpdatesWindow(this, automaticUpdateBackend!,
            automaticUpdateCoordinator!, automaticUpdatesLifetime!.Token);
        // Clearing the field when the window closes makes the next call create a fresh window.
        automaticUpdatesWindow.Closed += (_, _) => automaticUpdatesWindow = null;
        automaticUpdatesWindow.Show();
    }

    /// <summary>The menu's Check now and Restart to install run on the window's own coordinator.</summary>
    private void RunBrowserUpdates(Func<AutomaticUpdateCoordinator, CancellationToken, Task> run)
    {
        // Calling StartBrowserUpdates first ensures the coordinator and the lifetime token exist;
        // the returned task is not awaited.
        StartBrowserUpdates();
        _ = run(automaticUpdateCoordinator!, automaticUpdatesLifetime!.Token);
    }

    internal void DisposeBrowserUpdates()
    {
        // Any open updates window is closed even when this window was never registered as an
        // owner.
        automaticUpdatesWindow?.Close();
        if (!automaticUpdatesRegistered)
        {
            return;
        }

        automaticUpdatesRegistered = false;
        // Only the last owner to leave stops the timer, cancels pending work and disposes the
        // backend; earlier owners just drop their count.
        if (--automaticUpdatesOwners > 0)
        {
            return;
        }

        automaticUpdatesTimer?.Stop();
        if (automaticUpdatesTimer != null)
        {
            automaticUpdatesTimer.Tick -= AutomaticUpdatesTick;
        }

        automaticUpdatesTimer = null;
        automaticUpdatesLifetime?.Cancel();
        automaticUpdateBackend?.Dispose();
        automaticUpdateBackend = null;
    }
}
