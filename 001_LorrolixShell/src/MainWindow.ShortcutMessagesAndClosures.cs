/*
 * Handles the JSON messages that a tab's shortcut dashboard page sends to the shell, and holds
 * small state objects used as callbacks by other shell features. Handle branches on the message
 * type. Some branches only read or answer, such as loading or migrating shortcuts, releasing stale
 * render assets, or cancelling media work. The rest change state, and they are refused for private
 * or inactive pages. Several changes pass through GuardModsIntent with a copied message to replay
 * and a refusal reply. Stored revision numbers are compared with the page's revision before
 * acting. The other classes cover side-peek hiding, site data and permission clearing, study tab
 * placement, tab drag previews, tab group menus, and per-tab favicon and audio hooks.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CefSharp;
using CefSharp.DevTools.Network;
using CefSharp.Structs;
using CefSharp.Web;
using CefSharp.Wpf.HwndHost;
using Microsoft.Win32;
using Lorrolix.Shell.DevTools;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using File = System.IO.File;
using Size = System.Windows.Size;
using BrowserWindow = Lorrolix.Shell.BrowserExperience.BrowserWindow;
using System.Windows.Shell;
using WpfPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    private sealed partial class ShortcutMediaRequest
    {
        /// <summary>
        /// Branches on the message type and answers at most once per call. A reply comes from
        /// SendHomeShortcuts, SendShortcutMediaReply, SendShortcutMediaResult or an error message,
        /// or from the import started at the end. Some branches return with no reply at all.
        /// </summary>
        internal void Handle()
        {
            // If the tab, browser and document id no longer pass IsShortcutMediaDocument, the
            // message is dropped without any reply, not even an error.
            if (!owner.IsShortcutMediaDocument(tab, browser, documentId))
            {
                return;
            }

            // The exception filter below turns the listed exception types into an error reply
            // carrying ex.Message. The texts thrown in this block are therefore what the page
            // shows. Any other exception type leaves this method.
            try
            {
                if (type == "lorrolix.shortcuts.read")
                {
                    var document = owner.services.HomeShortcuts.Read();
                    // A null Read means there is no stored document yet. A private tab gets the
                    // defaults without migrating. Any other tab migrates from the legacy payload
                    // the page sent in json.
                    if (document is null)
                    {
                        if (tab.IsPrivate)
                        {
                            document = HomeShortcutStore.Defaults();
                        }
                        else
                        {
                            // With no payload, the read fails with an error instead of falling
                            // back to defaults, and Migrate is never called.
                            if (json is null)
                            {
                                throw new ArgumentException("The legacy shortcut storage could not be read. It has been preserved; choose Reset shortcuts only if you want the default links.");
                            }

                            using var legacyResult = JsonDocument.Parse(json);
                            var outcome = legacyResult.RootElement;
                            // The payload must contain "available": true. A missing property,
                            // false, or any other value all throw.
                            if (!outcome.TryGetProperty("available", out var available) || available.ValueKind != JsonValueKind.True)
                            {
                                throw new ArgumentException("The legacy shortcut storage is unavailable. Existing links have been preserved.");
                            }

                            // Migrate receives the "legacy" string when there is one. For example,
                            // {"available":true} with no legacy property calls Migrate(null).
                            var legacy = outcome.TryGetProperty("legacy", out var serialized) && serialized.ValueKind == JsonValueKind.String ? serialized.GetString() : null;
                            document = owner.services.HomeShortcuts.Migrate(legacy);
                        }
                    }

                    owner.SendHomeShortcuts(tab, documentId, requestId, document);
                }
                else if (type == "lorrolix.shortcuts.rendered")
                {
                    // A render report is ignored silently in three cases: there is no payload, the
                    // tab has no render lease, or the lease belongs to a different document id.
                    if (json is null || !owner.shortcutRenderLeases.TryGetValue(tab, out var rendered) || rendered.DocumentId != documentId)
                    {
                        return;
                    }

                    using var shortcutsRendered = JsonDocument.Parse(json);
                    var rendererReport = shortcutsRendered.RootElement;
                    // The reported revision must equal the lease's revision. For example, a report
                    // for revision 6 arriving after the lease moved to 7 is ignored, so an old
                    // render cannot release assets picked for the newer one.
                    if (!rendererReport.TryGetProperty("revision", out var reportedRevision) || !reportedRevision.TryGetInt64(out var staleRevision) || staleRevision != rendered.Revision)
                    {
                        return;
                    }

                    // Every asset id not in CurrentAssets has its lease disposed and is removed.
                    // ToArray takes a snapshot first, because removing entries while enumerating
                    // the dictionary's Keys would throw.
                    foreach (var staleAsset in rendered.Assets.Keys.Where(id => !rendered.CurrentAssets.Contains(id)).ToArray())
                    {
                        rendered.Assets[staleAsset].Lease.Dispose();
                        _ = rendered.Assets.Remove(staleAsset);
                    }
                }
                else if (type == "lorrolix.shortcuts.cancel")
                {
                    owner.CancelShortcutMedia(tab);
                }
                else if (type == "lorrolix.shortcuts.abort")
                {
                    owner.AbortShortcutMedia(tab);
                }
                else if (tab.IsPrivate || owner.activeTab != tab || !owner.IsActive || owner.WindowState == System.Windows.WindowState.Minimized)
                {
                    throw new InvalidOperationException("Homepage customization is read-only in private or inactive pages.");
                }
                else if (type == "lorrolix.shortcuts.reset")
                {
                    // The copied dictionary is captured by the replay closure. Later changes to
                    // message do not alter what gets replayed. When GuardModsIntent returns false,
                    // this call stops. SendResetRefused is the refusal reply passed with the
                    // closure.
                    var replay = new Dictionary<string, object>(message);
                    if (!owner.GuardModsIntent(() => owner.ReceiveShortcutMediaMessage(tab, browser, replay), SendResetRefused))
                    {
                        return;
                    }
                    // Any answer other than OK returns without a reply.
                    if (LorrolixMessageBox.Show(owner, "Restore the four default shortcuts? Native shortcut files are backed up when present, and imported covers stay in the library. If legacy storage was unavailable or exceeded the migration limit, recover/export it before resetting.", "Reset shortcuts", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    {
                        return;
                    }

                    // Pending media work for the tab is cancelled before the store is reset. The
                    // reset document is then sent back to the page.
                    owner.CancelShortcutMedia(tab);
                    owner.SendHomeShortcuts(tab, documentId, requestId, owner.services.HomeShortcuts.Reset());
                }
                else if (type == "lorrolix.shortcuts.folder.pin")
                {
                    if (json is null)
                    {
                        throw new ArgumentException("The folder placement is missing.");
                    }

                    using var parsedPlacement = JsonDocument.Parse(json);
                    var pinRoot = parsedPlacement.RootElement;
                    // The id must be a string, pinned must be a JSON boolean, and revision must be
                    // an Int64 equal to the stored revision. If there is no stored document, the
                    // comparison is null against a number, so the request throws. For example,
                    // page revision 4 against store revision 5 throws.
                    if (!pinRoot.TryGetProperty("id", out var pinnedFolder) || pinnedFolder.ValueKind != JsonValueKind.String || !pinRoot.TryGetProperty("pinned", out var pinned) ||
                        pinned.ValueKind is not (JsonValueKind.True or JsonValueKind.False) || !pinRoot.TryGetProperty("revision", out var replayRevision) || !replayRevision.TryGetInt64(out var expectedPlacementRevision) ||
                        owner.services.HomeShortcuts.Read()?.Revision != expectedPlacementRevision)
                    {
                        throw new InvalidOperationException("Folders changed. Reopen the menu and try again.");
                    }

                    // Validation runs before the guard, and a replayed message goes through this
                    // whole branch again.
                    var replay = new Dictionary<string, object>(message);
                    if (!owner.GuardModsIntent(() => owner.ReceiveShortcutMediaMessage(tab, browser, replay), SendPlacementRefused))
                    {
                        return;
                    }

                    // The null-forgiving operator relies on the ValueKind check above. After the
                    // placement is set, the freshly read document is sent back.
                    owner.SetFolderSidebarPlacement(pinnedFolder.GetString()!, pinned.GetBoolean());
                    owner.SendHomeShortcuts(tab, documentId, requestId, owner.services.HomeShortcuts.Read());
                }
                else if (type == "lorrolix.shortcuts.save" || type == "lorrolix.shortcuts.folders.save")
                {
                    // A null payload is reported with the save-limit message.
                    if (json is null)
                    {
                        throw new ArgumentException("Shortcut changes exceed the save limit.");
                    }

                    // A JSON literal null deserializes to null and is rejected here.
                    var document = JsonSerializer.Deserialize<HomeShortcutDocument>(json, HomeShortcutStore.Json) ?? throw new ArgumentException("The shortcut changes are invalid.");
                    var replay = new Dictionary<string, object>(message);
                    // A folders save always goes through the guard. A plain save goes through it
                    // only when ShortcutStructureChanged returns true. Any other plain save goes
                    // straight to the store.
                    if (type == "lorrolix.shortcuts.folders.save" || owner.ShortcutStructureChanged(document))
                    {
                        if (!owner.GuardModsIntent(() => owner.ReceiveShortcutMediaMessage(tab, browser, replay), SendChangesRefused))
                        {
                            return;
                        }
                    }

                    // The document's own Revision is passed as the expected revision. Pending
                    // media work is cancelled only after Save returns, so a failed save leaves it
                    // in place.
                    var saved = owner.services.HomeShortcuts.Save(document, document.Revision);
                    owner.CancelShortcutMedia(tab);
                    owner.SendHomeShortcuts(tab, documentId, requestId, saved);
                }
                else if (type == "lorrolix.shortcuts.homepage.edit.open")
                {
                    owner.OpenLiveModsEditor();
                }
                else if (type == "lorrolix.shortcuts.appearance.open")
                {
                    owner.OpenAppearanceEditor();
                }
                else if (type == "lorrolix.shortcuts.folder.appearance.open")
                {
                    if (json is null)
                    {
                        throw new ArgumentException("The folder is missing.");
                    }

                    using var parsed = JsonDocument.Parse(json);
                    // The root must be an object with a string folderId. Anything else gets the
                    // same "folder is missing" error as a null payload.
                    if (parsed.RootElement.ValueKind != JsonValueKind.Object || !parsed.RootElement.TryGetProperty("folderId", out var desiredFolder) || desiredFolder.ValueKind != JsonValueKind.String)
                    {
                        throw new ArgumentException("The folder is missing.");
                    }

                    var desiredFolderId = desiredFolder.GetString()!;
                    // A folder id that is no longer in the stored document, or a store with no
                    // document, is rejected before the editor opens.
                    if (owner.services.HomeShortcuts.Read() is not { } currentShortcuts || !currentShortcuts.Folders.Any(folder => folder.Id == desiredFolderId))
                    {
                        throw new ArgumentException("This folder was removed. Reopen its menu.");
                    }

                    owner.OpenLiveModsEditor();
                    // The folder is selected only when the editor tab and document are both set
                    // after OpenLiveModsEditor. JsonSerializer.Serialize turns the id into a
                    // quoted, escaped JavaScript string literal.
                    if (owner.modsEditTab is { } editTab && owner.modsEditDocument is { } editDocument)
                    {
                        owner.ExecuteDashboardScript(
                            editTab,
                            $"window.lorrolixModsEditor?.selectItem({JsonSerializer.Serialize(desiredFolderId)});",
                            editDocument);
                    }
                }
                else if (type == "lorrolix.shortcuts.library.manage")
                {
                    owner.OpenShortcutMediaLibrary();
                }
                else if (type == "lorrolix.shortcuts.decks.open")
                {
                    owner.OpenShortcutDecks();
                }
                else if (type == "lorrolix.shortcuts.pick" || type == "lorrolix.shortcuts.rebuild" || type == "lorrolix.shortcuts.reuse")
                {
                    if (json is null)
                    {
                        throw new ArgumentException("The media edit options are missing.");
                    }

                    using var parsed = JsonDocument.Parse(json);
                    var optionsRoot = parsed.RootElement;
                    // A missing or non-integer revision gets the same "Shortcuts changed" error as
                    // a stale one.
                    if (!optionsRoot.TryGetProperty("revision", out var revisionValue) || !revisionValue.TryGetInt64(out var expectedRevision))
                    {
                        throw new InvalidOperationException("Shortcuts changed. Close this editor and reopen it to use the latest state.");
                    }

                    var fresh = owner.services.HomeShortcuts.Read();
                    if (fresh is null || fresh.Revision != expectedRevision)
                    {
                        throw new InvalidOperationException("Shortcuts changed. Close this editor and reopen it to use the latest state.");
                    }

                    var linkId = optionsRoot.TryGetProperty("linkId", out var link) && link.ValueKind == JsonValueKind.String ? link.GetString() : null;
                    // A null linkId means there is no target. Otherwise the id must match either a
                    // stored link or a stored folder.
                    if (linkId is not null && !fresh.Links.Any(link => link.Id == linkId) && !fresh.Folders.Any(folder => folder.Id == linkId))
                    {
                        throw new InvalidOperationException("This shortcut or folder was removed.");
                    }

                    // Without an "options" property, the defaults (0, 10, 0) are used. "options":
                    // null deserializes to null and throws below.
                    var options = optionsRoot.TryGetProperty("options", out var optionsValue)
                        ? JsonSerializer.Deserialize<ShortcutImportOptions>(optionsValue.GetRawText(), HomeShortcutStore.Json)
                        : new ShortcutImportOptions(0, 10, 0);
                    if (options is null)
                    {
                        throw new ArgumentException("The loop options are invalid.");
                    }

                    string? source = null;
                    // An existing edit for another document, or one still importing (Busy), blocks
                    // all three operations.
                    if (owner.shortcutMediaEdits.TryGetValue(tab, out var current) && current is not null)
                    {
                        if (current.DocumentId != documentId || current.Busy)
                        {
                            throw new InvalidOperationException("Cancel the current import before choosing another cover.");
                        }
                    }

                    // Rebuild reuses the file picked earlier, with no dialog. It fails when no
                    // earlier edit or picked file exists.
                    if (type == "lorrolix.shortcuts.rebuild")
                    {
                        if (current?.PickedSource is null)
                        {
                            throw new InvalidOperationException("Choose a local GIF or video before changing its segment.");
                        }

                        source = current.PickedSource;
                    }

                    if (type == "lorrolix.shortcuts.reuse")
                    {
                        // Reuse shows the media library as a modal selector. The page's modal flag
                        // is set before ShowDialog and is always cleared in finally, even if the
                        // dialog throws.
                        var dialog = new ShortcutMediaLibraryWindow(owner, owner.services.ShortcutMedia, owner.services.HomeShortcuts, select: true);
                        bool? accepted;
                        owner.ExecuteDashboardScript(tab, "window.lorrolixDashboard?.setShortcutModal(true);", documentId);
                        try
                        {
                            accepted = dialog.ShowDialog();
                        }
                        finally
                        {
                            owner.ExecuteDashboardScript(tab, "window.lorrolixDashboard?.setShortcutModal(false);", documentId);
                        }
                        // ShowDialog runs a nested message loop, so the document or revision can
                        // change while it is open. In that case the selected lease is disposed and
                        // nothing is sent.
                        if (!owner.IsShortcutMediaDocument(tab, browser, documentId) || owner.services.HomeShortcuts.Read()?.Revision != expectedRevision)
                        {
                            dialog.Selected?.Lease.Dispose();
                            return;
                        }

                        // The last argument tells the page whether the current edit still has a
                        // picked file.
                        if (accepted != true || dialog.Selected is null)
                        {
                            owner.SendShortcutMediaReply(tab, documentId, requestId, "canceled", null, null, current?.PickedSource is not null);
                            return;
                        }

                        // History and Import are taken out of the old edit before
                        // CancelShortcutMedia runs on it. The old edit is left with an empty
                        // history and a null Import. The new edit holds the library selection and
                        // the carried history, and the replaced import is handed to Retain.
                        var retainedHistory = current?.History ?? [];
                        if (current is not null)
                        {
                            current.History = [];
                        }
                        var replacedImport = current?.Import;
                        if (current is not null)
                        {
                            current.Import = null;
                        }
                        owner.CancelShortcutMedia(tab);
                        var reused = new MainWindow.ShortcutMediaEdit(documentId, requestId, expectedRevision, linkId) { Import = dialog.Selected, History = retainedHistory };
                        reused.Retain(replacedImport);
                        owner.shortcutMediaEdits[tab] = reused;
                        owner.SendShortcutMediaResult(tab, reused, "imported", null, owner.services.ShortcutMedia.Describe(reused.Import.Asset));
                        return;
                    }

                    if (source is null)
                    {
                        // Kind defaults to "image" when absent or not a string. Any kind other
                        // than "image" gets the GIF and video filter.
                        var kind = optionsRoot.TryGetProperty("kind", out var kindValue) && kindValue.ValueKind == JsonValueKind.String ? kindValue.GetString() : "image";
                        var dialog = new OpenFileDialog
                        {
                            Title = $"Choose local shortcut {(kind == "image" ? "picture" : "animation")}",
                            Filter = kind == "image" ? "Pictures (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" : "GIF or video (*.gif;*.mp4;*.webm)|*.gif;*.mp4;*.webm",
                            CheckFileExists = true,
                            Multiselect = false
                        };
                        owner.ExecuteDashboardScript(tab, "window.lorrolixDashboard?.setShortcutModal(true);", documentId);
                        bool accepted;
                        // The same modal flag pairing as the library dialog, with the reset in
                        // finally.
                        try {
                            accepted = dialog.ShowDialog(owner) == true;
                        } finally {
                            owner.ExecuteDashboardScript(tab, "window.lorrolixDashboard?.setShortcutModal(false);", documentId);
                        }
                        // Cancelling the file dialog answers "canceled" and leaves the current
                        // edit untouched.
                        if (!accepted)
                        {
                            owner.SendShortcutMediaReply(tab, documentId, requestId, "canceled", null, null, current?.PickedSource is not null);
                            return;
                        }

                        source = dialog.FileName;
                    }

                    // The file dialog also runs a nested loop, so the document and revision are
                    // checked again. A mismatch returns with no reply.
                    if (!owner.IsShortcutMediaDocument(tab, browser, documentId) || owner.services.HomeShortcuts.Read()?.Revision != expectedRevision)
                    {
                        return;
                    }

                    // As in reuse, Import and History move from the old edit before it is
                    // cancelled. Unlike reuse, the previous Import and SelectedSource are carried
                    // into the new edit unchanged.
                    var replaced = current?.Import;
                    if (current is not null)
                    {
                        current.Import = null;
                    }
                    var history = current?.History ?? [];
                    if (current is not null)
                    {
                        current.History = [];
                    }

                    owner.CancelShortcutMedia(tab);
                    var edit = new MainWindow.ShortcutMediaEdit(documentId, requestId, expectedRevision, linkId) { Import = replaced, SelectedSource = current?.SelectedSource, History = history };
                    owner.shortcutMediaEdits[tab] = edit;
                    // PickedSource is recorded for later rebuilds. Busy is set before the import
                    // starts, so another pick, rebuild or reuse throws at the Busy check until
                    // Busy is cleared.
                    edit.PickedSource = source;
                    edit.Busy = true;
                    owner.ImportShortcutMediaAsync(tab, browser, edit, options);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or JsonException or InvalidOperationException or NotSupportedException)
            {
                // The exception message becomes the error text shown to the page for this request
                // id.
                owner.SendShortcutMediaError(tab, documentId, requestId, ex.Message);
            }
        }

        /// <summary>
        /// These three replies are the refusal callbacks handed to GuardModsIntent by reset, folder
        /// pin and save.
        /// </summary>
        internal void SendResetRefused() => owner.SendShortcutMediaError(tab, documentId, requestId, "Shortcuts were not reset. Keep editing, or retry after closing Lorrolix Mods.");

        internal void SendPlacementRefused() => owner.SendShortcutMediaError(tab, documentId, requestId, "Folder placement was not saved. Finish Lorrolix Mods and retry.");

        internal void SendChangesRefused() => owner.SendShortcutMediaError(tab, documentId, requestId, "Shortcut or folder changes were not saved. Keep editing, or retry after closing Lorrolix Mods.");
    }

    /// <summary>
    /// The same linkId is compared against both link ids and folder ids.
    /// </summary>
    private sealed class ShortcutLinkMatch
    {
        public string linkId;
        public MainWindow.ShortcutMediaRequest message;

        internal bool MatchesLink(HomeShortcut link) => link.Id == linkId;

        internal bool MatchesFolder(HomeShortcutFolder folder) => folder.Id == linkId;
    }

    /// <summary>
    /// An asset id is stale when the lease's CurrentAssets set does not contain it.
    /// </summary>
    private sealed class StaleAssetFilter
    {
        public ShortcutRenderLease rendered;
        public Func<string, bool> filter;

        internal bool IsStale(string id) => !rendered.CurrentAssets.Contains(id);
    }

    /// <summary>
    /// Replays the copied message through the owner, tab and browser of the request held by match.
    /// </summary>
    private sealed class ResetReplay
    {
        public Dictionary<string, object> replay;
        public MainWindow.ShortcutLinkMatch match;

        internal void Replay() => match.message.owner.ReceiveShortcutMediaMessage(match.message.tab, match.message.browser, replay);
    }

    /// <summary>
    /// Same replay path as ResetReplay, used for a folder placement message.
    /// </summary>
    private sealed class FolderPinReplay
    {
        public Dictionary<string, object> replay;
        public MainWindow.ShortcutLinkMatch match;

        internal void Replay() => match.message.owner.ReceiveShortcutMediaMessage(match.message.tab, match.message.browser, replay);
    }

    /// <summary>
    /// Same replay path as ResetReplay, used for a save message.
    /// </summary>
    private sealed class SaveReplay
    {
        public Dictionary<string, object> replay;
        public MainWindow.ShortcutLinkMatch match;

        internal void Replay() => match.message.owner.ReceiveShortcutMediaMessage(match.message.tab, match.message.browser, replay);
    }

    /// <summary>
    /// Matches a folder by exact id equality with folderId.
    /// </summary>
    private sealed class FolderMatch
    {
        public string folderId;

        internal bool Matches(HomeShortcutFolder folder) => folder.Id == folderId;
    }

    /// <summary>
    /// Holds the side-peek revision captured when the hide was scheduled.
    /// </summary>
    private sealed class SidePeekHide
    {
        public int revision;
        public MainWindow owner;

        /// <summary>
        /// The hide is skipped when sidePeekRevision has changed since capture, or when the window
        /// is closed. This keeps a late timer from hiding a newer peek. Otherwise the peek is
        /// hidden and both of its lists are emptied.
        /// </summary>
        internal void Hide()
        {
            if (revision != owner.sidePeekRevision || owner.closed)
            {
                return;
            }

            owner.sidePeek?.Hide();
            owner.sidePeekList?.Children.Clear();
            owner.sidePeekPins?.Children.Clear();
        }

        /// <summary>
        /// Event adapter for a timer or similar source. Both arguments are ignored.
        /// </summary>
        internal void OnHideElapsed(object? a, EventArgs b) => Hide();
    }

    private sealed class SiteDataClear
    {
        public MainWindow owner;
        public BrowserTab tab;
        public TabWebBrowser browser;
        public SiteDataClearScope scope;

        /// <summary>
        /// The clear is current only when all of these hold: the shell is open, no browsing-data
        /// clear is running, and the tab is active on the same browser. The session context must
        /// also not be disposed, and the scope must still match the address, context and navigation
        /// version. Private tabs also pass their session id; other tabs pass null.
        /// </summary>
        internal bool IsCurrent()
        {
            return !owner.IsShellClosed && !owner.clearingBrowsingData && owner.activeTab == tab && owner.IsCurrentBrowser(tab, browser) && !tab.Session.Context.IsDisposed && scope.IsCurrent(browser.Address, tab.Session.Context, tab.IsPrivate ? tab.Session.SessionId : null, browser.NativeNavigationVersion);
        }

        internal async Task ClearAsync()
        {
            if (!IsCurrent())
            {
                throw new InvalidOperationException("The page changed. No clear request was sent.");
            }
            // This local variable hides the scope field, so the DevTools call below uses
            // this.scope to reach the field's origin.
            var scope = browser.RequestContext;
            // Both checks run before any DevTools request is made. The error texts promise that no
            // request was sent.
            if (scope is null || !scope.IsSame(tab.Session.Context))
            {
                throw new InvalidOperationException("The website's browsing context changed. No clear request was sent.");
            }

            using var client = browser.GetDevToolsClient();
            // One origin-wide clear covers cookies, local storage, IndexedDB, cache storage,
            // service workers, WebSQL and file systems. The DevTools client is disposed when the
            // method ends.
            var response = await client.Storage.ClearDataForOriginAsync(this.scope.Origin, "cookies,local_storage,indexeddb,cache_storage,service_workers,websql,file_systems");
            if (!response.Success)
            {
                throw new InvalidOperationException("Chromium could not confirm that site data was cleared.");
            }
        }

        /// <summary>
        /// Reload is separate from ClearAsync, so a caller decides whether to reload after the
        /// clear.
        /// </summary>
        internal void Reload() => browser.Reload();
    }

    private sealed class SitePermissionEdit
    {
        public MainWindow owner;
        public string scope;
        public BrowserTab tab;
        public ChromiumWebBrowser browser;
        public string? selectedOrigin;
        public string origin;
        public string[] requesters;
        public Action reset;

        internal SitePermissionRule[] ListRules() => owner.services.SitePermissions.List(scope);

        /// <summary>
        /// The browser must still be current. When no origin was explicitly selected, the tab's
        /// current address must still resolve to the same origin.
        /// </summary>
        internal void EnsureCurrent()
        {
            if (!owner.IsCurrentBrowser(tab, browser) || (selectedOrigin is null && SitePermissionStore.Origin(tab.Address) != origin))
            {
                throw new InvalidOperationException("The page changed. Open Site permissions again.");
            }
        }

        internal bool MatchesOrigin(SitePermissionRule r) => r.TopOrigin == origin;

        /// <summary>
        /// The store write runs on the thread pool. Then only this requester and capability are
        /// reset in Chromium.
        /// </summary>
        internal async Task SetAsync(string requesting, SitePermission capability, PermissionDecision decision)
        {
            EnsureCurrent();
            await Task.Run(() => owner.services.SitePermissions.Set(origin, requesting, capability, decision, scope));
            await ResetChromiumPermission(tab, requesting, origin, capability);
        }

        internal async Task ResetAsync()
        {
            EnsureCurrent();
            // The ??= assignment creates the reset delegate on the first call and reuses it
            // afterwards. The Chromium resets then run one at a time for each requester and each
            // SitePermission value. For example, 2 requesters and 4 values give 8 awaited calls.
            await Task.Run(reset ??= new Action(() => owner.services.SitePermissions.Reset(origin, scope)));
            foreach (var requester in requesters)
            {
                foreach (var capability in Enum.GetValues<SitePermission>())
                {
                    await ResetChromiumPermission(tab, requester, origin, capability);
                }
            }
        }
    }

    private sealed class StudyTabPlacement
    {
        public BrowserTab created;
        public MainWindow owner;
        public StudyCollectionOpenOperation operation;
        public int entryIndex;

        /// <summary>
        /// The entry key indexes operation.Collection.Tabs. A tab counts as a sibling only if it is
        /// a different, still-open tab. It must not be private, burning, transferring or in burn
        /// error. It must not be closing unless dormant. It must sit in the created tab's pinned
        /// and vertical strip.
        /// </summary>
        internal bool IsSibling(KeyValuePair<int, BrowserTab> entry)
        {
            var other = entry.Value;
            if (other == created || !owner.tabs.Contains(other) || other.IsPrivate || other.IsBurning || other.IsTransferring || other.BurnError is not null || (other.BrowserClosing && !other.IsDormant) || other.IsPinned != created.IsPinned || other.IsVertical != created.IsVertical)
            {
                return false;
            }

            var captured = operation.Collection.Tabs[entry.Key];
            // The live tab must also still be in the same strip as the tab recorded in the
            // collection.
            if (other.IsPinned != captured.IsPinned || other.IsVertical != captured.IsVertical)
            {
                return false;
            }

            // Only unpinned, horizontal captured tabs with a group name look up a group, through
            // GroupKeys then Groups. A missing key gives null. An ungrouped sibling therefore has
            // to have no group now.
            var capturedGroup = !captured.IsPinned && !captured.IsVertical && captured.GroupName is not null ? operation.Groups.GetValueOrDefault(operation.GroupKeys[entry.Key]) : null;
            return other.Group == capturedGroup;
        }

        /// <summary>
        /// When the sibling belongs to a different group in the horizontal strip, this returns that
        /// group's first or last member in owner.tabs order within the created tab's strip.
        /// Otherwise it returns the sibling itself.
        /// </summary>
        internal BrowserTab GroupEdge(BrowserTab sibling, bool first)
        {
            if (sibling.Group is not { } group || group == created.Group || sibling.IsPinned || sibling.IsVertical)
            {
                return sibling;
            }

            var groupedTabs = owner.tabs.Where(tab => tab.Group == group && tab.IsPinned == created.IsPinned && tab.IsVertical == created.IsVertical);
            return first ? groupedTabs.First() : groupedTabs.Last();
        }

        /// <summary>
        /// IsAfter and IsBefore compare collection indexes, not positions in the live tab strip.
        /// </summary>
        internal bool IsAfter(KeyValuePair<int, BrowserTab> entry) => entry.Key > entryIndex && IsSibling(entry);

        internal bool IsBefore(KeyValuePair<int, BrowserTab> entry) => entry.Key < entryIndex && IsSibling(entry);
    }

    private sealed class TabDropPreview
    {
        /// <summary>
        /// WM_MOVING is the Windows message sent repeatedly while a window is being dragged.
        /// </summary>
        private const int WM_MOVING = 0x0216;

        public TabDropTarget? preview;
        public MainWindow owner;
        public BrowserTab tab;
        public WpfPoint screenPoint;
        public bool allowPrivateReceiver;

        /// <summary>
        /// On each move message, the old marker is hidden, the drop target is recomputed at the
        /// current pointer, and the new marker is shown. Handled is never set and zero is returned,
        /// so normal processing continues.
        /// </summary>
        internal IntPtr WndProc(IntPtr handle, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (message == WM_MOVING)
            {
                try
                {
                    preview?.Window.HideTabDropMarker();
                    preview = owner.FindTabDropTarget(tab, NativeWindowBounds.CurrentPointer(screenPoint), allowPrivateReceiver);
                    preview?.Window.ShowTabDropMarker(preview);
                }
                catch (Exception ex)
                {
                    // On failure, the marker is hidden and the preview cleared before logging, so
                    // no stale marker stays on screen.
                    preview?.Window.HideTabDropMarker();
                    preview = null;
                    CrashLog.Write("Tab merge preview unavailable", ex);
                }
            }

            return IntPtr.Zero;
        }
    }

    private sealed class TabGroupMenu
    {
        public MenuItem item;
        public MainWindow owner;
        public FrameworkElement anchor;
        public BrowserTab tab;
        public Func<TabGroup, bool> groupFilter;

        /// <summary>
        /// Opens the submenu only when the event came from this item itself and the item has
        /// children. The event is then marked handled.
        /// </summary>
        internal void OpenSubmenu(object a, RoutedEventArgs e)
        {
            if (e.OriginalSource == item && item.HasItems)
            {
                item.IsSubmenuOpen = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Passing null as the group asks EditTabGroup to create a new group for the tab.
        /// </summary>
        internal void CreateGroup(object a, RoutedEventArgs b) => owner.EditTabGroup(anchor, null, tab);

        /// <summary>
        /// Only groups with the tab's own privacy are listed for it.
        /// </summary>
        internal bool MatchesPrivacy(TabGroup group) => group.IsPrivate == tab.IsPrivate;

        /// <summary>
        /// Clears the group, then redraws the strip and saves the session, in that order.
        /// </summary>
        internal void RemoveFromGroup()
        {
            tab.Group = null;
            owner.RefreshTabGroupStrip();
            owner.SaveSessionSnapshot();
        }
    }

    private sealed class TabGroupAssign
    {
        public TabGroup group;
        public MainWindow.TabGroupMenu menu;

        /// <summary>
        /// Assigning the active tab expands its group so the tab stays visible. The strip is
        /// redrawn and the session saved after the assignment.
        /// </summary>
        internal void Assign(object a, RoutedEventArgs b)
        {
            menu.tab.Group = group;
            if (menu.tab == menu.owner.activeTab)
            {
                group.IsCollapsed = false;
            }

            menu.owner.RefreshTabGroupStrip();
            menu.owner.SaveSessionSnapshot();
        }
    }

    private sealed partial class TabIdentityHooks
    {
        /// <summary>
        /// A nonzero detached value marks these hooks as detached. IsCurrent reads it with
        /// Volatile.Read so a write made on another thread is seen.
        /// </summary>
        public int detached;
        public MainWindow owner;
        public BrowserTab tab;
        public ChromiumWebBrowser browser;
        public CancellationTokenSource? iconRequest;
        public string? privateScope;
        public TabActivityGuard activity;
        public TabIdentityDisplayHandler handler;
        public IDisplayHandler? previousDisplayHandler;

        internal bool IsCurrent() => Volatile.Read(ref detached) == 0 && owner.IsCurrentBrowser(tab, browser);

        /// <summary>
        /// The field is cleared before Cancel and Dispose, so a second call finds null and does
        /// nothing.
        /// </summary>
        internal void CancelIconRequest()
        {
            var request = iconRequest;
            iconRequest = null;
            request?.Cancel();
            request?.Dispose();
        }

        internal void ApplyCachedIcon()
        {
            if (!IsCurrent())
            {
                return;
            }

            // The cached favicon is looked up by address, privacy and private scope. The lookup is
            // skipped once the hooks are detached or the browser is replaced.
            tab.Favicon = owner.services.Favicons.GetCached(tab.Address, tab.IsPrivate, privateScope);
        }

        /// <summary>
        /// Only Address changes matter. The pending icon fetch is cancelled and the cached icon is
        /// shown. The music dismissal is cleared when the navigation version differs from the
        /// recorded one. A browser that is not a TabWebBrowser yields null for that version.
        /// </summary>
        internal void OnTabPropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(BrowserTab.Address))
            {
                return;
            }

            CancelIconRequest();
            ApplyCachedIcon();
            if (owner.dismissedMusicSource == tab && owner.dismissedMusicNavigation != (browser as TabWebBrowser)?.NativeNavigationVersion)
            {
                owner.dismissedMusicSource = null;
            }

            owner.RefreshMusicWatchVisibility();
        }

        /// <summary>
        /// Applies the cached icon later on the UI dispatcher at Normal priority.
        /// </summary>
        internal void QueueCachedIcon() => owner.QueueUi(ApplyCachedIcon, DispatcherPriority.Normal);

        /// <summary>
        /// May be called off the UI thread, so the work is queued. It is ignored if the hooks are
        /// no longer current or the tab's Activity object has been replaced since these hooks were
        /// made.
        /// </summary>
        internal void OnAudioPlayingChanged(bool playing) => owner.QueueUi(() =>
        {
            if (!IsCurrent() || tab.Activity != activity)
            {
                return;
            }

            tab.IsAudioPlaying = playing;
            // When playback stops, a dismissal for this tab is cleared, so later playback can show
            // the music control again.
            if (!playing && owner.dismissedMusicSource == tab)
            {
                owner.dismissedMusicSource = null;
            }

            owner.RefreshMusicWatchVisibility();
            // Playback detection runs only when audio starts and the window is active.
            if (playing && owner.IsActive)
            {
                owner.DetectMusicPlayback(owner, EventArgs.Empty);
            }
        }, DispatcherPriority.Normal);
    }
}
