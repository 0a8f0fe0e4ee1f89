using System.Windows;
using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// The host of a search results page whose sponsored results Shield hides, or null for any
    /// other address.
    /// </summary>
    private static string? AdHost(string? address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == "https"
        && uri.Host.ToLowerInvariant() is "www.google.com" or "www.bing.com" or "duckduckgo.com" or "search.brave.com"
            ? uri.Host : null;

    /// <summary>
    /// Records a finished page load in the visited list the address bar suggests from. Only a
    /// normal tab that still shows the address records it; an address that cannot be kept, or a
    /// failed save, is skipped so browsing never stalls on it.
    /// </summary>
    private void AddHistory(string address, string title)
    {
        if (clearingBrowsingData || tabs.FirstOrDefault(tab => !tab.IsPrivate && !tab.IsBurning
                && string.Equals(tab.Browser.Address, address, StringComparison.Ordinal)) is not { } owner) return;
        try { services.Taskbar.RecordVisit(address, title, owner.Session.SessionId); }
        catch (Exception ex) when (TaskbarStore.IsStorageFailure(ex)) { }
    }

    /// <summary>
    /// Lorrolix pages from the local Pages folder. They stand in for the shell itself, so their
    /// loads are never kept as history.
    /// </summary>
    private static bool IsResourcesPage(string address) => IsLorrolixPage(address);

    /// <summary>Only frames of the bundled Lorrolix pages may ask the shell for anything.</summary>
    private static bool IsTrustedUrl(string address) => IsLorrolixPage(address);

    /// <summary>
    /// The error and reader pages stand in for a page; a message none of the handlers claimed asks
    /// to close them, which returns the tab to where it came from.
    /// </summary>
    private bool IsClose(string address) => IsErrorPage(address) || IsReaderPage(address);

    /// <summary>
    /// A bootstrap document, optionally carrying the address it is about to load after a '#'.
    /// </summary>
    private static bool IsHiddenBootstrapAddress(string? address) =>
        address is not null && address.StartsWith(BrowserBootstrap.Address, StringComparison.Ordinal)
        && (address.Length == BrowserBootstrap.Address.Length || address[BrowserBootstrap.Address.Length] == '#');

    /// <summary>The absolute address a hidden bootstrap document carries, or null when it has none.</summary>
    private static string? ExtractBootstrapPendingAddress(string address)
    {
        if (!IsHiddenBootstrapAddress(address) || address.Length <= BrowserBootstrap.Address.Length + 1) return null;
        var pending = Uri.UnescapeDataString(address[(BrowserBootstrap.Address.Length + 1)..]);
        return Uri.TryCreate(pending, UriKind.Absolute, out _) ? pending : null;
    }

    /// <summary>The host of an http or https address, or the address itself, for status text.</summary>
    private static string FriendlyUrl(string? address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0
            ? uri.Host : address ?? string.Empty;

    /// <summary>The zoom remembered for the page applies once the browser is ready.</summary>
    private void InitializeZoom(BrowserTab tab, ChromiumWebBrowser browser) => ApplyNavigationZoom(tab, browser);

    /// <summary>Each finished main-frame load takes the zoom remembered for its site.</summary>
    private void ApplyZoomToFrame(BrowserTab tab, IFrame frame)
    {
        if (frame.IsMain) ApplyNavigationZoom(tab, tab.Browser);
    }

    /// <summary>The app menu's zoom buttons step the active page's zoom down or up by one step.</summary>
    private void AdjustZoom(int change)
    {
        ChangeZoom(Math.Sign(change));
        UpdateZoom();
    }

    private void BrowserVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        RefreshStartPageVisibility();
        // A tab waiting for keyboard focus gets it once its browser shows.
        if (sender is ChromiumWebBrowser { IsVisible: true } browser && keyboardFocusTarget?.Browser == browser)
            QueueUi(TryFocusRequestedTab, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// A message a page posted, whether it came to the browser directly or through the page script
    /// bridge.
    /// </summary>
    private readonly record struct PageMessage(bool IsMain, object? Payload)
    {
        public static implicit operator PageMessage(JavascriptMessageReceivedEventArgs e) => new(e.Frame.IsMain, e.Message);
    }

    /// <summary>
    /// A page message the shell serves: posted by a main frame, a dictionary with a string "type".
    /// </summary>
    private static bool ReadPageMessage(PageMessage posted, out string type, out IDictionary<string, object?> message)
    {
        type = string.Empty;
        message = null!;
        if (!posted.IsMain || posted.Payload is not IDictionary<string, object?> fields
            || !fields.TryGetValue("type", out var value) || value is not string text) return false;
        (type, message) = (text, fields);
        return true;
    }

    /// <summary>
    /// Messages from the scripts the shell composes into web pages: a submitted card or login,
    /// and a captured form draft.
    /// </summary>
    private bool TryComposeServiceScriptEvent(BrowserTab tab, ChromiumWebBrowser browser, string frameUrl, PageMessage e)
    {
        if (!ReadPageMessage(e, out var type, out var message)) return false;
        switch (type)
        {
            case "lorrolix.card.submit": ReceiveCardSubmission(tab, browser, frameUrl, message); return true;
            case "lorrolix.login.submit": ReceiveLoginSubmission(tab, browser, frameUrl, message); return true;
            case "lorrolix.draft.capture": ReceiveDraftMessage(tab, browser, message); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Ends the chain for anything the shell never serves: messages from a sub-frame, or without a
    /// string type.
    /// </summary>
    private static bool TryShellContextMenu(PageMessage e) =>
        !ReadPageMessage(e, out _, out _);

    /// <summary>Text the start page hands over opens in its tab as the start of a new trail.</summary>
    private bool TryTrailEvent(BrowserTab tab, ChromiumWebBrowser browser, string frameUrl, PageMessage e)
    {
        if (!ReadPageMessage(e, out var type, out var message)
            || type != "lorrolix.navigate" || !IsNormalStartPage(frameUrl)) return false;
        if (message.TryGetValue("text", out var value) && value is string text && ResolveNavigation(text) is { } address)
            Navigate(tab, address);
        return true;
    }

    /// <summary>The settings page's requests, its history section among them, and its ready signal.</summary>
    private bool TrySettingsHistoryMessage(BrowserTab tab, ChromiumWebBrowser browser, string frameUrl, PageMessage e)
    {
        if (!ReadPageMessage(e, out var type, out var message) || !IsSettingsPage(frameUrl)) return false;
        if (type == "lorrolix.presentation.ready")
            RevealAnnouncedDocument(tab, browser, message);
        else
            ReceiveSettingsMessage(tab, browser, type, message);
        return true;
    }

    private bool TryResearchMessage(BrowserTab tab, ChromiumWebBrowser browser, string frameUrl, PageMessage e)
    {
        if (!ReadPageMessage(e, out var type, out var message) || !IsResearchPage(frameUrl)) return false;
        ReceiveResearchMessage(tab, browser, type, message);
        return true;
    }

    private bool TryReadingMessage(BrowserTab tab, ChromiumWebBrowser browser, string frameUrl, PageMessage e)
    {
        if (!ReadPageMessage(e, out var type, out var message)
            || type is not ("lorrolix.reader.ready" or "lorrolix.reader.original")) return false;
        ReceiveReaderMessage(tab, browser, frameUrl, type, message);
        return true;
    }

    private bool TryHuntingMessage(BrowserTab tab, ChromiumWebBrowser browser, string frameUrl, PageMessage e)
    {
        if (!ReadPageMessage(e, out var type, out var message) || !IsHuntingPage(frameUrl)) return false;
        ReceiveHuntingMessage(tab, browser, type, message);
        return true;
    }

    /// <summary>
    /// The error page's retry, and the start page's request to open the Shield panel under the
    /// rectangle it reports.
    /// </summary>
    private bool TryProtectionDecision(BrowserTab tab, ChromiumWebBrowser browser, string frameUrl, PageMessage e)
    {
        if (!ReadPageMessage(e, out var type, out var message)) return false;
        if (type == "lorrolix.navigation.retry" && IsErrorPage(frameUrl))
        {
            ReceiveErrorRetry(tab, browser, frameUrl, message);
            return true;
        }
        if (type != "lorrolix.home.shield" || !IsNormalStartPage(frameUrl)) return false;
        double Read(string key) => message.TryGetValue(key, out var value) && value is int or long or double
            && Convert.ToDouble(value) is var number && double.IsFinite(number) ? number : 0;
        double left = Read("x"), top = Read("y"), height = Read("height");
        QueueUi(() =>
        {
            if (!IsCurrentBrowser(tab, browser) || activeTab != tab || ShieldPopup.IsOpen) return;
            // The toolbar placement comes back once the panel closes.
            var placement = new ShieldPopupPlacement { owner = this, target = ShieldPopup.PlacementTarget, placement = ShieldPopup.Placement,
                across = ShieldPopup.HorizontalOffset, down = ShieldPopup.VerticalOffset };
            ShieldPopup.Closed += placement.RestorePlacement;
            ShieldPopup.PlacementTarget = tab.Container;
            ShieldPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            ShieldPopup.HorizontalOffset = left;
            ShieldPopup.VerticalOffset = top + height;
            ShieldPopup.IsOpen = true;
        });
        return true;
    }

    /// <summary>
    /// The start pages' own messages: preferences, shortcuts and their icons, suggestions, the
    /// Mods editor, the private search and their ready signal.
    /// </summary>
    private bool TryDriveMessage(ChromiumWebBrowser browser, string frameUrl, PageMessage e)
    {
        if (!ReadPageMessage(e, out var type, out var message) || !IsStartPage(frameUrl)
            || tabs.FirstOrDefault(entry => entry.Browser == browser) is not { } tab) return false;
        if (type == "lorrolix.presentation.ready") RevealAnnouncedDocument(tab, browser, message);
        else if (type == "lorrolix.private.search")
        {
            if (IsPrivateStartPage(frameUrl)) ReceivePrivateHomepageSearch(tab, browser, message);
        }
        else if (!IsNormalStartPage(frameUrl)) return true;
        else if (type.StartsWith("lorrolix.mods.", StringComparison.Ordinal))
        {
            if (!tab.IsPrivate) ReceiveModsEditMessage(tab, browser, message);
        }
        else if (type == "lorrolix.preferences") ReceiveDashboardPreferences(tab, browser, message);
        else if (type.StartsWith("lorrolix.shortcuts.", StringComparison.Ordinal)) ReceiveShortcutMediaMessage(tab, browser, message);
        else if (type is "lorrolix.shortcut.icon" or "lorrolix.shortcut.icon.cancel")
            ReceiveShortcutIconMessage(tab, browser, message, type == "lorrolix.shortcut.icon.cancel");
        else if (type is "lorrolix.home.suggestions.request" or "lorrolix.home.suggestions.cancel" or "lorrolix.home.suggestions.submit")
            HandleHomepageSuggestionMessage(tab, browser, type, message);
        else return false;
        return true;
    }

    /// <summary>The page reporting unsupported media lets the shell offer its own player.</summary>
    private bool TryYoutubePoll(BrowserTab tab, ChromiumWebBrowser browser, string frameUrl, PageMessage e)
    {
        if (!ReadPageMessage(e, out var type, out _) || type != "lorrolix.media.unsupported") return false;
        ReceiveUnsupportedMedia(tab, browser, frameUrl);
        return true;
    }

    /// <summary>A start or settings page announcing its document gets revealed once it is ready.</summary>
    private void RevealAnnouncedDocument(BrowserTab tab, ChromiumWebBrowser browser, IDictionary<string, object?> message)
    {
        if (message.TryGetValue("documentId", out var value) && value is string documentId && documentId.Length is >= 1 and <= 80)
            QueueUi(() => _ = TryRevealBrowserAsync(tab, browser, documentId), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>The extension manager's Options link opens the extension's options in the shell.</summary>
    private Task HandleExtensionJavascriptMessageAsync(BrowserTab tab, ChromiumWebBrowser browser, JavascriptMessageReceivedEventArgs e) =>
        HandleExtensionJavascriptMessageAsync(tab, browser, e.Frame.Url, e);

    private Task HandleExtensionJavascriptMessageAsync(BrowserTab tab, ChromiumWebBrowser browser, string frameUrl, PageMessage e)
    {
        if (ReadPageMessage(e, out var type, out var message) && type == "lorrolix.extensions.options")
            ReceiveExtensionOptions(tab, browser, frameUrl, message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Messages that reach the shell through the page script bridge take the same route as those
    /// posted to the browser directly.
    /// </summary>
    private void HandlePageScriptResult(BrowserTab tab, ChromiumWebBrowser browser, string frameUrl, bool isMain, object? payload)
    {
        var e = new PageMessage(isMain, payload);
        QueueUi(() =>
        {
            if (!IsCurrentBrowser(tab, browser)) return;
            _ = HandleExtensionJavascriptMessageAsync(tab, browser, frameUrl, e);
            _ = TryComposeServiceScriptEvent(tab, browser, frameUrl, e) || TryShellContextMenu(e)
                || TryTrailEvent(tab, browser, frameUrl, e) || TrySettingsHistoryMessage(tab, browser, frameUrl, e)
                || TryResearchMessage(tab, browser, frameUrl, e) || TryReadingMessage(tab, browser, frameUrl, e)
                || TryHuntingMessage(tab, browser, frameUrl, e) || TryProtectionDecision(tab, browser, frameUrl, e)
                || TryDriveMessage(browser, frameUrl, e) || TryYoutubePoll(tab, browser, frameUrl, e);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
