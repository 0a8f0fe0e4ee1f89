/*
 * Holds two MainWindow operations: importing a local file into the open Mods edit draft, and
 * moving the active tab back. An import parses a JSON request and checks its target, ids and slot.
 * It then shows a file picker and imports the file on a worker task or through an async importer.
 * The result is folded into an immutable copy of the draft, which is validated, applied and
 * previewed. Both methods re-check shared window state after each await: the current modsEdit for
 * imports, and the active tab, browser, address and surface version for Back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using CefSharp;
using CefSharp.DevTools.Page;
using Microsoft.Win32;

namespace Lorrolix.Shell;

public partial class MainWindow : IPageNotesController
{
    /// <summary>
    /// The request must carry a "target" string, or GetProperty throws; "ids" and "slot" are
    /// optional. The method returns quietly when no edit session is open or the picker is
    /// dismissed.
    /// </summary>
    private async System.Threading.Tasks.Task OpenAppearanceImportAsync(string json)
    {
        if (modsEdit is null || modsEditLifetime is null) return;
        using var document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement, list;
        string target = root.GetProperty("target").GetString() ?? "", slot;
        // A missing "ids" gives an empty array, and a null entry becomes "".
        string[] ids = root.TryGetProperty("ids", out list) ? list.EnumerateArray().Select(value => value.GetString() ?? "").ToArray() : [];
        // Up to 40 ids are allowed, and each must pass ModsCustomizationOptions.Id.
        if (ids.Length > 40 || ids.Any(id => !ModsCustomizationOptions.Id(id))) throw new ArgumentException("Invalid selection.");
        slot = root.TryGetProperty("slot", out var value) ? value.GetString() ?? "" : "";
        if (target == "toolbar" && !ModsCustomizationOptions.Slots.Contains(slot)) throw new ArgumentException("Unknown toolbar control.");
        // Targets not named here fall through to the PNG/JPG filter, but the next check rejects
        // them before the dialog opens.
        string filter = target == "audio" || target == "privateAudio" ? "MP3 music|*.mp3"
            : target == "clockDesign" ? "Lorrolix clock design|*.json" : target == "clockFace" ? "Clock picture or GIF|*.png;*.jpg;*.jpeg;*.gif"
            : target == "wordmarkPicture" ? "Picture or GIF|*.png;*.jpg;*.jpeg;*.gif"
            : target == "wallpaper" ? "Wallpaper|*.png;*.jpg;*.jpeg;*.gif;*.mp4;*.webm" : target == "shortcutVideo" ? "GIF or video|*.gif;*.mp4;*.webm"
            : target == "tabVideo" ? "Short MP4|*.mp4" : "PNG or JPG|*.png;*.jpg;*.jpeg";
        if (target is not ("audio" or "privateAudio" or "wallpaper" or "clockFace" or "shortcutImage" or "shortcutVideo" or "toolbar" or "tabImage" or "tabVideo" or "clockDesign" or "wordmarkPicture")) throw new ArgumentException("Unsupported import.");
        var picker = new OpenFileDialog { Title = "Lorrolix Mods — choose local artwork or music", Filter = filter, Multiselect = false, CheckFileExists = true };
        if (picker.ShowDialog(this) != true) return;
        // The edit and its token are captured so that later checks can tell whether the session
        // was replaced or cancelled during an await.
        var edit = modsEdit;
        var cancellation = modsEditLifetime.Token;
        // The finally block clears this flag only while the same edit is still current, so a newer
        // session's state is left alone.
        modsEditBusy = true;
        PublishModsEditor("Importing local media…", false);
        // Importer progress is dropped once the edit is replaced or cancelled.
        var progress = new Progress<string>(message => { if (modsEdit == edit && !cancellation.IsCancellationRequested) PublishModsEditor(message, true); });
        try
        {
            var draft = edit.Draft;
            // A draft without customization starts from default options.
            var customization = draft.Customization ?? new ModsCustomizationOptions();
            if (target == "clockDesign") draft = draft with { Customization = customization with { Clock = await System.Threading.Tasks.Task.Run(() => { using var _ = Performance.Begin("ClockDesignImport"); var design = ConcurrentJsonFile.Read(picker.FileName, ModebrowserJsonContext.Default.ClockDesignExport); return ClockDesign.Import(design); }, cancellation) } };
            else if (target == "clockFace") { string face = await System.Threading.Tasks.Task.Run(() => { using var _ = Performance.Begin("ClockFaceImport"); return AppearanceMediaStore.ImportClockFace(picker.FileName); }, cancellation); draft = draft with { Customization = customization with { Clock = customization.Clock with { FaceAsset = face, Style = customization.Clock.Style == "digital" ? "watch" : customization.Clock.Style } } }; }
            else if (target == "wordmarkPicture") { string picture = await System.Threading.Tasks.Task.Run(() => { using var _ = Performance.Begin("WordmarkImport"); return AppearanceMediaStore.ImportWordmark(picker.FileName); }, cancellation); draft = draft with { Customization = customization with { WordmarkPicture = picture } }; }
            else if (target == "audio" || target == "privateAudio" || target == "wallpaper")
            {
                // Only a wallpaper ending in .mp4 goes through the video converter; "clip.MP4"
                // matches because the compare ignores case. Audio, .webm and images go through
                // AppearanceMediaStore.Import.
                string local = target == "wallpaper" && Path.GetExtension(picker.FileName).Equals(".mp4", StringComparison.OrdinalIgnoreCase)
                    ? await ModsVideoConverter.ImportMp4Async(picker.FileName, progress, cancellation)
                    : await System.Threading.Tasks.Task.Run(() => AppearanceMediaStore.Import(picker.FileName), cancellation);
                if (target == "audio") draft = draft with { ModAmbientTrack = local };
                else if (target == "privateAudio") draft = draft with { PrivateAmbientTrack = local };
                else draft = draft with { ModBackground = local, Appearance = AppearanceOptions.From(draft) with { BackgroundAsset = local } };
            }
            else if (target == "shortcutImage" || target == "shortcutVideo")
            {
                // Valid ids are the saved link ids plus the saved folder ids, or none when nothing
                // is saved.
                var existing = services.HomeShortcuts.Read() is { } saved ? saved.Links.Select(link => link.Id).Concat(saved.Folders.Select(folder => folder.Id)).ToArray() : Array.Empty<string>();
                // An empty selection, or any id that matches no saved shortcut or folder, rejects the
                // import.
                if (ids.Length == 0 || ids.Any(id => !existing.Contains(id))) throw new ArgumentException("Select existing shortcuts or folders first.");
                var imported = await services.ShortcutMedia.ImportAsync(picker.FileName, new ShortcutImportOptions(0, 10, 0), progress, cancellation);
                // If another edit took over during the import, the lease is disposed here.
                // Otherwise it joins modsEditLeases and stays with this edit.
                if (!ReferenceEquals(modsEdit, edit)) { imported.Lease.Dispose(); return; }
                modsEditLeases.Add(imported.Lease);
                // Visuals for the selected ids are replaced, and the rest are kept in order. For
                // example, existing visuals for "a" and "c" with ids ["a","b"] become c, a, b.
                // Each new visual points at the one imported asset, centred at zoom 1.
                customization = customization with { Shortcuts = customization.Shortcuts.Where(shortcut => !ids.Contains(shortcut.Id))
                    .Concat(ids.Select(id => new ShortcutVisual(id, Kind: target == "shortcutImage" ? "image" : "animation",
                        AssetId: imported.Asset.Id, FocalX: 0.5, FocalY: 0.5, Zoom: 1))).ToArray() };
                draft = draft with { Customization = customization };
            }
            else if (target == "toolbar")
            {
                string asset = await System.Threading.Tasks.Task.Run(() => { using var _ = Performance.Begin("ToolbarImport"); return AppearanceMediaStore.ImportToolbarIcon(picker.FileName, false); }, cancellation);
                // Each slot holds one icon: the old assignment for the slot is removed before the
                // new one is appended.
                draft = draft with { Customization = customization with { ToolbarIcons = customization.ToolbarIcons.Where(item => item.Slot != slot)
                    .Append(new ToolbarIconAssignment(slot, asset)).ToArray() } };
            }
            else if (target == "tabImage")
            {
                string image = await System.Threading.Tasks.Task.Run(() => { using var _ = Performance.Begin("TabVisualImport"); return AppearanceMediaStore.ImportToolbarIcon(picker.FileName, true); }, cancellation);
                // The imported picture becomes the tab skin, with an empty second field and 0.65.
                draft = draft with { Customization = customization with { TabSkin = new TabSkinOptions(image, "", .65) } };
            }
            else if (target == "tabVideo")
            {
                var skin = await TabSkinStore.ImportVideoAsync(picker.FileName, progress, cancellation);
                draft = draft with { Customization = customization with { TabSkin = skin } };
            }
            // This last staleness check runs before anything is applied. If Validate throws, the
            // edit keeps its previous draft.
            if (!ReferenceEquals(modsEdit, edit) || cancellation.IsCancellationRequested) return;
            SettingsStore.Validate(draft);
            edit.Update(draft);
            RefreshModsPreview();
            PublishModsEditor("Preview ready. Save to keep it.", true);
        }
        finally { if (ReferenceEquals(modsEdit, edit)) { modsEditBusy = false; PublishModsEditor(null, false); } }
    }
    /// <summary>
    /// When GuardModsIntent returns false, this call stops; the callback it receives starts the
    /// method again.
    /// </summary>
    private async System.Threading.Tasks.Task NavigateBackAsync()
    {
        if (!GuardModsIntent(() => _ = NavigateBackAsync())) return;
        var tab = activeTab;
        // Back does nothing without an initialized, current, non-burning tab browser, or while
        // browsing data is being cleared.
        if (tab is null || !IsCurrentBrowser(tab, tab.Browser) || tab.IsBurning || clearingBrowsingData || !tab.Browser.IsBrowserInitialized) return;
        var browser = tab.Browser;
        string originalAddress = browser.Address;
        // This snapshot is compared with the version read after the history await.
        int? originalSurfaceVersion = (browser as TabWebBrowser)?.Presentation.Version;
        // Popups are closed on both the settings path and the history path.
        CloseAllPopups();
        if (IsSettingsPage(originalAddress))
        {
            if (!NativeRenderer.LorrolixCanRunScripts(browser)) return;
            string restoreAddress = StartAddressFor(tab);
            // The presentation is prepared for the start address first. The script then replaces
            // the location only if the current URL's protocol, host and decoded path match
            // settingsAddress, ignoring case, so a page that has already moved on is not
            // redirected.
            PrepareBrowserPresentation(tab, browser, restoreAddress);
            // A Home surface has no comparable back-stack entry; any active
            // settings path may return to exactly the selected start address.
            _ = browser.ExecuteScriptAsync("(() => { const expected = new URL(" + JsonSerializer.Serialize(settingsAddress) + "); const current = new URL(location.href); " +
                "if (current.protocol === expected.protocol && current.hostname.toLowerCase() === expected.hostname.toLowerCase() && decodeURIComponent(current.pathname).toLowerCase() === decodeURIComponent(expected.pathname).toLowerCase()) " +
                "location.replace(" + JsonSerializer.Serialize(restoreAddress) + "); })();");
            // The script task is not awaited; Back ends here for settings pages.
            return;
        }
        try
        {
            using var devTools = browser.GetDevToolsClient();
            // Both DevTools calls are awaited with a two-second limit.
            GetNavigationHistoryResponse history = await ObservedTasks.WaitObservedAsync(devTools.Page.GetNavigationHistoryAsync(), TimeSpan.FromSeconds(2));
            // The native call completed off the UI thread. Any tab, engine, or
            // already-completed native navigation makes this Back request stale.
            int? engineVersion = (browser as TabWebBrowser)?.Presentation.Version;
            if (!ReferenceEquals(activeTab, tab) || !IsCurrentBrowser(tab, browser) ||
                browser.Address != originalAddress || tab.IsBurning || engineVersion != originalSurfaceVersion) return;
            // Only entries before the current index count, and chrome-error pages are skipped.
            // With history [A, chrome-error, B] and CurrentIndex 2, the candidates are A and the
            // error page, so A is chosen.
            NavigationEntry? entry = history.Entries.Take(history.CurrentIndex)
                .LastOrDefault(item => !item.Url.StartsWith("chrome-error://", StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                // With no usable entry, an error page goes to startAddress; any other page just
                // disables the Back button.
                if (IsErrorPage(originalAddress)) Navigate(tab, startAddress);
                else BackButton.IsEnabled = false;
                return;
            }
            await ObservedTasks.WaitObservedAsync(devTools.Page.NavigateToHistoryEntryAsync(entry.Id), TimeSpan.FromSeconds(2));
        }
        catch (Exception exception)
        {
            // Exceptions from the DevTools calls or the waits are logged as a warning and not
            // rethrown.
            Trace.TraceWarning("Back navigation skipped: {0}", exception.Message);
        }
    }
}
