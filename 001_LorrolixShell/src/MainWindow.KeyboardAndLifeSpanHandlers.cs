/*
 * Nested helper types for MainWindow: small records and state holders for dragging tabs and
 * toolbar tools, tab search results, update checks and page watches, plus CefSharp handlers that
 * carry browser keyboard and lifetime events back to the window. The handlers run on CEF threads
 * and pass window work to window.QueueUi at normal priority. Each queued lambda checks again that
 * its tab is still current before it acts. ShellLifeSpanHandler tracks a tab's primary browser and
 * its popups, so closing the primary browser closes every popup and completes the tab's close
 * task.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Handler;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    private sealed partial record TabDropTarget
    {
        /// <summary>
        /// The init accessors write straight to the backing fields, so these properties add no
        /// checks or side effects.
        /// </summary>
        public MainWindow Window
        {
            get => window;
            init => window = value;
        }

        public BrowserTab BeforeTab
        {
            get => beforeTab;
            init => beforeTab = value;
        }

        public double MarkerX
        {
            get => markerX;
            init => markerX = value;
        }
    }

    private sealed record OpenTabResult(BrowserTab Tab, string Number, string Title, string DisplayAddress, string State, ImageSource Icon)
    {
        /// <summary>
        /// With State "Loading" and DisplayAddress "example.com", Detail is "example.com ·
        /// Loading". When State is null or empty, Detail is just the address.
        /// </summary>
        public string Detail => !string.IsNullOrEmpty(State) ? DisplayAddress + " · " + State : DisplayAddress;

        /// <summary>
        /// Joins title and detail with a comma, so "Docs" becomes "Docs, example.com · Loading".
        /// </summary>
        public string AccessibleName => Title + ", " + Detail;
    }

    private sealed class ToolDrag
    {
        internal readonly string Key;
        internal readonly bool FromMenu;
        internal Popup? Ghost;
        internal DispatcherTimer? Timer;
        internal int Place;
        internal string? Before;
        internal DateTime? OverMenuSince;

        public ToolDrag(string key, bool fromMenu)
        {
            Key = key;
            FromMenu = fromMenu;
            // Place starts at -1, not 0, so a new drag does not already point at the first slot.
            Place = -1;
        }
    }

    private sealed class UpdateViewState
    {
        internal readonly PageIdentity Page;
        internal readonly string DocumentId;
        internal string RequestId;
        internal CancellationTokenSource? Check;
        internal string? DisplayedRevision;
        internal UpdateCheckResult? DisplayedResult;

        public UpdateViewState(PageIdentity page, string documentId)
        {
            Page = page;
            DocumentId = documentId;
            // RequestId starts empty rather than null, so it can be compared before any check has
            // been made.
            RequestId = string.Empty;
        }
    }

    private sealed record WatchCapture(WatchTarget Target, string Text);

    private sealed record WatchObservation(bool Login, string Text);

    private sealed record WebsitePanelEntry(string Title, string Address)
    {
        /// <summary>
        /// Returning only the title makes controls that show items through ToString display the
        /// title, not the record's text.
        /// </summary>
        public override string ToString() => Title;
    }

    private sealed class WebsitePanelLifeSpanHandler : LifeSpanHandler
    {
        private MainWindow owner;
        private BrowserTab tab;

        public WebsitePanelLifeSpanHandler(MainWindow owner, BrowserTab tab)
        {
            this.owner = owner;
            this.tab = tab;
        }

        protected override void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            try
            {
                // If the WPF control was disposed before CEF finished making the native browser,
                // the new browser is force-closed so it does not outlive its control. An
                // ObjectDisposedException from that race is swallowed.
                if (chromiumWebBrowser.IsDisposed && !browser.IsDisposed)
                    browser.CloseBrowser(true);
            }
            catch (ObjectDisposedException) { }
        }

        protected override bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser? newBrowser)
        {
            newBrowser = null;
            // Only popups the user started become tabs. Any other popup is simply dropped, because
            // the method always returns true.
            if (userGesture)
            {
                string? address = NormalizePanelAddress(targetUrl);
                if (address != null)
                {
                    owner.QueueUi(() =>
                    {
                        // The panel may have moved to another tab by the time the queued action
                        // runs, so the tab is opened only if this handler's tab is still the panel
                        // tab.
                        if (ReferenceEquals(owner.websitePanelTab, tab))
                            owner.AddTab(address, true, tab.IsPrivate, null, false, false, false, false, false, null);
                    }, DispatcherPriority.Normal);
                }
            }
            return true;
        }

        protected override void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            // Only the panel's main browser completes BrowserClosed, and TrySetResult ignores a
            // second completion.
            if (!browser.IsPopup)
                tab.BrowserClosed.TrySetResult();
        }
    }

    private sealed class ShellKeyboardHandler : KeyboardHandler
    {
        private MainWindow window;

        public ShellKeyboardHandler(MainWindow window)
        {
            this.window = window;
        }

        protected override bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            // Popup windows keep their own keys and get no shell shortcuts.
            if (browser.IsPopup)
                return false;
            // Char events carry typed text. Shortcuts are resolved only from key-down and key-up
            // events.
            if (type == KeyType.Char)
                return false;
            // The last argument is true while fullscreen, the toolbar flyout or the find bar is
            // open.
            ShellShortcut shortcut = ShellShortcutResolver.Resolve(
                windowsKeyCode,
                modifiers.HasFlag(CefEventFlags.ControlDown),
                modifiers.HasFlag(CefEventFlags.ShiftDown),
                modifiers.HasFlag(CefEventFlags.AltDown),
                modifiers.HasFlag(CefEventFlags.CommandDown),
                window.isFullscreen || window.toolbarFlyoutOpen || window.findOpen);
            // MenuKey receives whether any of Ctrl, Shift, Alt or Command is held. Its non-null
            // result is used as the action to queue.
            var menuKey = window.MenuKey(windowsKeyCode, (modifiers & (CefEventFlags.ControlDown |
                CefEventFlags.ShiftDown | CefEventFlags.AltDown | CefEventFlags.CommandDown)) != 0);
            // When neither a shortcut nor a menu key matches, the page gets the key.
            if (shortcut.Action == ShellAction.None && menuKey == null)
                return false;
            // From here the key is consumed for both key-down and key-up, so the page sees
            // neither.
            isKeyboardShortcut = true;
            if (type == KeyType.RawKeyDown)
            {
                // Bit 30 of the native key data is set on auto-repeat key-downs. A held key
                // therefore fires its action once, unless the shortcut allows repeat.
                if ((nativeKeyCode & 0x40000000) == 0 || shortcut.AllowsRepeat)
                    window.QueueUi(menuKey ?? (() => window.HandleShellShortcut(shortcut)), DispatcherPriority.Normal);
            }
            return true;
        }

        protected override bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            // Chromium's own window shortcuts are consumed after the page has seen them. Character
            // events never are.
            return type != KeyType.Char && ShellShortcutResolver.IsChromiumWindowShortcut(
                windowsKeyCode,
                modifiers.HasFlag(CefEventFlags.ControlDown),
                modifiers.HasFlag(CefEventFlags.ShiftDown),
                modifiers.HasFlag(CefEventFlags.AltDown));
        }
    }

    private sealed class ShellLifeSpanHandler : LifeSpanHandler
    {
        private MainWindow window;
        private BrowserTab tab;
        private TaskCompletionSource browserClosed;
        private int primaryBrowserId;
        private readonly ConcurrentDictionary<int, IBrowser> popups;

        public ShellLifeSpanHandler(MainWindow window, BrowserTab tab, TaskCompletionSource browserClosed)
        {
            this.window = window;
            this.tab = tab;
            this.browserClosed = browserClosed;
            popups = new ConcurrentDictionary<int, IBrowser>();
        }

        /// <summary>
        /// Examples: with a user gesture, "about:blank" or a "lorrolix-post-" frame needs its own
        /// window, and so does an https URL opened as NewPopup. The same URL as NewForegroundTab
        /// does not. Without a gesture the answer is always false.
        /// </summary>
        internal static bool NeedsOwnWindow(string targetUrl, string targetFrameName, WindowOpenDisposition disposition, bool userGesture)
        {
            if (!userGesture)
                return false;
            if (targetFrameName?.StartsWith("lorrolix-post-", StringComparison.Ordinal) == true)
                return true;
            if (string.IsNullOrWhiteSpace(targetUrl) || targetUrl.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
                return true;
            if (!Uri.TryCreate(targetUrl, UriKind.Absolute, out Uri? target))
                return false;
            if (target.Scheme == "blob")
                return true;
            return disposition == WindowOpenDisposition.NewPopup && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps);
        }

        protected override bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser? newBrowser)
        {
            newBrowser = null;
            // A real popup window is made only while the window, the tab and its browser are all
            // alive, and browsing data is not being cleared.
            if (NeedsOwnWindow(targetUrl, targetFrameName, targetDisposition, userGesture) && !window.closed && !window.clearingBrowsingData && !tab.IsBurning && !tab.BrowserClosing)
            {
                nint parent = PopupWindows.Create(browser, popupFeatures, out int width, out int height);
                // If PopupWindows.Create returns 0, windowInfo is left as it is and CEF picks its
                // own window.
                if (parent != 0)
                    windowInfo.SetAsChild(parent, 0, 0, width, height);
                // Returning false lets CEF create the popup browser.
                return false;
            }
            // The trail opener is read now, before queueing, so the new tab records the node that
            // was current when the popup was requested.
            string trailOpener = window.ObservedTrailNode(tab);
            // Private tabs never count as an extension context.
            bool extensionContext = !tab.IsPrivate && (ExtensionSupport.IsManagerPage(frame.Url) || ExtensionSupport.IsExtensionPage(frame.Url));
            if (Uri.TryCreate(targetUrl, UriKind.Absolute, out Uri? uri))
            {
                // && binds tighter than ||. So the popup becomes a tab either as a user-started
                // http(s) link, or as an extension page opened from the extension manager or
                // another extension page.
                if (userGesture && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) || extensionContext && ExtensionSupport.IsExtensionPage(uri.AbsoluteUri))
                {
                    window.QueueUi(() =>
                    {
                        // Before the tab is added, the source tab must still be open, not burning
                        // or closing, and still hosting the browser that asked.
                        if (window.clearingBrowsingData || !window.tabs.Contains(tab) || tab.IsBurning || tab.BrowserClosing || !ReferenceEquals(tab.Browser, chromiumWebBrowser))
                            return;
                        // The new tab gets focus unless the page asked for a background tab.
                        window.AddTab(uri.AbsoluteUri, targetDisposition != WindowOpenDisposition.NewBackgroundTab, tab.IsPrivate, null, false, false, false, false, false, trailOpener);
                    }, DispatcherPriority.Normal);
                }
            }
            // The native popup is always cancelled here. Targets that are not absolute URLs, or
            // that fail the checks above, open nothing.
            return true;
        }

        protected override bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            if (browser.IsPopup)
                PopupWindows.Closing(browser);
            // Returning false lets CEF continue its normal close for both primary and popup
            // browsers.
            return false;
        }

        protected override void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            try
            {
                if (browser.IsDisposed)
                    return;
                if (!browser.IsPopup)
                {
                    // The tab's main browser id is kept so OnBeforeClose can tell its close from a
                    // popup's.
                    primaryBrowserId = browser.Identifier;
                }
                else
                {
                    // Popups are stored by id so they can be force-closed together with the
                    // primary browser.
                    popups[browser.Identifier] = browser;
                    PopupWindows.Created(browser);
                }
                if (chromiumWebBrowser.IsDisposed)
                    browser.CloseBrowser(true);
            }
            catch (ObjectDisposedException) { }
        }

        protected override void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            if (browser.IsPopup)
            {
                // A popup closing only removes itself and tells PopupWindows. The tab's close task
                // stays pending.
                popups.TryRemove(browser.Identifier, out _);
                PopupWindows.Closed(browser);
                return;
            }
            // A primary id of 0 covers a close that comes before OnAfterCreated recorded the id.
            // Popups have already returned above.
            if (browser.Identifier == primaryBrowserId || primaryBrowserId == 0 && !browser.IsPopup)
            {
                // Any popup still open is force-closed when its primary browser goes, so none is
                // left behind.
                foreach (IBrowser popup in popups.Values)
                {
                    try
                    {
                        if (!popup.IsDisposed)
                            popup.GetHost().CloseBrowser(true);
                    }
                    catch (ObjectDisposedException) { }
                }
                popups.Clear();
                // Completes the close task passed to the constructor, which is what waiters on the
                // tab's browser shutdown observe.
                browserClosed.TrySetResult();
            }
        }
    }
}
