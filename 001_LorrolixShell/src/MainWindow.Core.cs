/*
 * Reader mode, offline reading, translation and crash-recovery actions for the main browser
 * window. Async page actions first record the tab, browser, address and navigation version. After
 * each await they check those again, and a change silently drops the result. Reader extraction
 * runs an injected Readability script that returns only bounded, plain text blocks. The host
 * checks that JSON again, then opens a Reader tab keyed by a random token that later bridge
 * messages must present. Recovery turns live tabs into window snapshots and rebuilds tabs from
 * them with per-entry outcomes, using the split-view and tab-group state kept here.
 */
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Media;
using CefSharp;
using CefSharp.SchemeHandler;
using Lorrolix.Windows.Printing;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using Point = System.Windows.Point;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Threading;
using CefSharp.Wpf.HwndHost;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using WFColor = System.Drawing.Color;
using WFPoint = System.Drawing.Point;
using WFSize = System.Drawing.Size;
using Buffer = System.Buffer;

namespace Lorrolix.Shell;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs only when extraction is possible and the active tab holds a TabWebBrowser. Its result
    /// is a new Reader tab holding the checked article, opened with the source tab's privacy, or an
    /// information notice. The page's own DOM is never changed.
    /// </summary>
    private async Task OpenReaderModeAsync()
    {
        if (CanExtractReader() && activeTab is { Browser: TabWebBrowser browser } tab)
        {
            CloseAllPopups();
            string address = browser.Address;
            long navigation = browser.NativeNavigationVersion;
            // The epoch makes each request distinct, so an older request finishing late cannot
            // clear the pending flag of a newer one. For example, request A takes epoch 1 and
            // request B takes epoch 2. When A's finally block runs, it sees 2 ≠ 1 and leaves the
            // flag set for B.
            long requestEpoch = ++tab.ReaderRequestEpoch;
            tab.ReaderExtractionPending = true;
            // Refreshing after the pending flag is set lets the UI show that extraction is in
            // progress before the first await.
            RefreshReaderAvailability();
            try
            {
                string readability = await ReadabilitySource.Value;
                // The source text may take time to arrive. A burn, transfer, data clear,
                // navigation or address change during that wait ends the request with no notice.
                if (!IsCurrentBrowser(tab, browser) || browser.NativeNavigationVersion != navigation
                    || tab.IsBurning || tab.IsTransferring || clearingBrowsingData || browser.Address != address) return;
                // The script returns null if the page URL no longer matches. Declaring `module` as
                // undefined inside the IIFE means any `module` reference in the inserted source
                // sees undefined in this scope. Limits: at most 20,000 elements, at least 200
                // article characters, 800 blocks, 20,000 characters per block and 300,000 in
                // total. A block that would pass the total is skipped, but a shorter later block
                // can still fit. At 299,990 characters, 20 more are dropped and 10 more are kept.
                // Tables become one 'code' block with cells joined by ' | ' and rows by newlines.
                string script =
                    "(() => { if (location.href !== " + JsonSerializer.Serialize(address) + ") return null; const module = undefined;\n" +
                    readability + "\n" +
                    """
                    if (document.getElementsByTagName('*').length > 20000) return null;
                    const article = new Readability(document.cloneNode(true), { maxElemsToParse: 20000, charThreshold: 200 }).parse();
                    if (!article || !article.textContent || article.textContent.length < 200) return null;
                    // Template content is inert and never appended. Only text nodes cross to
                    // the Reader page; no source markup, attributes, images or scripts do.
                    const template = document.createElement('template');
                    template.innerHTML = article.content;
                    const blocks = []; let length = 0;
                    const append = (kind, text) => {
                      text = text.trim().slice(0, 20000);
                      if (!text || blocks.length >= 800 || length + text.length > 300000) return;
                      length += text.length; blocks.push({kind, text});
                    };
                    const walk = node => {
                      if (blocks.length >= 800 || length >= 300000 || node.nodeType !== 1) return;
                      const tag = node.tagName;
                      if (/^(SCRIPT|STYLE|IFRAME|FORM|INPUT|BUTTON|NOSCRIPT)$/.test(tag)) return;
                      if (/^H[1-6]$/.test(tag)) { append('heading', node.textContent); return; }
                      if (/^(P|LI|PRE|BLOCKQUOTE)$/.test(tag)) {
                        append(tag === 'LI' ? 'list' : tag === 'PRE' ? 'code' : tag === 'BLOCKQUOTE' ? 'quote' : 'paragraph', node.textContent);
                        return;
                      }
                      if (tag === 'TABLE') {
                        append('code', Array.from(node.querySelectorAll('tr'), row => Array.from(row.cells, cell => cell.textContent.trim()).join(' | ')).join('\n'));
                        return;
                      }
                      for (const child of node.children) walk(child);
                    };
                    for (const node of template.content.children) walk(node);
                    if (!blocks.length) append('paragraph', article.textContent);
                    if (!blocks.length) return null;
                    return JSON.stringify({sourceUrl: '', title: (article.title || document.title || 'Article').slice(0,512),
                      byline: (article.byline || '').slice(0,512), siteName: (article.siteName || '').slice(0,256), blocks});
                    })()
                    """;
                // The evaluation is capped at six seconds.
                var response = await NativeRenderer.LorrolixEvaluateAsync(browser, script, TimeSpan.FromSeconds(6));
                // This check also requires the tab to still be active, so a Reader tab never opens
                // for a tab the user has moved away from.
                if (!IsCurrentBrowser(tab, browser) || activeTab != tab
                    || browser.NativeNavigationVersion != navigation || tab.IsBurning || tab.IsTransferring
                    || clearingBrowsingData || browser.Address != address) return;
                // The JSON came from page context and is capped at 2,097,152 characters (2 × 1024
                // × 1024) before it is parsed.
                if (!response.Success || response.Result is not string json || json.Length > 2097152)
                {
                    ReaderUnavailable();
                    return;
                }
                ReaderArticle? article = JsonSerializer.Deserialize<ReaderArticle>(json, BridgeJson);
                // The host repeats every limit the script applied, because the JSON could come
                // from any script on the page. Empty titles, bylines and site names pass; only
                // nulls, overlong fields, unknown kinds, empty blocks or oversized totals are
                // refused.
                if (article?.Blocks == null || article.Blocks.Length == 0 || article.Blocks.Length > 800
                    || article.Title is null || article.Byline is null || article.SiteName is null
                    || article.Title.Length > 512 || article.Byline.Length > 512 || article.SiteName.Length > 256
                    || article.Blocks.Any(block => block is null || block.Text is null || block.Text.Length == 0
                        || block.Text.Length > 20000
                        || block.Kind is not ("heading" or "paragraph" or "list" or "quote" or "code"))
                    || article.Blocks.Sum(block => block.Text.Length) > 300000)
                {
                    ReaderUnavailable();
                    return;
                }
                // The "N" format gives 32 hex characters with no hyphens. The token goes in the
                // Reader tab's fragment and in its ReaderToken field, and ReceiveReaderMessage
                // requires both to match.
                string token = Guid.NewGuid().ToString("N");
                var readerTab = AddTab(ReaderPageAddress + "#" + token, true, tab.IsPrivate);
                if (readerTab == null) return;
                // The script always sends an empty sourceUrl. The address recorded before the
                // first await is written into a copy of the record here.
                readerTab.ReaderArticle = article with { SourceUrl = address };
                readerTab.ReaderToken = token;
                readerTab.Title = article.Title + " — Reader";
                // The snapshot is saved only after the Reader tab's article, token and title are
                // set.
                SaveSessionSnapshot();
            }
            catch (Exception ex) when (IsPageScriptFailure(ex))
            {
                CrashLog.Write("Reader extraction unavailable", null, ex.GetType().Name);
                // The notice appears only if the window is still open and the same tab and
                // navigation are still current.
                if (!closed && activeTab == tab && !tab.IsBurning && browser.NativeNavigationVersion == navigation)
                    ReaderUnavailable();
            }
            finally
            {
                if (tab.ReaderRequestEpoch == requestEpoch) tab.ReaderExtractionPending = false;
                if (!closed) RefreshReaderAvailability();
            }
        }
    }

    /// <summary>
    /// Shared by Reader mode and offline saving whenever extraction returns nothing usable.
    /// </summary>
    private void ReaderUnavailable()
    {
        LorrolixMessageBox.Show(this,
            "This page does not contain a readable article yet. Let it finish loading, or try an article page with a main body of text.",
            "Lorrolix Reader Mode", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // The token must match the tab's host-owned field before any article is
    // rendered into the page; otherwise another document could request content
    // through this bridge.
    private void ReceiveReaderMessage(BrowserTab tab, ChromiumWebBrowser browser, string address, string type, IDictionary<string, object?> message)
    {
        // The token length must equal that of an "N"-format GUID, which is 32. The documentId must
        // be a string of 1 to 80 characters. Any other message is ignored before anything is
        // queued.
        if (!IsReaderPage(address) || !message.TryGetValue("token", out object? rawToken) || rawToken is not string token
            || token.Length != (Guid.NewGuid().ToString("N").Length) || !message.TryGetValue("documentId", out object? rawDocumentId)
            || rawDocumentId is not string documentId || documentId.Length is < 1 or > 80) return;
        // The work runs later on the UI thread, so every condition is checked again inside it.
        QueueUi(() =>
        {
            // The current browser address must still be a Reader page whose fragment is exactly
            // "#" plus the token, and the tab's stored token must match. Together these tie the
            // message to the tab created in OpenReaderModeAsync.
            if (!IsCurrentBrowser(tab, browser) || tab.IsBurning || tab.IsTransferring || clearingBrowsingData
                || !IsReaderPage(browser.Address) || new Uri(browser.Address).Fragment != "#" + token
                || tab.ReaderToken != token || tab.ReaderArticle is not { } article
                || !NativeRenderer.LorrolixCanRunScripts(browser)) return;
            // Any message type other than this one is treated as a render request.
            if (type == "lorrolix.reader.original")
            {
                // Open the original article only from the active, authenticated Reader tab.
                if (activeTab == tab) AddTab(article.SourceUrl, true, tab.IsPrivate);
                return;
            }
            string json = System.Text.Json.JsonSerializer.Serialize(article, BridgeJson);
            // The page checks its own URL and documentId again before rendering, so a navigation
            // between queueing and execution makes the call do nothing.
            browser.ExecuteScriptAsync("(() => { if (location.href === " + System.Text.Json.JsonSerializer.Serialize(browser.Address) + " && window.lorrolixReader?.documentId === " + System.Text.Json.JsonSerializer.Serialize(documentId) + ") window.lorrolixReader.render(" + json + "); })();");
        }, DispatcherPriority.Normal);
    }
    // There is one library window per shell.
    internal void OpenReadingLibrary()
    {
        // A null id opens the library without a specific article.
        OpenSavedReadingArticle(null);
    }
    /// <summary>
    /// Private windows and private tabs are refused. If a library window is already open, it is
    /// activated and the id argument is ignored. Otherwise a modal library opens, and its
    /// open-address callback creates normal tabs only for public web addresses.
    /// </summary>
    internal void OpenSavedReadingArticle(string? id)
    {
        if (closed || clearingBrowsingData) return;
        if (IsPrivateWindow || activeTab?.IsPrivate == true)
        {
            ReadingNotice("Open Offline reading from a normal tab. Private pages are never saved to the reading library.");
            return;
        }
        CloseAllPopups();

        var existing = readingLibraryWindow;
        if (existing != null)
        {
            existing.Activate();
            return;
        }
        try
        {
            var library = new ReadingLibraryWindow(this, ReadingLibraryStore.Shared, address =>
            {
                if (!closed && !clearingBrowsingData && !IsPrivateWindow
                    && activeTab?.IsPrivate != true
                    && TranslationRequest.IsPublicWebAddress(address))
                    AddTab(address, true);
            }, id);
            readingLibraryWindow = library;
            // ShowDialog blocks until the window closes. DisposeReadingLibrary may already have
            // cleared or replaced the field, so it is nulled only if it still refers to this
            // instance.
            try { library.ShowDialog(); }
            finally { if (readingLibraryWindow == library) readingLibraryWindow = null; }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException)
        {
            ReadingNotice("Offline reading could not open. Check that this profile's local "
                + "data folder is available and is not a linked folder.");
        }
    }

    /// <summary>
    /// The savingReadingArticle flag blocks overlapping saves. A Reader tab reuses the article it
    /// already holds. Any other page must be a public web address, and it is extracted with the
    /// same script and limits as Reader mode. The article is checked, copied, and written on a
    /// thread-pool thread.
    /// </summary>
    internal async Task SaveCurrentArticleAsync()
    {
        if (closed || clearingBrowsingData || savingReadingArticle) return;
        if (IsPrivateWindow || activeTab?.IsPrivate == true)
        {
            ReadingNotice("Private pages cannot be saved. Open the article in a normal tab "
                + "if you want a local copy.");
            return;
        }

        if (activeTab is not { } tab || !CanUsePageTools(tab)
            || tab.Browser is not TabWebBrowser browser)
        {
            ReadingNotice("Open an article page and let it finish loading, then try again.");
            return;
        }
        string address = browser.Address;
        long navigation = browser.NativeNavigationVersion;
        // The page must still be the one the request started on: same browser, navigation and address.
        bool Current() => IsCurrentBrowser(tab, browser) && browser.NativeNavigationVersion == navigation && !tab.IsBurning
            && !tab.IsTransferring && !clearingBrowsingData && browser.Address == address;
        // The flag is set only after the early-return checks, and the finally block always clears
        // it.
        savingReadingArticle = true;
        try
        {
            ReaderArticle? article;
            // A Reader tab saves the stored article, whose SourceUrl is the original page address,
            // not the Reader page address.
            if (IsReaderPage(address) && tab.ReaderArticle is { } readerArticle)
            {
                // The fragment is an authenticated Lorrolix-owned document token.
                // Its already extracted, bounded text blocks are the immutable
                // snapshot; no original URL is fetched or navigated.
                article = readerArticle;
            }
            else
            {
                // Internal and local pages are refused before any script is injected.
                if (!CanExtractReader() || !TranslationRequest.IsPublicWebAddress(address))
                {
                    ReadingNotice("Save offline works on public article pages after they finish "
                        + "loading. Local and internal pages cannot be saved.");
                    return;
                }
                string readability = await ReadabilitySource.Value;
                if (!Current()) return;
                string script =
                    "(() => { if (location.href !== " + JsonSerializer.Serialize(address) + ") return null; const module = undefined;\n" +
                    readability + "\n" + """
                    if (document.getElementsByTagName('*').length > 20000) return null;
                    const article = new Readability(document.cloneNode(true), { maxElemsToParse: 20000, charThreshold: 200 }).parse();
                    if (!article || !article.textContent || article.textContent.length < 200) return null;
                    // Template content is inert and never appended. Only text nodes cross to
                    // the Reader page; no source markup, attributes, images or scripts do.
                    const template = document.createElement('template');
                    template.innerHTML = article.content;
                    const blocks = []; let length = 0;
                    const append = (kind, text) => {
                      text = text.trim().slice(0, 20000);
                      if (!text || blocks.length >= 800 || length + text.length > 300000) return;
                      length += text.length; blocks.push({kind, text});
                    };
                    const walk = node => {
                      if (blocks.length >= 800 || length >= 300000 || node.nodeType !== 1) return;
                      const tag = node.tagName;
                      if (/^(SCRIPT|STYLE|IFRAME|FORM|INPUT|BUTTON|NOSCRIPT)$/.test(tag)) return;
                      if (/^H[1-6]$/.test(tag)) { append('heading', node.textContent); return; }
                      if (/^(P|LI|PRE|BLOCKQUOTE)$/.test(tag)) {
                        append(tag === 'LI' ? 'list' : tag === 'PRE' ? 'code' : tag === 'BLOCKQUOTE' ? 'quote' : 'paragraph', node.textContent);
                        return;
                      }
                      if (tag === 'TABLE') {
                        append('code', Array.from(node.querySelectorAll('tr'), row => Array.from(row.cells, cell => cell.textContent.trim()).join(' | ')).join('\n'));
                        return;
                      }
                      for (const child of node.children) walk(child);
                    };
                    for (const node of template.content.children) walk(node);
                    if (!blocks.length) append('paragraph', article.textContent);
                    if (!blocks.length) return null;
                    return JSON.stringify({sourceUrl: '', title: (article.title || document.title || 'Article').slice(0,512),
                      byline: (article.byline || '').slice(0,512), siteName: (article.siteName || '').slice(0,256), blocks});
                    })()
                    """;
                var response = await NativeRenderer.LorrolixEvaluateAsync(browser, script,
                    TimeSpan.FromSeconds(6));
                if (!Current()) return;
                if (!response.Success || response.Result is not string json || json.Length > 2097152)
                {
                    ReaderUnavailable();
                    return;
                }
                article = JsonSerializer.Deserialize<ReaderArticle>(json, BridgeJson);
                if (article != null) article = article with { SourceUrl = address };
            }
            if (!Current()) return;
            // Validate before the JSON store so the user sees the exact size,
            // count or malformed-art limitation instead of a generic failure.
            ReadingLibraryStore.ValidateArticle(article);
            var captured = article with
            {
                // Detach the snapshot from the short-lived bridge array and
                // serialize it off the WPF thread as one immutable unit.
                Blocks = article.Blocks.ToArray()
            };
            // The timestamp is taken on the UI thread before the background save starts.
            var savedAt = DateTimeOffset.UtcNow;
            await Task.Run(() => ReadingLibraryStore.Shared.Save(captured, savedAt));
            // The success notice appears only if the same page is still current when the save
            // completes.
            if (Current()) ReadingNotice("Saved for offline reading. Open Offline reading to "
                + "find, read or delete this local copy.");
        }
        catch (Exception ex) when (IsPageScriptFailure(ex))
        {
            // Storage and argument failures show their own message; other page-script failures
            // show a generic one.
            if (Current()) ReadingNotice(ex is IOException or InvalidDataException
                or UnauthorizedAccessException or ArgumentException
                ? ex.Message
                : "This article could not be saved. Let the page finish loading and try again.");
        }
        finally { savingReadingArticle = false; }
    }

    internal Task TranslateCurrentPageAsync() => TranslateAsync(selection: false);
    internal Task TranslateSelectedTextAsync() => TranslateAsync(selection: true);

    /// <summary>
    /// translationPending and the open consent window each block a second request. The
    /// public-address check runs before any page script. For a selection, the page returns at most
    /// 4,000 characters within three seconds. The consent dialog then decides whether a translation
    /// tab opens with the source tab's privacy.
    /// </summary>
    private async Task TranslateAsync(bool selection)
    {
        if (translationPending || translationConsentWindow != null || closed || clearingBrowsingData) return;
        if (activeTab is not { } tab || !CanUsePageTools(tab)
            || tab.Browser is not TabWebBrowser browser)
        {
            ReadingNotice("Open a public website before using online translation.");
            return;
        }
        string address = browser.Address;
        long navigation = browser.NativeNavigationVersion;
        // The page must still be the one the request started on: same browser, navigation and address.
        bool Current() => IsCurrentBrowser(tab, browser) && browser.NativeNavigationVersion == navigation && !tab.IsBurning
            && !tab.IsTransferring && !clearingBrowsingData && browser.Address == address;
        // Only public HTTP and HTTPS addresses without credentials pass, per the notice text, and
        // the selection path is held to the same rule.
        if (!TranslationRequest.IsPublicWebAddress(address))
        {
            ReadingNotice("Online translation supports public HTTP and HTTPS pages without "
                + "credentials. Local and internal pages cannot be shared.");
            return;
        }
        translationPending = true;
        try
        {
            string sourceAddressOrText = address;
            if (selection)
            {
                // Selection itself is the user-initiated sharing gesture. Read
                // only its bounded text.
                if (!NativeRenderer.LorrolixCanRunScripts(browser))
                {
                    ReadingNotice("Let the page finish loading, select text, and try again.");
                    return;
                }
                // The script returns null for a selection over 4,000 characters, and the host
                // checks the length again below.
                var selected = await NativeRenderer.LorrolixEvaluateAsync(browser,
                    "(() => { if(location.href !== " + JsonSerializer.Serialize(address) + ") return null; const text = window.getSelection()?.toString() || ''; return text.length > 4000 ? null : text; })()", TimeSpan.FromSeconds(3));
                if (!Current()) return;
                if (!selected.Success || selected.Result is not string text || string.IsNullOrWhiteSpace(text)
                    || text.Length > 4000)
                {
                    ReadingNotice("Select between 1 and 4,000 characters on the page, then try "
                        + "Translate selected text again.");
                    return;
                }
                sourceAddressOrText = text;
            }
            if (!Current()) return;
            CloseAllPopups();
            var consent = new TranslationConsentWindow(this, sourceAddressOrText, selection, tab.IsPrivate);
            // Keeping the consent window in a field lets DisposeReadingLibrary close it and blocks
            // TranslateAsync from running twice.
            translationConsentWindow = consent;
            try
            {
                // Current() is checked again after the modal dialog returns, because the page may
                // have navigated while it was open.
                if (consent.ShowDialog() == true && consent.TargetLanguage is { } target && Current())
                    AddTab(TranslationRequest.Create(sourceAddressOrText, target, selection), true, tab.IsPrivate);
            }
            finally { if (translationConsentWindow == consent) translationConsentWindow = null; }
        }
        catch (Exception ex) when (IsPageScriptFailure(ex))
        {
            if (Current()) ReadingNotice("Translation could not be opened. Let the source page "
                + "finish loading and try again.");
        }
        finally { translationPending = false; }
    }

    /// <summary>
    /// Closes both modal windows this file opens and clears their fields. Their finally blocks then
    /// leave the fields as they are.
    /// </summary>
    internal void DisposeReadingLibrary()
    {
        readingLibraryWindow?.Close();
        readingLibraryWindow = null;
        translationConsentWindow?.Close();
        translationConsentWindow = null;
    }
    /// <summary>
    /// Shared information notice for the reading, saving and translation paths.
    /// </summary>
    private void ReadingNotice(string message)
    {
        LorrolixMessageBox.Show(this, message, "Lorrolix reading and translation", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    /// <summary>
    /// A 32-hex-character id created once per window instance. It labels exported snapshots and
    /// prefixes recovered group keys.
    /// </summary>
    internal string RecoveryWindowId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// If the selected tab is one side of the split view, the other side is woken when it is
    /// dormant, the window is not fullscreen and the tab passes CanUseWorkspaceTab.
    /// </summary>
    private void WakePresentedSplitCompanion(BrowserTab selected)
    {
        var other = selected == splitLeft ? splitRight
            : selected == splitRight ? splitLeft : null;
        if (!isFullscreen && other?.IsDormant == true && CanUseWorkspaceTab(other))
            WakeTab(other);
    }

    private void RestoreSavedTabState(BrowserTab tab, SavedTab saved)
    {
        // Position 1 marks the left pane and 2 the right; any other value is not recorded.
        if (saved.SplitPosition is 1 or 2) restoredSplitPositions[tab] = saved.SplitPosition;
    }

    /// <summary>
    /// Uses the first recorded tab for each side that still exists. The map is cleared in every
    /// case. A split forms only when both sides are found and are different tabs. Dormant sides are
    /// woken only when one of them is the active tab.
    /// </summary>
    private void RestoreSavedSplitView()
    {
        var left = restoredSplitPositions.FirstOrDefault(pair => pair.Value == 1
            && tabs.Contains(pair.Key)).Key;
        var right = restoredSplitPositions.FirstOrDefault(pair => pair.Value == 2
            && tabs.Contains(pair.Key)).Key;
        restoredSplitPositions.Clear();
        if (left == null || right == null || left == right) return;
        splitLeft = left;
        splitRight = right;
        if (activeTab == left || activeTab == right)
        {
            if (left.IsDormant) WakeTab(left);
            if (right.IsDormant) WakeTab(right);
        }
        RefreshWorkspaceViews();
    }

    internal IReadOnlyList<string> ReadLiveRecoverySessionIds()
    {
        // Must run on the window's dispatcher thread.
        Dispatcher.VerifyAccess();
        if (closed || IsPrivateWindow) return Array.Empty<string>();
        // Only non-private tabs that are not burning, have no burn error and have an undisposed
        // session contribute ids.
        return tabs.Where(tab => !tab.IsPrivate && !tab.IsBurning
            && tab.BurnError == null && !tab.Session.IsDisposed)
            .Select(tab => tab.Session.SessionId).ToArray();
    }

    /// <summary>
    /// After all tabs were closed, the export is an empty tab list that keeps the window id and
    /// order.
    /// </summary>
    internal RecoveryWindowSnapshot ExportRecoveryWindow(int order)
    {
        if (closedAllTabs)
            return new RecoveryWindowSnapshot(RecoveryWindowId, order,
                Array.Empty<RecoveryTabSnapshot>());
        // Titles are keyed by session id with ordinal comparison; ToDictionary throws if two tabs
        // share a session id.
        var titles = tabs.ToDictionary(
            tab => tab.Session.SessionId,
            tab => tab.Title,
            StringComparer.Ordinal);
        // The cap is applied before the address filter, so an invalid address within the first
        // MaximumTabs lowers the count. A later valid tab does not take its place.
        var entries = ExportSessionTabs().Take(SessionSnapshotStore.MaximumTabs)
            .Where(saved => SessionSnapshotStore.TryNormalizeAddress(saved.Address,
                out _))
            .Select(saved => new RecoveryTabSnapshot(
                saved.SessionId,
                saved,
                titles.GetValueOrDefault(saved.SessionId, "")))
            .ToArray();
        return new RecoveryWindowSnapshot(RecoveryWindowId, order, entries);
    }

    /// <summary>
    /// Restores only the entries whose ids are in eligibleEntryIds. Each entry ends up counted as
    /// restored, or listed as skipped, failed or cancelled, with issue text where relevant. Tabs
    /// are created dormant and unselected. Selection, groups, split view and the vertical sidebar
    /// are applied once at the end.
    /// </summary>
    internal async Task<RecoveryResult> RestoreRecoveryWindowAsync(
        RecoveryWindowSnapshot snapshot,
        IReadOnlySet<string> eligibleEntryIds,
        IProgress<RecoveryProgress>? progress,
        System.Threading.CancellationToken token,
        bool preserveStartupIdentity = false)
    {
        Dispatcher.VerifyAccess();
        // Private windows throw instead of restoring.
        if (IsPrivateWindow) throw new InvalidOperationException(
            "Recovery requires a normal window.");
        var entries = snapshot.Tabs.Where(entry => eligibleEntryIds.Contains(entry.EntryId)).ToArray();
        var failed = new List<string>();
        var skipped = new List<string>();
        var cancelled = new List<string>();
        var issues = new List<RecoveryEntryIssue>();
        int restored = 0;
        BrowserTab? selection = null;
        BrowserTab? first = null;
        // Receiving mode is switched on for the whole loop and switched off in the finally block,
        // even on an exception.
        BeginReceivingTab(true);
        try
        {
            for (int index = 0; index < entries.Length; index++)
            {
                var entry = entries[index];
                string? entryId = null;
                string? sessionId = null;
                // On cancellation, closing or a data clear, this entry and all remaining entries
                // are marked cancelled.
                if (token.IsCancellationRequested || closed || clearingBrowsingData || application.IsClearingBrowsingData)
                {
                    cancelled.AddRange(entries.Skip(index).Select(remaining => remaining.EntryId));
                    break;
                }
                // Entries that carry a problem or an address that cannot be normalized are skipped
                // with an issue, and no tab is created.
                if (entry.Problem != null || !SessionSnapshotStore.TryNormalizeAddress(
                    entry.Tab.Address, out string address))
                {
                    skipped.Add(entry.EntryId);
                    issues.Add(new RecoveryEntryIssue(entry.EntryId,
                        entry.Problem ?? "This destination is incompatible with recovery."));
                }
                else
                {
                    BrowserTab? created = null;
                    try
                    {
                        var saved = entry.Tab;
                        // The saved session id is reused only when preserveStartupIdentity is set;
                        // otherwise AddTab receives null for it.
                        var tab = AddTab(address, select: false, isPrivate: false,
                            sessionId: preserveStartupIdentity ? saved.SessionId : null,
                            pinned: saved.IsPinned,
                            keepAwake: saved.KeepAwake,
                            isVertical: saved.IsVertical,
                            dormant: true);
                        if (tab == null)
                            throw new InvalidOperationException("The tab could not be created.");
                        created = tab;
                        tab.Title = string.IsNullOrWhiteSpace(entry.Title)
                            ? "Recovered tab" : entry.Title;
                        RestoreSavedTabState(tab, saved);
                        if (preserveStartupIdentity)
                            RestoreTabGroup(tab, saved);
                        else if (saved.GroupId != null)
                        {
                            // The snapshot's window id plus the saved group id maps to a new GUID.
                            // Tabs from one saved group rejoin a single group. The map is a field,
                            // so a later restore of the same window and group reuses that GUID.
                            string groupKey = snapshot.WindowId + ":" + saved.GroupId;
                            if (!recoveryGroupIds.TryGetValue(groupKey, out string? groupId))
                                recoveryGroupIds.Add(groupKey, groupId = Guid.NewGuid().ToString("N"));
                            RestoreTabGroup(tab, saved with { GroupId = groupId });
                        }
                        // The first restored tab is the fallback selection when no entry was saved
                        // as selected.
                        first ??= tab;
                        if (saved.IsSelected) selection = tab;
                        restored++;
                        entryId = entry.EntryId;
                        sessionId = tab.Session.SessionId;
                    }
                    catch (Exception ex) when (SessionSnapshotStore.IsStorageError(ex)
                        || ex is InvalidOperationException)
                    {
                        // AddTab publishes the row before optional identity,
                        // grouping and selection state. Keep a truthful live
                        // tab for any later false, but mark the entry precisely.
                        if (created is not null && tabs.Contains(created))
                        {
                            // A partially described tab is still a live,
                            // truthful destination with its fallback page.
                            // Never evict it and then claim the window failed.
                            first ??= created;
                            restored++;
                            entryId = entry.EntryId;
                            sessionId = created.Session.SessionId;
                            issues.Add(new RecoveryEntryIssue(entry.EntryId,
                                "The tab opened, but its saved layout could not be fully "
                                + "applied. " + ex.Message));
                        }
                        else
                        {
                            // Failed only when no live tab remains for the entry.
                            failed.Add(entry.EntryId);
                            issues.Add(new RecoveryEntryIssue(entry.EntryId, ex.Message));
                        }
                    }
                }
                // Skipped and failed entries report null entry and session ids.
                progress?.Report(new RecoveryProgress(index + 1, entries.Length,
                    $"Prepared {index + 1} of {entries.Length} tabs",
                    entryId, sessionId));
                // After every eighth entry (the 8th, 16th and so on), the dispatcher yields at
                // Background priority so the UI can update during large restores.
                if ((index + 1) % 8 == 0)
                    await Dispatcher.Yield(DispatcherPriority.Background);
            }
            // Final layout steps are skipped if the window closed or a data clear started during
            // the loop.
            if (!closed && !application.IsClearingBrowsingData)
            {
                RefreshTabGroupStrip();
                if (tabs.Any(tab => tab.IsVertical)) SetVerticalSidebarOpen(true);
                var target = selection ?? first;
                if (target != null) SelectTab(target);
                RestoreSavedSplitView();
            }
            return new RecoveryResult(restored, failed, skipped, cancelled, issues);
        }
        finally
        {
            BeginReceivingTab(false);
        }
    }

    internal void EnsureRecoveryStartTab()
    {
        // Legitimately empty recovery surfaces still request an initial browsing
        // surface so Back to Browsing never exposes an elementless browser.
        if (!closed && tabs.Count == 0) AddTab(null);
        // Receiving mode is switched off even when no tab needed to be added.
        BeginReceivingTab(false);
    }

    internal void OpenRecoveryWindow()
    {
        // The false argument is passed through unchanged to the application's ShowRecovery.
        application.ShowRecovery(this, false);
    }

    /// <summary>
    /// Editing is blocked while a mods edit tab, an edit object or the busy flag is set.
    /// </summary>
    internal bool ReleaseAnnouncementEditingBlocked =>
        modsEditTab != null || modsEdit != null || modsEditBusy;

    /// <summary>
    /// True only for a non-private window whose active tab exists and is neither private nor
    /// burning.
    /// </summary>
    internal bool IsNormalReleaseAnnouncementContext =>
        !IsPrivateWindow && activeTab is { IsPrivate: false, IsBurning: false };
}
