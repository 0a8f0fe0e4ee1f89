/*
 * Runs an appearance editor hosted inside one tab's start page. The window pushes state to page
 * script through window.lorrolixModsEditor and receives actions back through
 * ReceiveModsEditMessage. An edit session holds the draft plus the settings and shortcut revisions
 * it started from, while window fields record the editor tab, document id and token that every
 * incoming message must match. Drafts from the page are validated, merged and previewed live, and
 * on save they are committed under the shortcuts lock after every referenced asset is checked.
 * Leaving the editor by navigation or any other guarded intent goes through GuardModsIntent, which
 * snapshots the page draft, asks to save, discard or stay when needed, and then runs the deferred
 * action.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf.HwndHost;
using Microsoft.Win32;

namespace Lorrolix.Shell;

public partial class MainWindow : IStyleConnector
{
    /// <summary>
    /// Sends the full editor state to the editor page, and returns silently when the window is
    /// closed, there is no editor tab, the presentation is still waiting or has no document id, the
    /// address is not a normal start page, or shortcuts cannot be read.
    /// </summary>
    private void PublishModsEditor(string? message = null, bool replaceDraft = false)
    {
        var tab = modsEditTab;
        if (closed || tab?.Browser is not TabWebBrowser browser ||
            browser.Presentation is not { IsWaiting: false } presentation ||
            presentation.DocumentId is not { } document)
            return;
        if (!IsNormalStartPage(browser.Address)) return;
        var homepageShortcuts = services.HomeShortcuts.Read();
        if (homepageShortcuts is null) return;
        // The session is created only on the first publish, so later publishes reuse the draft and
        // keep edits; a new session starts its client revision at 0.
        if (modsEdit is null)
        {
            modsEdit = new(ModsBaseline(homepageShortcuts), settings.AppearanceRevision,
                homepageShortcuts.Revision);
            modsClientRevision = 0;
        }
        // Recorded so ValidModsEditor can reject messages from any other document loaded in the
        // tab.
        modsEditDocument = document;
        var referencedShortcuts = modsEdit.Draft.Customization?.Shortcuts ?? [];
        // Written with Volatile.Write because CancelModsNavigation reads it with Volatile.Read.
        Volatile.Write(ref modsGuardBrowser, tab.Browser);
        var shortcutMedia = new List<object?>();
        // Distinct describes each shortcut asset once even when several shortcuts share it; ids
        // that no longer resolve are skipped.
        foreach (var assetId in referencedShortcuts.Select(shortcut => shortcut.AssetId).OfType<string>().Distinct())
        {
            var asset = services.ShortcutMedia.Resolve(assetId);
            if (asset != null) shortcutMedia.Add(services.ShortcutMedia.Describe(asset));
        }
        var toolbarIcons = (modsEdit.Draft.Customization?.ToolbarIcons ?? [])
            .Select(i => new { i.Slot, url = ToolbarIconStore.Resolve(i.Asset)?.AbsoluteUri }).ToArray();
        // With no customization, an empty skin with the same fallback that RequireModsAssets uses
        // is resolved.
        var skin = modsEdit.Draft.Customization?.TabSkin ?? new("", "", 0.65);
        // A preset read failure travels to the page as presetsError instead of aborting the
        // publish.
        var presets = ReadModsPresets(out var presetError);
        // sidebarOpen is true only when the sidebar is visible and wider than one tool tile;
        // replaceDraft is passed through unchanged, and reload sets it to true.
        var envelope = new
        {
            token = modsEditToken, documentId = document, preferences = modsEdit.Draft,
            shortcuts = homepageShortcuts,
            assets = shortcutMedia,
            icons = toolbarIcons, presets, presetsError = presetError,
            sidebarOpen = VerticalSidebar.Visibility == Visibility.Visible &&
                VerticalSidebar.ActualWidth > ToolTileSize,
            musicWidgetViewport = MusicWidgetViewport(), musicWidgetMinimum = MusicWidgetMinimum(),
            sidebarWidth = VerticalSidebar.ActualWidth,
            tabPoster = TabSkinStore.ResolveImage(skin.Image)?.AbsoluteUri,
            tabVideo = TabSkinStore.ResolveVideo(skin.Video)?.AbsoluteUri,
            clockFace = ModsMediaStore.Resolve(modsEdit.Draft.Customization?.Clock.FaceAsset ?? "")?.AbsoluteUri,
            wordmarkPicture = ModsMediaStore.Resolve(modsEdit.Draft.Customization?.WordmarkPicture ?? "")?.AbsoluteUri,
            wallpaper = ModsMediaStore.Resolve(modsEdit.Draft.ModBackground)?.AbsoluteUri,
            logo = ToolbarIconStore.Resolve(modsEdit.Draft.Customization?.ToolbarIcons.FirstOrDefault(
                i => i.Slot == "logo")?.Asset ?? "")?.AbsoluteUri,
            busy = modsEditBusy, saving = modsEdit.IsSaving, clientRevision = modsClientRevision, replaceDraft,
            dirty = modsEdit.IsDirty, samplePlaying = modsSoundPreview, message
        };
        var json = JsonSerializer.Serialize(envelope, ModsJson);
        // The optional call means nothing runs if the page script has not defined the editor, and
        // the document id limits execution to that document.
        ExecuteDashboardScript(tab, $"window.lorrolixModsEditor?.receive({json});", document);
    }

    /// <summary>
    /// Sends the saved design, not any draft, to a non-private start page.
    /// </summary>
    private void PublishSavedModsVisuals(BrowserTab tab)
    {
        if (!IsNormalStartPage(tab.Address) || tab.IsPrivate) return;
        var preferences = AppearancePreferences;
        var saved = preferences.Customization ?? new ModsCustomizationOptions();
        var homepageShortcuts = services.HomeShortcuts.Read();
        IEnumerable<string> existingIds = homepageShortcuts is null
            ? []
            : homepageShortcuts.Links.Select(link => link.Id)
                .Concat(homepageShortcuts.Folders.Select(folder => folder.Id));
        // The saved customization is limited against the link and folder ids that exist now; when
        // shortcuts cannot be read that id list is empty.
        var customization = saved.ForExistingShortcuts(existingIds);
        var shortcutMedia = customization.Shortcuts.Select(shortcut => shortcut.AssetId).OfType<string>().Distinct()
            .Select(id => services.ShortcutMedia.Resolve(id)).OfType<ShortcutAsset>()
            .Select<ShortcutAsset, object>(services.ShortcutMedia.Describe).ToArray();
        var logoIcon = customization.ToolbarIcons.FirstOrDefault(i => i.Slot == "logo");
        // configuration stays null when nothing is saved, even though an empty customization
        // object is still used to resolve assets.
        var json = JsonSerializer.Serialize(new
        {
            configuration = preferences.Customization is null ? null : customization,
            assets = shortcutMedia,
            tileSize = AppearanceOptions.From(preferences).TileSize,
            clockFace = ModsMediaStore.Resolve(customization.Clock.FaceAsset)?.AbsoluteUri,
            wordmarkPicture = ModsMediaStore.Resolve(customization.WordmarkPicture)?.AbsoluteUri,
            logo = logoIcon is null ? null : ToolbarIconStore.Resolve(logoIcon.Asset)?.AbsoluteUri
        }, ModsJson);
        ExecuteDashboardScript(tab, $"window.lorrolixModsEditor?.applySaved({json});", null);
    }

    /// <summary>
    /// Checks the message shape on the calling thread: documentId, token and action must be strings
    /// and action at most 40 characters; a missing or longer-than-262144-character json becomes
    /// "{}".
    /// </summary>
    private void ReceiveModsEditMessage(BrowserTab tab, ChromiumWebBrowser browser,
        IDictionary<string, object?> message)
    {
        if (!message.TryGetValue("documentId", out var documentRaw) || documentRaw is not string documentId ||
            !message.TryGetValue("token", out var tokenRaw) || tokenRaw is not string token ||
            !message.TryGetValue("action", out var actionRaw) || actionRaw is not string action ||
            action.Length > 40)
            return;
        var json = message.TryGetValue("json", out var raw) && raw is string value && value.Length <= 262144
            ? value : "{}";
        // The editor is re-validated on the UI thread because it may have closed or changed
        // between receipt and execution.
        QueueUi(async () =>
        {
            if (!ValidModsEditor(tab, browser, documentId, token)) return;
            try
            {
                // While a save runs, every action including cancel is refused with a message.
                if (modsEdit!.IsSaving)
                {
                    PublishModsEditor("Saving changes. Wait for Save to finish before editing or leaving.");
                    return;
                }
                // Cancel is checked before the busy flag so it still works during an import.
                if (action == "cancel")
                {
                    EndModsEditor();
                    return;
                }
                // All other actions are dropped silently while busy.
                if (modsEditBusy) return;
                if (action == "save")
                {
                    // The draft in the save message is applied first, so the committed draft
                    // matches what the page showed.
                    ApplyModsDraft(json);
                    await SaveModsEditorAsync();
                    return;
                }
                if (action == "reload")
                {
                    // Reload rebuilds the session from freshly reloaded settings and shortcuts,
                    // resets the client revision and tells the page to replace its draft.
                    settings.Reload();
                    modsEdit.TryRetire();
                    var homepageShortcuts = services.HomeShortcuts.Read();
                    modsEdit = new(ModsBaseline(homepageShortcuts), settings.AppearanceRevision,
                        homepageShortcuts.Revision);
                    modsClientRevision = 0;
                    RefreshModsPreview();
                    PublishModsEditor("Saved design reloaded.", true);
                    return;
                }
                if (action == "update")
                {
                    // Revisions must lie in 0 to 1,000,000,000 and not be older than the last
                    // accepted one; with 5 accepted, a late 4 is dropped while 5 or 6 is applied.
                    // A non-numeric value throws and is reported by the catch below.
                    if (!message.TryGetValue("clientRevision", out var revisionRaw)) return;
                    var revision = Convert.ToInt64(revisionRaw, CultureInfo.InvariantCulture);
                    if (revision is < 0 or > 1_000_000_000L || revision < modsClientRevision) return;
                    ApplyModsDraft(json, revision);
                    return;
                }
                if (action.StartsWith("preset.", StringComparison.Ordinal))
                {
                    // Saving or exporting a preset requires the page's revision to equal the last
                    // accepted one; an invalid update throws in ApplyModsDraft before the revision
                    // advances, so the page cannot save a design the window rejected.
                    if (action is "preset.save" or "preset.export" &&
                        (!message.TryGetValue("clientRevision", out var revisionRaw) ||
                            Convert.ToInt64(revisionRaw, CultureInfo.InvariantCulture) != modsClientRevision))
                        throw new InvalidOperationException(
                            "The current design was not accepted. Correct its invalid values before saving or exporting a preset.");
                    await ManageModsPresetAsync(action, json);
                    return;
                }
                if (action == "sidebar.reset")
                {
                    ResetVerticalSidebar();
                    PublishModsEditor("Sidebar tabs returned to the top row. Websites remain open; this workspace action applies immediately.");
                    return;
                }
                if (action == "cleanup")
                {
                    // Cleanup spans all windows: it refuses while any is busy and keeps every
                    // asset referenced by an open session's draft or by the saved customization.
                    if (application.BrowserWindows.Any(w => w.modsEditBusy)) throw new InvalidOperationException("Wait for other imports or saves to finish.");
                    var designs = application.BrowserWindows
                        .Select(w => w.modsEdit?.Draft.Customization).OfType<ModsCustomizationOptions>()
                        .Append(settings.Current.Customization ?? new()).ToArray();
                    var usedIcons = designs.SelectMany(c => c.ToolbarIcons.Select(i => i.Asset)).ToHashSet(StringComparer.Ordinal);
                    var usedSkins = designs.SelectMany(c => new[] { c.TabSkin.Image, c.TabSkin.Video }).ToHashSet(StringComparer.Ordinal);
                    var removed = ToolbarIconStore.RemoveUnused(ToolbarIconStore.DirectoryPath, usedIcons) + ToolbarIconStore.RemoveUnused(TabSkinStore.DirectoryPath, usedSkins);
                    PublishModsEditor($"{removed} unused artwork files removed. Original source files were not changed.");
                    return;
                }
                if (action == "sound")
                {
                    using JsonDocument document = JsonDocument.Parse(json);
                    bool privateVariant = document.RootElement.TryGetProperty("private", out var privateElement) &&
                        privateElement.ValueKind == JsonValueKind.True;
                    // Toggles the sample: when it is not playing it starts; when it is playing
                    // with the other variant it stays on and switches; when it is playing with the
                    // same variant it stops.
                    modsSoundPreview = modsSoundPreview && modsPrivateSoundPreview != privateVariant ||
                        !modsSoundPreview;
                    modsPrivateSoundPreview = privateVariant;
                    // Cleared before RefreshModsVisibility so the previewed track is not treated
                    // as already finished.
                    ambientCompleted = false;
                    RefreshModsVisibility();
                    PublishModsEditor();
                    return;
                }
                if (action == "clock.export")
                {
                    // Exports the clock of the current draft, not the saved design.
                    SaveFileDialog dialog = new()
                    {
                        Title = "Export clock design", Filter = "Lorrolix clock design|*.json",
                        FileName = "Lorrolix-clock.json", DefaultExt = ".json", AddExtension = true
                    };
                    if (dialog.ShowDialog(this) == true)
                        File.WriteAllText(dialog.FileName, ClockDesignStore.Export(
                            modsEdit.Draft.Customization?.Clock ?? new()));
                    return;
                }
                if (action == "import") await OpenAppearanceImportAsync(json);
            }
            catch (Exception error)
            {
                // Any failure, including bad JSON or a revision conversion error, is shown in the
                // editor while a session exists.
                if (modsEdit is not null) PublishModsEditor(error.Message);
            }
        }, DispatcherPriority.Normal);
    }

    /// <summary>
    /// Every condition must hold: window open, not clearing data, a non-private editor tab, a live
    /// session, a matching token and document id on both the window and the browser's presentation,
    /// the tab's current browser, and a normal start page.
    /// </summary>
    private bool ValidModsEditor(BrowserTab tab, ChromiumWebBrowser browser, string documentId, string token) =>
        !closed && !clearingBrowsingData && !tab.IsPrivate && ReferenceEquals(tab, modsEditTab) &&
        modsEdit is not null && modsEditToken == token && modsEditDocument == documentId &&
        IsCurrentBrowser(tab, browser) &&
        browser is TabWebBrowser { Presentation: { } presentation } && presentation.DocumentId == documentId &&
        IsNormalStartPage(browser.Address);

    /// <summary>
    /// Deserializes a whole preferences object but copies only the editor-owned fields onto the
    /// existing draft, so other preferences in the draft are kept.
    /// </summary>
    private void ApplyModsDraft(string json, long? clientRevision = null)
    {
        if (modsEdit is null) return;
        var envelope = JsonSerializer.Deserialize<BrowserPreferences>(json, ModsJson) ??
            throw new ArgumentException("The draft is empty.");
        // Validation and the missing-appearance check both throw before the session is touched, so
        // a bad draft leaves the session and the revision unchanged.
        SettingsStore.Validate(envelope);
        if (envelope.Appearance is null || envelope.Customization is null)
            throw new ArgumentException("The draft is missing its appearance.");
        var draft = modsEdit.Draft with
        {
            Appearance = envelope.Appearance, Customization = envelope.Customization,
            ModBackground = envelope.ModBackground, ModAmbientTrack = envelope.ModAmbientTrack,
            ModAudioEnabled = envelope.ModAudioEnabled, ModAudioMuted = envelope.ModAudioMuted,
            ModAudioLoop = envelope.ModAudioLoop, ModAudioVolume = envelope.ModAudioVolume,
            ModAudioScope = envelope.ModAudioScope, ModAudioHosts = envelope.ModAudioHosts,
            PrivateAmbientTrack = envelope.PrivateAmbientTrack, PrivateAudioEnabled = envelope.PrivateAudioEnabled,
            PrivateAudioMuted = envelope.PrivateAudioMuted, PrivateAudioLoop = envelope.PrivateAudioLoop,
            PrivateAudioVolume = envelope.PrivateAudioVolume, MusicWidgetEnabled = envelope.MusicWidgetEnabled,
            UiAccentColor = envelope.UiAccentColor
        };
        // Appearance.Apply runs after the field copy, so values it derives are applied on top of
        // the copied fields.
        draft = envelope.Appearance.Apply(draft);
        modsEdit.Update(draft);
        // The revision is recorded only after Update succeeds; the save, reload and snapshot paths
        // pass none.
        if (clientRevision != null) modsClientRevision = clientRevision.Value;
        RefreshModsPreview();
        // Only the dirty flag is reported back, so the page learns whether the draft differs
        // without a full republish.
        if (modsEditTab is { } editorTab && modsEditDocument is { } editorDocument)
            ExecuteDashboardScript(editorTab, $"window.lorrolixModsEditor?.status({JsonSerializer.Serialize(new { dirty = modsEdit.IsDirty })});", editorDocument);
    }

    /// <summary>
    /// Reapplies every appearance layer in order, then restyles each start page tab, telling it
    /// whether an edit session is active.
    /// </summary>
    private void RefreshModsPreview()
    {
        if (closed) return;
        ApplyAppearancePreferences();
        ApplyShellPresentation();
        ApplyModsPreferences();
        ApplyModsVisuals();
        ApplyMusicWidgetPreferences();
        RefreshShortcutFolders();
        foreach (var dashboard in tabs.Where(t => IsNormalStartPage(t.Address)))
            ApplyDashboardAppearance(dashboard, modsEdit is not null);
    }

    /// <summary>
    /// Returns true when there is no session and false when the save is refused, fails or is
    /// overtaken. The session is captured locally so a replacement during the await can be
    /// detected.
    /// </summary>
    private async Task<bool> SaveModsEditorAsync()
    {
        ModsEditSession<BrowserPreferences>? saving = modsEdit;
        if (saving is null) return true;
        if (modsEditBusy)
        {
            PublishModsEditor("Wait for the current import to finish, or Cancel.");
            return false;
        }
        // A false TryBeginSave returns false with no message.
        if (!saving.TryBeginSave()) return false;
        modsEditBusy = true;
        PublishModsEditor();
        try
        {
            // Commit runs off the UI thread. Under the shortcuts gate it requires the shortcut
            // revision to still equal the session's, checks every asset, and applies the draft
            // against the settings revision the session started from.
            await Task.Run(() => saving.Commit(settings.AppearanceRevision,
                services.HomeShortcuts.Read()?.Revision ?? 0, draft =>
            {
                lock (services.HomeShortcuts.Gate)
                {
                    if (services.HomeShortcuts.Read()?.Revision != saving.ShortcutRevision)
                        throw new InvalidOperationException("Shortcuts changed in another window. Reload the saved design.");
                    RequireModsAssets(draft);
                    settings.ApplyMods(draft, saving.SettingsRevision);
                }
            }));
            // If another session replaced this one during the await, it is left open and the save
            // reports false.
            if (!ReferenceEquals(modsEdit, saving)) return false;
            // Finishing before EndModsEditor keeps TryRetire there from treating the session as
            // still saving.
            saving.FinishSaving();
            EndModsEditor();
            return true;
        }
        catch (Exception error)
        {
            PublishModsEditor(error.Message);
            return false;
        }
        finally
        {
            // Runs on every path, including failures, so the session never stays marked as saving;
            // the busy flag clears and a surviving editor is republished.
            saving.FinishSaving();
            modsEditBusy = false;
            if (modsEdit != null) PublishModsEditor();
        }
    }

    /// <summary>
    /// Throws an IOException at the first draft reference that no longer resolves; empty media
    /// names are skipped and built-in icons need no file.
    /// </summary>
    private void RequireModsAssets(BrowserPreferences draft)
    {
        foreach (var asset in new[] { draft.ModBackground, draft.ModAmbientTrack, draft.PrivateAmbientTrack,
            draft.Customization?.Clock.FaceAsset ?? "", draft.Customization?.WordmarkPicture ?? "" })
            if (asset.Length > 0 && ModsMediaStore.Resolve(asset) is null)
                throw new IOException("Selected wallpaper or music is missing. Relink it or reset it.");
        foreach (var assignment in draft.Customization?.ToolbarIcons ?? [])
            if (!ModsCustomizationOptions.BuiltinIcon(assignment.Asset) && ToolbarIconStore.Resolve(assignment.Asset) is null)
                throw new IOException("Selected icon artwork is missing.");
        foreach (var shortcut in draft.Customization?.Shortcuts ?? [])
        {
            // Shortcuts are read inside the loop and assumed readable, since Commit already
            // compared their revision.
            var documentShortcuts = services.HomeShortcuts.Read()!;
            if (!documentShortcuts.Links.Any(link => link.Id == shortcut.Id) &&
                !documentShortcuts.Folders.Any(folder => folder.Id == shortcut.Id))
                throw new IOException("A customized shortcut or folder no longer exists. Reload the saved design.");
            if (shortcut.AssetId is { } assetId &&
                services.ShortcutMedia.Resolve(assetId)?.Kind != shortcut.Kind)
                throw new IOException("Selected shortcut artwork is missing or damaged.");
        }
        var folders = services.HomeShortcuts.Read()!;
        foreach (var id in (draft.Customization?.SidebarFolderIds ?? [])
            .Concat(draft.Customization?.HomepageFolderIds ?? []))
            if (folders.Folders.All(folder => folder.Id != id))
                throw new IOException("A sidebar folder no longer exists. Reload the saved design.");
        // A size entry is kept only for the clock, the logo, a known element id, or an existing
        // link or folder.
        foreach (var size in draft.Customization?.Sizes ?? [])
            if (size.Id is not "clock" and not "logo" &&
                !ModsCustomizationOptions.ElementIds.Contains(size.Id, StringComparer.Ordinal) &&
                folders.Links.All(link => link.Id != size.Id) &&
                folders.Folders.All(folder => folder.Id != size.Id))
                throw new IOException("A resized shortcut or folder no longer exists. Reload the saved design.");
        // The same fallback skin as the publish path, so an absent customization passes this
        // check.
        var skin = draft.Customization?.TabSkin ?? new("", "", 0.65);
        if (skin.Image.Length > 0 && TabSkinStore.ResolveImage(skin.Image) is null ||
            skin.Video.Length > 0 && TabSkinStore.ResolveVideo(skin.Video) is null)
            throw new IOException("Selected tab artwork is missing.");
    }

    /// <summary>
    /// Returns false and keeps the editor open while a save is still in progress; otherwise clears
    /// every editor field, cancels then disposes the lifetime, releases leases, closes the page
    /// editor and refreshes the preview back to saved settings.
    /// </summary>
    private bool EndModsEditor()
    {
        if (modsEdit is not null && !modsEdit.TryRetire())
        {
            PublishModsEditor("Saving changes. Wait for Save to finish before leaving.");
            return false;
        }
        // Tab and document are captured before the fields are cleared so the close script targets
        // the right document.
        var tab = modsEditTab;
        var document = modsEditDocument;
        modsEditLifetime?.Cancel();
        modsEditLifetime?.Dispose();
        modsEditLifetime = null;
        modsEdit = null;
        modsEditTab = null;
        modsEditDocument = modsEditToken = null;
        modsEditBusy = false;
        Volatile.Write(ref modsGuardBrowser, null);
        modsSoundPreview = modsPrivateSoundPreview = false;
        foreach (var lease in modsEditLeases) lease.Dispose();
        modsEditLeases.Clear();
        if (tab != null)
            ExecuteDashboardScript(tab, "window.lorrolixModsEditor?.close();", document);
        RefreshModsPreview();
        return true;
    }
    /// <summary>
    /// Returns true only when the caller may proceed now: no editor is open, or the call comes from
    /// a continuation already running. Otherwise it returns false and resolves the exit
    /// asynchronously; while one exit is pending, further intents are abandoned.
    /// </summary>
    private bool GuardModsIntent(Action continuation, Action? abandoned = null)
    {
        if (modsExitBypass || modsEditTab is null) return true;
        if (modsEdit?.IsSaving ?? false)
        {
            PublishModsEditor("Saving changes. Wait for Save to finish before leaving.");
            abandoned?.Invoke();
            return false;
        }
        if (modsExitPending)
        {
            abandoned?.Invoke();
            return false;
        }
        modsExitPending = true;
        _ = ResolveModsExitAsync(continuation, abandoned);
        return false;
    }

    /// <summary>
    /// Runs the continuation at most once, and calls abandoned on every path where it did not run,
    /// including stay, refused saves and exceptions.
    /// </summary>
    private async Task ResolveModsExitAsync(Action continuation, Action? abandoned = null)
    {
        var continued = false;
        string? invalidSave = null;
        try
        {
            if (modsEdit is not null && modsEditTab is { Browser: { } browser } &&
                NativeRenderer.LorrolixCanRunScripts(browser))
            {
                // Asks the page for its current draft, waiting at most 2 seconds.
                var response = await ObservedTasks.WaitObservedAsync(NativeRenderer.LorrolixEvaluateAsync(
                    browser, "window.lorrolixModsEditor?.snapshot()"), TimeSpan.FromSeconds(2));
                // A save may have started while the snapshot was awaited, so leaving is refused
                // again.
                if (modsEdit?.IsSaving ?? false)
                {
                    PublishModsEditor("Saving changes. Wait for Save to finish before leaving.");
                    return;
                }
                // Snapshot parsing or validation errors are stored rather than thrown, so the user
                // can still choose to stay or discard.
                if (response.Success && response.Result is string draftJson)
                    try { ApplyModsDraft(draftJson); }
                    catch (Exception error) when (error is ArgumentException or JsonException) { invalidSave = error.Message; }
            }
            // The dialog appears only for an invalid snapshot, a dirty draft or a busy editor; a
            // clean editor is simply closed.
            if (modsEdit is not null && (invalidSave is not null || modsEdit.IsDirty || modsEditBusy))
            {
                var choice = ShowModsExitDialog();
                if (choice == "stay") return;
                // Saving an invalid snapshot is refused with its error and the user stays in the
                // editor.
                if (choice == "save" && invalidSave is not null)
                {
                    PublishModsEditor(invalidSave);
                    return;
                }
                if ((choice == "save" && !await SaveModsEditorAsync()) ||
                    (choice == "discard" && !EndModsEditor()))
                    return;
            }
            else if (!EndModsEditor())
            {
                return;
            }
            // The bypass lets guarded calls made by the continuation itself pass straight through
            // GuardModsIntent.
            modsExitBypass = true;
            try
            {
                continued = true;
                continuation();
            }
            finally { modsExitBypass = false; }
        }
        catch (Exception error)
        {
            PublishModsEditor("Unable to leave safely: " + error.Message);
        }
        finally
        {
            modsExitPending = false;
            if (!continued) abandoned?.Invoke();
        }
    }

    private string? ShowModsExitDialog()
    {
        ModsExitDialog dialog = new(this);
        dialog.ShowDialog();
        return dialog.Result;
    }

    /// <summary>
    /// Returns true to cancel a navigation only when it comes from the editor's browser and leaves
    /// the start page. The address is then retried through the exit guard on the editor tab.
    /// </summary>
    private bool CancelModsNavigation(ChromiumWebBrowser browser, string address)
    {
        if (!ReferenceEquals(Volatile.Read(ref modsGuardBrowser), browser) ||
            IsNormalStartPage(address)) return false;
        QueueUi(() => { if (modsEditTab is { } editorTab) GuardModsIntent(() => Navigate(editorTab, address)); },
            DispatcherPriority.Normal);
        return true;
    }
}
