/*
 * Defines the nested helper types that MainWindow uses for browser dialogs, context menus,
 * homepage suggestions and floating video. When a page raises a beforeunload prompt,
 * ShellJsDialogHandler looks up the tab's LeaveQuestion in the window's leaveQuestions map, marks
 * it as asked, and hands the CEF callback to AskToLeave on the UI thread. HomepageMenuHandler uses
 * a caller-supplied predicate to hide and block reload commands on homepage URLs. HttpSignInWindow
 * collects credentials and reports them through an event. The remaining records and classes carry
 * per-request or per-window state, such as cancellation sources, timers and busy flags.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using CefSharp;
using CefSharp.DevTools.Page;
using CefSharp.Handler;
using CefSharp.Wpf.HwndHost;
using Microsoft.Toolkit.Uwp.Notifications;
using QRCoder;

namespace Lorrolix.Shell;

public partial class MainWindow : Window
{
    private sealed record HomepageSuggestionRow(
        string Id,
        string Kind,
        string Text,
        string Description,
        string Icon,
        string? DestinationAddress = null);

    private sealed record DraftCapture(
        PageIdentity Page,
        DraftFieldKey Key,
        string Token,
        int Generation,
        long Version)
    {
        /// <summary>
        /// Retired is a plain mutable field rather than a positional parameter, so it can change
        /// after construction. Because it is an instance field, it still takes part in the record's
        /// generated equality.
        /// </summary>
        internal int Retired;
    }

    private sealed record HuntingItem(int Id, string Tag, string Type, string Label, string Href, bool InForm);

    private sealed record HuntingStep(string Action, string Say, int Id, string Text, string Url, string Direction);

    private sealed class LeaveQuestion
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting Stay from running inline on whichever
        /// thread completes it.
        /// </summary>
        internal TaskCompletionSource<bool> Stay { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Volatile because OnBeforeUnloadDialog sets it on a CEF callback thread while other
        /// threads may read it.
        /// </summary>
        internal volatile bool Asked;
    }

    private sealed class ShellJsDialogHandler : JsDialogHandler
    {
        /// <summary>
        /// Both references are captured once, so each handler instance serves exactly one tab of
        /// one window.
        /// </summary>
        private MainWindow _window;
        private BrowserTab _tab;

        public ShellJsDialogHandler(MainWindow window, BrowserTab tab)
        {
            _window = window;
            _tab = tab;
        }

        protected override bool OnBeforeUnloadDialog(
            IWebBrowser chromiumWebBrowser,
            IBrowser browser,
            string messageText,
            bool isReload,
            IJsDialogCallback callback)
        {
            // Popups, and tabs with no registered LeaveQuestion, return false so CEF handles the
            // dialog in its default way.
            if (browser.IsPopup || !_window.leaveQuestions.TryGetValue(_tab, out var question))
                return false;

            question.Asked = true;
            // The CEF callback arrives off the UI thread, so BeginInvoke queues AskToLeave on the
            // dispatcher without blocking. Returning true tells CEF that the callback will be
            // answered later.
            _window.Dispatcher.BeginInvoke(new Action(() =>
                _window.AskToLeave(_tab, question, callback)));
            return true;
        }
    }

    private sealed class HomepageMenuHandler : ContextMenuHandler
    {
        private Func<string, bool> _isHomepage;

        public HomepageMenuHandler(Func<string, bool> isHomepage)
        {
            _isHomepage = isHomepage;
        }

        protected override void OnBeforeContextMenu(
            IWebBrowser chromiumWebBrowser,
            IBrowser browser,
            IFrame frame,
            IContextMenuParams parameters,
            IMenuModel model)
        {
            // Pages the predicate does not call a homepage keep their full menu.
            if (!_isHomepage(parameters.PageUrl!))
                return;

            // Both the normal reload item and the cache-bypassing reload item are removed, so
            // neither appears on the homepage.
            model.Remove(CefMenuCommand.Reload);
            model.Remove(CefMenuCommand.ReloadNoCache);
        }

        protected override bool OnContextMenuCommand(
            IWebBrowser chromiumWebBrowser,
            IBrowser browser,
            IFrame frame,
            IContextMenuParams parameters,
            CefMenuCommand commandId,
            CefEventFlags eventFlags)
        {
            // Returning true marks the command as handled, which suppresses a reload on the
            // homepage even if the command arrives without its menu item. Every other command
            // returns false and gets default handling.
            return commandId is CefMenuCommand.Reload or CefMenuCommand.ReloadNoCache &&
                _isHomepage(parameters.PageUrl!);
        }
    }

    private sealed class HomepageSuggestionRequest
    {
        public HomepageSuggestionRequest(
            ChromiumWebBrowser browser,
            string documentId,
            string requestId,
            string query,
            string endpoint)
        {
            Browser = browser;
            DocumentId = documentId;
            RequestId = requestId;
            Query = query;
            Endpoint = endpoint;
            // Each request owns its own CancellationTokenSource, so one query can be cancelled
            // without affecting others.
            Cancellation = new CancellationTokenSource();
            // Rows starts as an empty array rather than null, so readers see zero rows until
            // results are assigned.
            Rows = Array.Empty<HomepageSuggestionRow>();
        }

        internal ChromiumWebBrowser Browser { get; }
        internal string DocumentId { get; }
        internal string RequestId { get; }
        internal string Query { get; }
        internal string Endpoint { get; }
        internal CancellationTokenSource Cancellation { get; }
        internal IReadOnlyList<HomepageSuggestionRow> Rows { get; set; }
    }

    /// <summary>
    /// A focused tool window for an answer browser HTTP authentication requires.
    /// </summary>
    private sealed class HttpSignInWindow : EverydayToolWindow
    {
        /// <summary>
        /// Raised with the user name and password only when Sign in is pressed. Cancel closes the
        /// window without raising it.
        /// </summary>
        internal event Action<string, string>? Answered;

        internal HttpSignInWindow(
            Window owner, string site, bool proxy, bool plainHttp) : base(owner, "Sign in", 460, 430)
        {
            MinHeight = 380;
            ResizeMode = ResizeMode.NoResize;
            var stack = new StackPanel();
            stack.Children.Add(Label("Sign in", heading: true));
            // The proxy flag only changes the wording: "needs" for a proxy and "asks for" for a
            // site.
            stack.Children.Add(Label(
                $"{site}{(proxy ? " needs a user name and password." : " asks for a user name and password.")}"));
            // The extra warning appears only when the caller reports that the connection is plain
            // HTTP.
            if (plainHttp)
            {
                stack.Children.Add(Label(
                    "Your connection to this site is not private, so the password is sent without encryption."));
            }
            var user = Input("User name", 256);
            user.Margin = new Thickness(0, 8, 0, 10);
            var password = new PasswordBox { MaxLength = 256, Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 16) };
            // Resource references rather than fixed brushes let the password box follow theme
            // changes like the other inputs.
            password.SetResourceReference(BackgroundProperty, "ChromeInput");
            password.SetResourceReference(ForegroundProperty, "ChromeText");
            password.SetResourceReference(PasswordBox.CaretBrushProperty, "ChromeText");
            password.SetResourceReference(BorderBrushProperty, "ChromeDivider");
            AutomationProperties.SetName(password, "Password");
            stack.Children.Add(Label("User name"));
            stack.Children.Add(user);
            stack.Children.Add(Label("Password"));
            stack.Children.Add(password);
            var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var go = ActionButton("Sign in", () =>
            {
                Answered?.Invoke(user.Text, password.Password);
                Close();
            });
            // IsDefault makes Enter trigger Sign in, and IsCancel makes Escape trigger Cancel.
            go.IsDefault = true;
            var cancel = ActionButton("Cancel", Close);
            cancel.IsCancel = true;
            row.Children.Add(go);
            row.Children.Add(cancel);
            stack.Children.Add(row);
            Body.Children.Add(new ScrollViewer { Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            // Focus is deferred to Loaded because the text box cannot take focus before the window
            // is shown.
            Loaded += (_, _) => user.Focus();
        }
    }

    private sealed class FloatingVideoSource
    {
        internal readonly BrowserTab Tab;
        internal readonly ChromiumWebBrowser Browser;
        internal readonly long Navigation;
        internal readonly string Lease;
        internal readonly FloatingVideoWindow Window;
        /// <summary>
        /// PollTimer ticks every second and FrameTimer every 100 ms. Both are only created here,
        /// not started.
        /// </summary>
        internal readonly DispatcherTimer PollTimer;
        internal readonly DispatcherTimer FrameTimer;
        internal bool Retired;
        /// <summary>
        /// The Running flags let a timer tick see that earlier work of the same kind is still in
        /// progress.
        /// </summary>
        internal bool PollRunning;
        internal bool FrameRunning;
        internal bool CommandRunning;
        internal bool Paused;
        /// <summary>
        /// Null when no command is waiting. Otherwise it holds a playback action with an optional
        /// numeric argument.
        /// </summary>
        internal (MusicPlaybackAction Action, double? Arg)? PendingCommand;

        public FloatingVideoSource(
            BrowserTab tab, ChromiumWebBrowser browser, long navigation, string lease, FloatingVideoWindow window)
        {
            Tab = tab; Browser = browser; Navigation = navigation; Lease = lease; Window = window;
            PollTimer = new() { Interval = TimeSpan.FromSeconds(1) };
            FrameTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
        }
    }
}
