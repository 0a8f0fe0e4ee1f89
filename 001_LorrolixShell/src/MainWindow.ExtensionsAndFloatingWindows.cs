/*
 * Builds and drives the shell's extension surfaces and its floating windows. Extension rows,
 * toolbar pin buttons and routes to the Chromium extensions page all read the installed list
 * through ExtensionSupport for the active tab's session, and they stop for private, burning or
 * data-clearing states. Loading an unpacked folder is a handshake across three methods:
 * ShowExtensionManager queues the tab in pendingExtensionImports, ExtensionManagerPageLoaded moves
 * it to activeExtensionImports once the manager page can run scripts, and LoadExtensionFolderAsync
 * releases it when done. The manager page gets a theme style and a click bridge whose messages
 * return through ReceiveExtensionOptions, matched by a per-load document id. The rest opens the
 * floating address box and the manual floating video player, whose sources are kept in
 * floatingVideos by lease string.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CefSharp;
using Microsoft.Win32;
using Lorrolix.Shell.Input;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    /// <summary>
    /// Builds one manager row: icon, name and on/off detail in a grid, with move and pin buttons
    /// and a second line of action buttons. first and last disable the move buttons at the ends of
    /// the list, and focus is handed to the details overlay. The pin handler rebuilds this row in
    /// place instead of redrawing the whole list.
    /// </summary>
    private FrameworkElement CreateExtensionRow(
        InstalledExtension extension,
        StackPanel rows,
        IReadOnlyList<InstalledExtension> installed,
        TextBlock status,
        bool first,
        bool last,
        string focus)
    {
        // Snapshot taken once when the row is built; the pin button's label and handler both use
        // it, which is why the handler replaces the row after every change.
        var pinned = settings.Current.PinnedExtensions.Contains(extension.Id);
        var row = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 6, 6, 6),
            Margin = new Thickness(0, 0, 0, 4),
            BorderThickness = new Thickness(1)
        };
        row.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
        var grid = new Grid();
        // Icon column is a fixed 30 px, text takes the remaining width, and actions size to
        // content; the second grid row holds the action buttons, spanning the text and action
        // columns.
        foreach (var width in new GridLength[] { new(30), new(1, GridUnitType.Star), GridLength.Auto })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var icon = ExtensionIcon(extension);
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Children.Add(icon);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        var name = FlyoutText(extension.Name, false);
        name.Margin = new Thickness(0);
        name.FontSize = 13;
        name.TextWrapping = TextWrapping.Wrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.SetResourceReference(TextBlock.ForegroundProperty, "ChromeText");
        // For example, an enabled extension at version 1.2 shows "On · version 1.2".
        var detail = FlyoutText((extension.IsDisabled ? "Off" : "On") + " · version " + extension.Version, false);
        detail.Margin = new Thickness(0, 1, 0, 0);
        detail.FontSize = 11;
        detail.TextWrapping = TextWrapping.Wrap;
        text.Children.Add(name);
        text.Children.Add(detail);
        // The tooltip gains a second "Can use" line only when Permissions is non-empty.
        text.ToolTip = extension.Name + (extension.Permissions.Length == 0 ? string.Empty : "\nCan use: " + extension.Permissions);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Direction -1 moves up and 1 moves down; the button is disabled on the first row for up
        // and on the last row for down.
        actions.Children.Add(ExtensionIconAction("M1,7 L6,2 L11,7 M6,2 L6,13", "Move up", !first, () => MoveExtensionAsync(extension, installed, rows, status, -1, "up")));
        actions.Children.Add(ExtensionIconAction("M1,8 L6,13 L11,8 M6,13 L6,2", "Move down", !last, () => MoveExtensionAsync(extension, installed, rows, status, 1, "down")));
        // Enabled when already pinned, so a disabled extension can still be unpinned, but a
        // disabled extension that is not pinned cannot be pinned.
        actions.Children.Add(ExtensionIconAction("M4,1 L10,1 L9.3,5.4 L12,8.4 L2,8.4 L4.7,5.4 Z M7,8.4 L7,14", pinned ? "Unpin" : "Pin", pinned || !extension.IsDisabled, () =>
        {
            var pins = settings.Current.PinnedExtensions.ToList();
            // With three pins already stored, a fourth attempt shows the message and returns
            // before settings are touched.
            if (pinned) pins.Remove(extension.Id);
            else if (pins.Count < 3) pins.Add(extension.Id);
            else { LorrolixMessageBox.Show(this, "You can pin up to three extensions.", "Lorrolix extensions", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Pins are stored in ordinal order, so the stored list does not depend on pin order;
            // pinning "c" and then "a" stores "a", "c".
            settings.Update(p => p with { PinnedExtensions = [.. pins.OrderBy(item => item, StringComparer.Ordinal)] });
            // Saved immediately, then the toolbar is rebuilt from the new settings before this row
            // is replaced.
            settings.SaveNow();
            RefreshExtensionPins();
            rows.Children.Remove(row);
            // The row's place and its first/last flags are recomputed from OrderedExtensions, and
            // the rebuilt row receives the "pin" focus hint.
            var rowIndex = OrderedExtensions(installed).ToList().FindIndex(item => item.Id == extension.Id);
            rows.Children.Insert(Math.Min(rowIndex, rows.Children.Count), CreateExtensionRow(extension, rows, installed, status, rowIndex <= 0, rowIndex >= installed.Count - 1, "pin"));
        }, pinned));
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var actionSet = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
        // Open and Options appear only for enabled extensions that declare the matching address;
        // Details is always offered.
        if (!extension.IsDisabled && extension.PopupAddress != null)
            AddExtensionAction("Open", () => OpenInstalledExtensionAsync(extension.Id, false));
        if (!extension.IsDisabled && extension.OptionsAddress != null)
            AddExtensionAction("Options", () => OpenInstalledExtensionAsync(extension.Id, true));
        AddExtensionAction("Details", () => ExtensionDetailsOverlay.Show(this, extension, focus));
        Grid.SetRow(actionSet, 1);
        Grid.SetColumn(actionSet, 1);
        Grid.SetColumnSpan(actionSet, 2);
        grid.Children.Add(actionSet);
        row.Child = grid;
        return row;

        // Each button's automation name pairs the extension with the action, for example "Notes,
        // Open", so screen readers can tell rows apart.
        void AddExtensionAction(string text, Action action)
        {
            var button = new System.Windows.Controls.Button { Content = text, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 3, 8, 3) };
            AutomationProperties.SetName(button, extension.Name + ", " + text);
            button.FontSize = 12;
            button.Click += (_, _) => action();
            actionSet.Children.Add(button);
        }
    }

    /// <summary>
    /// Returns the declared icon at 20×20, or else a 16×16 stroked glyph taken from the window's
    /// resources.
    /// </summary>
    private FrameworkElement ExtensionIcon(InstalledExtension extension)
    {
        var icon = extension.Icon;
        if (icon != null)
            return new System.Windows.Controls.Image { Source = icon, Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center };
        // Native chrome://extensions uses puzzle pieces for every extension without
        // a declared icon. The stroked fallback keeps that fit at every native DPI.
        var puzzle = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource("ExtensionsGlyph"),
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference, not a fixed brush, so the glyph follows later theme changes.
        puzzle.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "ChromeText");
        return puzzle;
    }

    /// <summary>
    /// Reads the installed list fresh, then opens the popup page, or the options page when options
    /// is true, and falls back to the manager focused on the id. async void, so every exception is
    /// caught here and logged.
    /// </summary>
    private async void OpenInstalledExtensionAsync(string id, bool options)
    {
        var tab = activeTab;
        // The same conditions are checked again after the await, because the tab may change,
        // close, turn private or start burning while the profile is read.
        if (closed || tab == null || tab.IsPrivate || tab.IsBurning || clearingBrowsingData || !ExtensionSupport.IsExtensionId(id)) return;
        CloseAllPopups();
        try
        {
            var installed = await ExtensionSupport.ReadInstalledAsync(tab.Session);
            if (closed || activeTab != tab || tab.IsPrivate || tab.IsBurning || clearingBrowsingData) return;
            var extension = installed.FirstOrDefault(item => item.Id == id && !item.IsDisabled);
            // When options is false the popup address wins and the options address is the
            // fallback; when true only OptionsAddress counts. An extension with only an options
            // page therefore opens it from "Open".
            var address = options ? extension?.OptionsAddress : extension?.PopupAddress ?? extension?.OptionsAddress;
            // Only extension-page addresses open as tabs; a missing, disabled or pageless
            // extension goes to the manager filtered to that id.
            if (address != null && ExtensionSupport.IsExtensionPage(address)) OpenExtensionOptions(address);
            else ShowExtensionManager(extensionId: id);
        }
        catch (Exception exception)
        {
            CrashLog.Write("Extension action unavailable", exception);
            if (!closed) ShowExtensionManager(extensionId: id);
        }
    }

    /// <summary>
    /// Each call bumps the revision, so when reads overlap, an earlier and slower read sees a newer
    /// revision after its await and drops its result; only the latest call renders.
    /// </summary>
    private async void RefreshExtensionPins()
    {
        var revision = ++extensionPinsRevision;
        // Cleared before any guard, so the toolbar stays empty whenever a guard returns early.
        PinnedExtensionToolstrip.Children.Clear();
        var tab = activeTab;
        if (closed || tab == null || tab.IsPrivate || tab.IsBurning || !tab.InitializationComplete || clearingBrowsingData || settings.Current.PinnedExtensions.Length == 0) return;
        try
        {
            var installed = await ExtensionSupport.ReadInstalledAsync(tab.Session);
            if (closed || revision != extensionPinsRevision || activeTab != tab || tab.IsPrivate || tab.IsBurning || clearingBrowsingData) return;
            RenderExtensionPins(installed);
        }
        catch (Exception)
        {
            // The manager and macro API remain the accessible route. A transient
            // Chromium profile read must never reveal extension data or hide the tab.
        }
    }

    /// <summary>
    /// Shows only enabled, pinned extensions in OrderedExtensions order; a pinned id that is now
    /// disabled or missing stays in settings but gets no button.
    /// </summary>
    private void RenderExtensionPins(IReadOnlyList<InstalledExtension> installed)
    {
        PinnedExtensionToolstrip.Children.Clear();
        // The null-conditional comparison is also true when there is no active tab, so a missing
        // tab and a private tab both leave the toolbar empty.
        if (activeTab?.IsPrivate != false || clearingBrowsingData) return;
        foreach (var extension in OrderedExtensions(installed).Where(item => !item.IsDisabled && settings.Current.PinnedExtensions.Contains(item.Id)))
        {
            var button = new System.Windows.Controls.Button
            {
                Style = (Style)FindResource("ToolbarButton"),
                Width = 28,
                Content = ExtensionIcon(extension),
                ToolTip = extension.Name
            };
            AutomationProperties.SetName(button, "Open " + extension.Name);
            button.Click += (_, _) => OpenInstalledExtensionAsync(extension.Id, false);
            PinnedExtensionToolstrip.Children.Add(button);
        }
        RefreshExtensionPinSpace();
    }

    private void RefreshExtensionPinSpace()
    {
        // At 1200 px or wider up to six buttons show, from 950 to 1199 up to three, and below 950
        // none. A 1000 px window with four buttons shows the first three and collapses the fourth.
        var visible = ActualWidth >= 1200 ? 6 : ActualWidth >= 950 ? 3 : 0;
        for (var index = 0; index < PinnedExtensionToolstrip.Children.Count; index++)
        {
            PinnedExtensionToolstrip.Children[index].Visibility =
                index < visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Private windows hand the request to application.OpenExtensionManager. Otherwise an existing
    /// manager tab is reused or a new one is opened, and a folder install is queued for that tab.
    /// </summary>
    internal void ShowExtensionManager(bool installFromFolder = false, string? extensionId = null)
    {
        if (closed || clearingBrowsingData || ProfileRules.Refuses("extensions")) return;
        // An invalid id aborts rather than opening the unfiltered manager.
        if (extensionId != null && !ExtensionSupport.IsExtensionId(extensionId)) return;
        CloseAllPopups();
        if (IsPrivateWindow)
        {
            application.OpenExtensionManager(installFromFolder, extensionId);
            return;
        }
        if (isFullscreen) ChangeFullscreen(false);
        var address = "chrome://extensions/" + (extensionId == null ? string.Empty : "?id=" + extensionId);
        // Reuses the first healthy, non-private manager tab and navigates it only when its address
        // differs, so an already-open manager is not reloaded.
        var tab = tabs.FirstOrDefault(candidate =>
            !candidate.IsPrivate && !candidate.IsBurning && candidate.BurnError == null &&
            ExtensionSupport.IsManagerPage(candidate.Address));
        if (tab == null) tab = AddTab(address, true);
        else
        {
            SelectTab(tab);
            if (tab.Address != address) Navigate(tab, address);
        }
        // AddTab can return null, leaving no tab to import into.
        if (tab == null) return;
        if (installFromFolder)
        {
            // A tab whose import is already running is not queued again, so each tab runs at most
            // one folder picker at a time.
            if (activeExtensionImports.Contains(tab)) return;
            pendingExtensionImports.Add(tab);
            // If the manager has already finished loading, no new load event will arrive, so the
            // handler is called directly.
            if (tab.InitializationComplete && !tab.Browser.IsLoading &&
                ExtensionSupport.IsManagerPage(tab.Browser.Address))
                ExtensionManagerPageLoaded(tab, tab.Browser, tab.Browser.Address);
        }
    }

    private void OpenExtensionOptions(string address)
    {
        if (!ExtensionSupport.IsExtensionPage(address) || closed || clearingBrowsingData) return;
        if (IsPrivateWindow) return;
        CloseAllPopups();
        AddTab(address, true);
    }

    private void OpenExtensionStore()
    {
        if (closed || clearingBrowsingData || ProfileRules.Refuses("extensions")) return;
        CloseAllPopups();
        if (IsPrivateWindow) { application.OpenExtensionStore(); return; }
        AddTab("https://chromewebstore.google.com/category/extensions", true);
    }

    /// <summary>
    /// Called with the loaded address. Leaving the manager drops any queued import and clears the
    /// document id, so messages from the old page fail the id match in ReceiveExtensionOptions.
    /// </summary>
    private void ExtensionManagerPageLoaded(
        BrowserTab tab,
        CefSharp.Wpf.HwndHost.ChromiumWebBrowser browser,
        string address)
    {
        if (!ExtensionSupport.IsManagerPage(address))
        {
            pendingExtensionImports.Remove(tab);
            tab.ExtensionManagerDocumentId = null;
            return;
        }
        if (tab.IsPrivate || !IsCurrentBrowser(tab, browser) || tab.IsBurning || clearingBrowsingData)
            return;
        if (!ExtensionSupport.IsManagerPage(browser.Address) || !NativeRenderer.LorrolixCanRunScripts(browser))
            return;
        // Each qualifying load gets a fresh 32-hex-digit id (the "N" format), which
        // ReceiveExtensionOptions checks by length and then by equality.
        tab.ExtensionManagerDocumentId = Guid.NewGuid().ToString("N");
        ApplyExtensionManagerAppearance(tab);
        // Starts an import only when the tab was pending and not already importing.
        if (pendingExtensionImports.Remove(tab) && activeExtensionImports.Add(tab))
            _ = LoadExtensionFolderAsync(tab, browser);
    }

    /// <summary>
    /// Injects the theme style and the options click bridge, but only into an initialized,
    /// scriptable manager page that has a current document id.
    /// </summary>
    private void ApplyExtensionManagerAppearance(BrowserTab tab)
    {
        if (tab.IsPrivate || tab.BrowserClosing || !tab.Browser.IsBrowserInitialized ||
            tab.ExtensionManagerDocumentId == null ||
            !ExtensionSupport.IsManagerPage(tab.Browser.Address) ||
            !NativeRenderer.LorrolixCanRunScripts(tab.Browser))
            return;

        var preset = settings.Current.ThemePreset;
        // Example: "stone" gives a #191715 page and #282421 panels; any unlisted preset falls
        // through to #101010 and #181818.
        var pageBackground = preset == "black" ? "#000000"
            : preset == "stone" ? "#191715"
            : preset == "light" ? "#F6F7F9" : "#101010";
        var panelColor = preset == "black" ? "#101010"
            : preset == "stone" ? "#282421"
            : preset == "light" ? "#FFFFFF" : "#181818";
        var divider = settings.Current.UiContrast == "high" ? "#808080" : "#333333";
        // Placeholders are filled below, and the result is JSON-serialized so it lands in the
        // script as a quoted JavaScript string.
        const string theme = "html, body { color-scheme: __SCHEME__; background: __BACKGROUND__; " +
            "color: __TEXT__; } html { --cr-primary-text-color: __TEXT__; " +
            "--cr-secondary-text-color: __SUBTLE__; --cr-card-background-color: __PANEL__; " +
            "--cr-toolbar-background-color: __BACKGROUND__; --cr-separator-color: __DIVIDER__; " +
            "--color-sys-base: __BACKGROUND__; --color-sys-surface: __PANEL__; " +
            "--color-sys-on-surface: __TEXT__; --color-sys-on-surface-subtle: __SUBTLE__; }";
        // Must stay the last piece of the script: its trailing "})();" closes the function opened
        // at the start. The window flag stops reapplication from adding a second listener. The
        // capture-phase listener walks composedPath to find the options link inside shadow roots,
        // takes the id from the detail view or the ?id query, accepts only 32 letters from a to p,
        // then cancels the click and posts the id with the document id.
        const string routeBridge = "if (!window.lorrolixExtensionOptionsBound) { " +
            "window.lorrolixExtensionOptionsBound = true; " +
            "document.addEventListener('click', event => { " +
            "const path = event.composedPath(); " +
            "const link = path.find(node => node?.id === 'extensionsOptions'); " +
            "if (!link || link.hasAttribute('disabled') || !window.CefSharp?.PostMessage) return; " +
            "const id = path.find(node => node?.localName === 'extensions-detail-view')?.data?.id || " +
            "new URL(location.href).searchParams.get('id'); " +
            "if (!/^[a-p]{32}$/.test(id || '')) return; " +
            "event.preventDefault(); event.stopImmediatePropagation(); " +
            "window.CefSharp.PostMessage({type: 'lorrolix.extensions.options', " +
            "documentId: window.lorrolixExtensionManagerDocumentId, id}); " +
            "}, true); } })();";
        // The style element is found by its id and reused, so a second call after a theme change
        // replaces its text instead of stacking styles.
        var script = "(() => { if (location.protocol !== 'chrome:' || " +
            "location.hostname !== 'extensions') return; " +
            "let style = document.getElementById('lorrolix-extension-theme'); " +
            "if (!style) { style = document.createElement('style'); " +
            "style.id = 'lorrolix-extension-theme'; document.head.append(style); } " +
            "style.textContent = " + JsonSerializer.Serialize(theme
                .Replace("__BACKGROUND__", pageBackground, StringComparison.Ordinal)
                .Replace("__PANEL__", panelColor, StringComparison.Ordinal)
                .Replace("__DIVIDER__", divider, StringComparison.Ordinal)
                // The light preset takes the shell's light text colours, so text stays readable on
                // its pale surfaces.
                .Replace("__SCHEME__", preset == "light" ? "light" : "dark", StringComparison.Ordinal)
                .Replace("__TEXT__", preset == "light" ? "#1F1F1F" : "#F5F5F5", StringComparison.Ordinal)
                .Replace("__SUBTLE__", preset == "light" ? "#474747" : "#B6B6B6", StringComparison.Ordinal)) + "; " +
            "window.lorrolixExtensionManagerDocumentId = " +
            JsonSerializer.Serialize(tab.ExtensionManagerDocumentId) + "; " +
            routeBridge;
        // Fire-and-forget; no result is read back.
        tab.Browser.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Checks the message shape where it arrives, then rechecks live state on the UI thread before
    /// opening the options page.
    /// </summary>
    private void ReceiveExtensionOptions(
        BrowserTab tab,
        CefSharp.Wpf.HwndHost.ChromiumWebBrowser browser,
        string frameAddress,
        IDictionary<string, object?> message)
    {
        if (tab.IsPrivate || !ExtensionSupport.IsManagerPage(frameAddress) ||
            !message.TryGetValue("id", out var idValue) || idValue is not string id ||
            !ExtensionSupport.IsExtensionId(id) ||
            !message.TryGetValue("documentId", out var documentValue) ||
            documentValue is not string documentId || documentId.Length != 32) return;
        // The document id must equal the tab's current one, so a message posted by an earlier load
        // of the manager is ignored. The sending frame and the browser address are also rechecked
        // here.
        QueueUi(() =>
        {
            if (closed || clearingBrowsingData || !IsCurrentBrowser(tab, browser) ||
                tab.IsPrivate || tab.ExtensionManagerDocumentId != documentId ||
                !NativeRenderer.LorrolixMatchesFrame(
                    browser,
                    NativeRenderer.RendererFrameScript,
                    frameAddress) ||
                !ExtensionSupport.IsManagerPage(browser.Address)) return;
            OpenInstalledExtensionAsync(id, true);
        }, System.Windows.Threading.DispatcherPriority.Normal);
    }

    /// <summary>
    /// Captures the address and presentation version before the first await; after each await the
    /// page must still be the same browser, address and version, or the result is dropped.
    /// </summary>
    private async Task LoadExtensionFolderAsync(
        BrowserTab tab,
        CefSharp.Wpf.HwndHost.ChromiumWebBrowser browser)
    {
        var address = browser.Address;
        // Null when the browser is not a TabWebBrowser; the later comparisons then compare null
        // with null.
        var documentVersion = (browser as TabWebBrowser)?.Presentation.Version;
        try
        {
            // Developer mode is turned on for the session before the page's loadUnpacked is
            // called.
            await ExtensionSupport.EnableDeveloperModeAsync(tab.Session);
            if (closed || clearingBrowsingData || !ReferenceEquals(tab.Browser, browser) ||
                !string.Equals(browser.Address, address, StringComparison.Ordinal) ||
                !ExtensionSupport.IsManagerPage(address) || tab.IsPrivate || tab.IsBurning ||
                (browser as TabWebBrowser)?.Presentation.Version != documentVersion) return;
            // Resolves to 'completed' or 'cancelled' and throws on any other failure; a message
            // matching the cancel pattern becomes 'cancelled', so closing the picker raises no
            // dialog.
            const string script = "(async () => { if (location.protocol !== 'chrome:' || " +
                "location.hostname !== 'extensions' || typeof chrome?.developerPrivate?.loadUnpacked !== 'function') throw new Error('Open the manager and choose Load unpacked.'); " +
                "try { const error = await chrome.developerPrivate.loadUnpacked({failQuietly: true, populateError: true}); if (error) throw new Error(String(error.error || 'Chromium rejected this extension.')); return 'completed'; } " +
                "catch (error) { if (/cancel|File selection was canceled/i.test(String(error?.message || error))) return 'cancelled'; throw error; } })()";
            // Unpacked validation can wait on real disk and Chromium I/O without
            // freezing Lorrolix. Keep the profile-scoped import open until that
            // promise or an explicit five-minute deadline settles.
            var result = await ObservedTasks.WaitObservedAsync(NativeRenderer.LorrolixEvaluatePromiseAsync(browser,
                "return " + script + ";"), TimeSpan.FromMinutes(5));
            // Same checks as before the wait; the user may have navigated away during the five
            // minutes.
            if (closed || clearingBrowsingData || !ReferenceEquals(tab.Browser, browser) ||
                !string.Equals(browser.Address, address, StringComparison.Ordinal) ||
                !ExtensionSupport.IsManagerPage(address) || tab.IsPrivate || tab.IsBurning ||
                (browser as TabWebBrowser)?.Presentation.Version != documentVersion) return;
            // A failed evaluation becomes an exception, so every failure reaches the single
            // reporting path below.
            if (!result.Success) throw new InvalidOperationException(result.Message ?? "Chromium could not load this extension.");
        }
        catch (Exception exception)
        {
            // Failures are reported only while the same manager page is still showing; if the user
            // has moved on, nothing is shown.
            if (closed || clearingBrowsingData || !ReferenceEquals(tab.Browser, browser) ||
                !string.Equals(browser.Address, address, StringComparison.Ordinal) ||
                !ExtensionSupport.IsManagerPage(address) || tab.IsPrivate || tab.IsBurning ||
                (browser as TabWebBrowser)?.Presentation.Version != documentVersion) return;
            CrashLog.Write("Extension folder installation did not complete", exception);
            LorrolixMessageBox.Show(this,
                exception.Message + "\n\nYou can also use Developer mode → Load unpacked in the Extensions page.",
                "Lorrolix extensions", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            // Always frees the tab, so a later folder install can queue again even after an error.
            activeExtensionImports.Remove(tab);
        }
    }

    /// <summary>
    /// Motion needs both the shell-wide switch and the user's reduce-motion setting to allow it.
    /// </summary>
    internal bool MotionEnabled => ShellMotion.Enabled && !settings.Current.ReduceMotion;

    /// <summary>
    /// Returns false when nothing can open, true when an existing box is reactivated or a new one
    /// is shown. floatingAddress keeps it to one instance.
    /// </summary>
    private bool OpenFloatingAddress()
    {
        if (closed || clearingBrowsingData || activeTab == null) return false;
        if (floatingAddress != null) { floatingAddress.Activate(); return true; }
        CloseAllPopups();
        CloseSidePeek();
        // The full address text is preferred over the bar's shown text when it is available.
        var shownText = addressFullText.Length > 0 ? addressFullText : AddressBar.Text;
        var input = new System.Windows.Controls.TextBox
        {
            FontSize = 18,
            Padding = new Thickness(14, 12, 14, 12),
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Text = shownText,
            MaxLength = 4096
        };
        input.SetResourceReference(Control.ForegroundProperty, "ChromeText");
        input.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, "ChromeText");
        AutomationProperties.SetName(input, "Search or enter address");
        var rows = new StackPanel { Margin = new Thickness(8, 0, 8, 8), Visibility = Visibility.Collapsed };
        var panel = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(12),
            Child = new StackPanel { Children = { input, rows } }
        };
        panel.SetResourceReference(Border.BackgroundProperty, "ChromePanel");
        panel.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
        var lift = new TranslateTransform();
        panel.RenderTransform = lift;
        // Width is 56% of the shell, clamped to 420–760: a 1000 px shell gives 560, and a 1600 px
        // shell gives 896, clamped to 760.
        var window = new Window
        {
            Owner = this,
            Title = "Search or enter address",
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.Height,
            Width = Math.Clamp(ActualWidth * 0.56, 420, 760),
            Content = panel,
            FontFamily = FontFamily,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        // Merges the shell's resources so the Chrome brush references resolve inside this window.
        window.Resources.MergedDictionaries.Add(Resources);
        // PointToScreen gives device pixels; dividing by the DPI scale converts them to the units
        // Left and Top use. The box is centred horizontally and placed 24% down the shell.
        var screen = PointToScreen(new System.Windows.Point(0, 0));
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        window.Left = screen.X / dpi + (ActualWidth - window.Width) / 2;
        window.Top = screen.Y / dpi + ActualHeight * 0.24;
        floatingAddress = window;
        // picks runs parallel to the rows; chosen is the highlighted index, or -1 when none is
        // highlighted.
        var picks = new List<(Border Row, Action Pick)>();
        int chosen = -1;
        var leaving = false;

        // Builds up to six suggestions for one query; results for a query that is no longer
        // current are discarded.
        async Task LoadPicksAsync(BrowserTab tab, string query)
        {
            try
            {
                var bookmarks = Bookmarks.Load(tab.Session.CachePath ?? string.Empty)
                    .Select(BrowsingHistory.Normalize).Where(item => item.Length > 4 &&
                        (item.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                         item.Contains((query.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? query[8..] :
                             query.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? query[7..] : query), StringComparison.OrdinalIgnoreCase)))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToArray();
                // Startup links are read with a two-second wait, and not at all for private tabs.
                var renderer = tab.IsPrivate ? null : await ObservedTasks.WaitObservedAsync(BrowserSessionState.ReadAsync(tab.Session, [BrowserSessionPart.StartupLinks]), TimeSpan.FromSeconds(2));
                // Drops the result if the box was replaced, the shell closed, the active tab
                // changed or the text changed meanwhile, so only the latest query renders.
                if (!ReferenceEquals(floatingAddress, window) || closed || ReferenceEquals(activeTab, tab) == false || input.Text.Trim() != query) return;
                rows.Children.Clear();
                picks.Clear();
                void Add(string title, string value)
                {
                    // Skips empty values, stops at six rows and rejects text that NavigationSafety
                    // refuses.
                    if (value.Length == 0 || picks.Count >= 6 || !NavigationSafety.IsSafeUriText(value)) return;
                    var row = new Border { Tag = value, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 2), CornerRadius = new CornerRadius(9), Child = FlyoutText(title, false) };
                    AutomationProperties.SetName(row, textResources.SuggestionPrefix + title);
                    rows.Children.Add(row);
                    picks.Add((row, () => { Choose(value); CloseFloatingAddress(); }));
                    // A click opens the row as Enter does.
                    var pick = picks[^1].Pick;
                    row.MouseLeftButtonUp += (_, _) => pick();
                }
                // A mistyped local search must never become the preferred Enter target when
                // a known favourite exists; direct address and matching bookmarks come first.
                if (LooksLikeHost(query)) Add("Open " + query, NavigationRouter.Resolve(query, settings.Current.SearchEndpoint) ?? "");
                foreach (var bookmark in bookmarks) Add(bookmark, bookmark);
                if (renderer != null)
                    foreach (var address in renderer.StartupLinks)
                        if (address.Contains(query, StringComparison.OrdinalIgnoreCase)) Add(address, address);
                // The search row is added last; the fallback route row is added only if no other
                // row was accepted.
                Add(textResources.Search + ": " + query, query);
                if (rows.Children.Count == 0) Add(textResources.OpenFastestRoute, NavigationRouter.Resolve(query, settings.Current.SearchEndpoint) ?? "");
                rows.Visibility = Visibility.Visible;
                // The first row is preselected, so Enter takes the top suggestion.
                chosen = picks.Count == 0 ? -1 : 0;
                HighlightRows(rows, chosen, picks.Count);
                // Height is 68 plus 28 plus 37 per row, capped at 55% of the primary screen minus
                // min(122, 8%). Three rows give 207; on a 1080 px screen the cap is about 508.
                window.Height = Math.Min(SystemParameters.PrimaryScreenHeight * 0.55 - Math.Min(122, SystemParameters.PrimaryScreenHeight * 0.08), 68 + 28 + rows.Children.Count * 37);
            }
            catch { }
        }

        // Resets at once and shrinks to the base height, so old suggestions never linger while the
        // next load runs. Empty or unsafe text and private pages stop here.
        input.TextChanged += (_, _) =>
        {
            rows.Children.Clear();
            picks.Clear();
            chosen = -1;
            window.Height = Math.Min(SystemParameters.PrimaryScreenHeight * 0.55 - Math.Min(122, SystemParameters.PrimaryScreenHeight * 0.08), 68);
            var query = input.Text.Trim();
            if (query.Length == 0 || activeTab is not { } tab || !NavigationSafety.IsSafeUriText(query) || IsPrivatePage(tab.Address))
                return;
            _ = LoadPicksAsync(tab, query);
        };
        // Escape closes through BeginInvoke, after key handling finishes. Enter runs the
        // highlighted pick or navigates the raw text. Arrows wrap: with four picks, Up from 0
        // gives (0+3)%4 = 3.
        window.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape) { args.Handled = true; Dispatcher.BeginInvoke(CloseFloatingAddress); }
            else if (args.Key == Key.Enter)
            {
                args.Handled = true;
                if (chosen >= 0 && chosen < picks.Count) picks[chosen].Pick();
                else { Choose(input.Text); CloseFloatingAddress(); }
            }
            else if (args.Key == Key.Down && picks.Count > 0) { args.Handled = true; chosen = (chosen + 1) % picks.Count; HighlightRows(rows, chosen, picks.Count); }
            else if (args.Key == Key.Up && picks.Count > 0) { args.Handled = true; chosen = (chosen + picks.Count - 1) % picks.Count; HighlightRows(rows, chosen, picks.Count); }
        };
        // Losing focus closes the box only if it is still the current floating window and not
        // already leaving.
        window.Deactivated += (_, _) => { if (!leaving && floatingAddress == window) Dispatcher.BeginInvoke(CloseFloatingAddress); };
        // With motion the panel rises from -16 to 0 over 155 ms and fades from 0.88 to 1 over 118
        // ms; the text is selected when the rise ends, or immediately without motion.
        window.Loaded += (_, _) =>
        {
            if (!MotionEnabled) { lift.Y = 0; input.SelectAll(); return; }
            lift.Y = -16;
            panel.Opacity = 0.88;
            var rise = new DoubleAnimation(-16, 0, TimeSpan.FromMilliseconds(155))
            { EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } };
            rise.Completed += (_, _) => { lift.Y = 0; input.SelectAll(); };
            lift.BeginAnimation(TranslateTransform.YProperty, rise);
            panel.BeginAnimation(OpacityProperty, new DoubleAnimation(.88, 1, TimeSpan.FromMilliseconds(118)));
        };
        window.Show();
        window.Activate();
        return true;
    }

    /// <summary>
    /// Attaches a native media source under a new lease and opens either a floating video window or
    /// the audio player. openingVideoTabs blocks a second open for the same tab until the finally
    /// block runs.
    /// </summary>
    private async void OpenManualFloatingMedia(BrowserTab tab)
    {
        CloseAllPopups();
        if (!CanOpenFloatingMedia(tab) || !MusicSourceSharesCurrentScope(tab) || !openingVideoTabs.Add(tab)) return;
        var browser = tab.Browser;
        // The navigation version and revision are captured so StillUsesTab can reject results
        // after each await.
        var navigation = (browser as TabWebBrowser)?.NativeNavigationVersion ?? 0;
        var revision = floatingVideoRevision;
        // One lease survives manual and matched poster promotion. Reusing it keeps
        // the native <video>'s transient user activation in the next playback call.
        var lease = Guid.NewGuid().ToString("N");
        try
        {
            // The attach result carries an error, an existingLease or a kind.
            var attach = await MediaRuntimeAsync(browser,
                MusicPlaybackScripts.Attach(lease, MusicPlaybackPolicy.ProviderForAddress(tab.Address), false), true);
            if (!StillUsesTab(tab, browser, navigation, revision))
            {
                await RetireMediaSourceAsync(tab, browser, lease);
                return;
            }
            if (attach.TryGetProperty("error", out var blocked))
            {
                ShowPlayerNotice("Nothing to play here", blocked.GetString());
                return;
            }
            // Another lease already holds the media: its live video window or the audio window is
            // brought forward; otherwise that lease is retired and attach is tried once more, and
            // a second existingLease gives up.
            if (attach.TryGetProperty("existingLease", out var existing))
            {
                var existingLease = existing.GetString();
                if (existingLease != null && floatingVideos.TryGetValue(existingLease, out var live))
                {
                    live.Window.WindowState = WindowState.Normal;
                    live.Window.Activate();
                    return;
                }
                if (ReferenceEquals(floatingMediaTab, tab) && floatingAudioWindow is { } audio)
                {
                    audio.Activate();
                    return;
                }
                await RetireMediaSourceAsync(tab, browser, existing.GetString());
                if (!StillUsesTab(tab, browser, navigation, revision)) return;
                attach = await MediaRuntimeAsync(browser,
                    MusicPlaybackScripts.Attach(lease, MusicPlaybackPolicy.ProviderForAddress(tab.Address), false), true);
                if (!StillUsesTab(tab, browser, navigation, revision))
                {
                    await RetireMediaSourceAsync(tab, browser, lease);
                    return;
                }
                if (attach.TryGetProperty("error", out var retryBlocked))
                {
                    ShowPlayerNotice("Nothing to play here", retryBlocked.GetString());
                    return;
                }
                if (attach.TryGetProperty("existingLease", out _)) return;
            }
            var kind = attach.GetProperty("kind").GetString();
            // Non-video media gives up this lease and opens the audio player instead.
            if (kind != "video")
            {
                await RetireMediaSourceAsync(tab, browser, lease);
                if (StillUsesTab(tab, browser, navigation, revision)) OpenFloatingAudio(tab, false);
                return;
            }
            // source stays null until the window exists; the callback's Retired check makes any
            // earlier call do nothing.
            FloatingVideoSource? source = null;
            var window = new FloatingVideoWindow(this, (requested, target) =>
            {
                if (source?.Retired == false) _ = RunManualFloatingAudioAsync(source, requested, target);
            }, () => _ = ShowFloatingVideoPosterMenuAsync(tab, browser, navigation, revision), tab.IsPrivate);
            source = new FloatingVideoSource(tab, browser, navigation, lease, window);
            // The lease is registered before timers start, because OwnsFloatingVideo requires it
            // to be present.
            floatingVideos.Add(lease, source);
            UpdateFloatingSourceFlag(tab);
            // One capture gate per browser, created with the first floating video for that
            // browser.
            if (!videoCaptureGates.ContainsKey(browser)) videoCaptureGates.Add(browser, new SemaphoreSlim(1, 1));
            source.PollTimer.Tick += (_, _) =>
            {
                PollFloatingVideo(source);
                CaptureFloatingVideo(source);
            };
            source.FrameTimer.Tick += (_, _) => CaptureFloatingVideo(source);
            window.Closed += (_, _) => CloseFloatingVideo(source);
            window.StateChanged += (_, _) => RefreshFloatingVideoVisibility();
            window.IsVisibleChanged += (_, _) => RefreshFloatingVideoVisibility();
            window.Show();
            // Cascades each new window 22 px further, wrapping after nine: the third window is
            // offset by (2 % 9) × 22 = 44.
            var offset = (floatingVideos.Count - 1) % 9 * 22;
            var client = MediaWindowGeometry.ClientBounds(this);
            MediaWindowGeometry.Apply(window, new Rect(client.X + ToolTileSize + offset, client.Y + 48 + offset, 560, 390));
            RefreshFloatingVideoVisibility();
            PollFloatingVideo(source);
            CaptureFloatingVideo(source);
        }
        catch (Exception exception)
        {
            // Closes any half-built window and retires the lease; the notice shows only if the tab
            // is still the one in use.
            if (floatingVideos.TryGetValue(lease, out var failed)) CloseFloatingVideo(failed);
            await RetireMediaSourceAsync(tab, browser, lease);
            if (StillUsesTab(tab, browser, navigation, revision))
                ShowPlayerNotice("The video player couldn't open", exception.Message);
        }
        finally
        {
            openingVideoTabs.Remove(tab);
        }
    }

    /// <summary>
    /// A source counts as owned only while it is unretired, still registered, its tab can still
    /// float media in the current scope, and the same browser is at the same navigation.
    /// </summary>
    private bool OwnsFloatingVideo(FloatingVideoSource source)
    {
        return !source.Retired && floatingVideos.ContainsKey(source.Lease) && CanOpenFloatingMedia(source.Tab) &&
            MusicSourceSharesCurrentScope(source.Tab) &&
            ReferenceEquals(source.Browser, source.Tab.Browser) &&
            (source.Browser as TabWebBrowser)?.NativeNavigationVersion == source.Navigation;
    }

    /// <summary>
    /// Capture also needs both the shell and the video window visible and not minimized.
    /// </summary>
    private bool CanCaptureFloatingVideo(FloatingVideoSource source) =>
        OwnsFloatingVideo(source) && IsVisible && WindowState != WindowState.Minimized &&
        source.Window.IsVisible && source.Window.WindowState != WindowState.Minimized;
}
