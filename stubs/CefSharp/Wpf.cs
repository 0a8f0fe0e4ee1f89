// Stands in for CefSharp.Wpf.HwndHost: a plain WPF control with no browser window behind it; it holds what is set on it.
#nullable disable
#pragma warning disable CS0067 // no engine is behind the stand-in, so its page events are never raised
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CefSharp.Wpf.HwndHost
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register(nameof(Address), typeof(string), typeof(ChromiumWebBrowser));
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(ChromiumWebBrowser));

        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        /// <summary>No native window is made, so the handle stays zero.</summary>
        public IntPtr Handle => IntPtr.Zero;
        /// <summary>
        /// Always false here, because no engine starts; in CefSharp it becomes true once the
        /// browser has been created.
        /// </summary>
        public bool IsBrowserInitialized => false;
        public bool IsLoading => false;
        public bool CanExecuteJavascriptInMainFrame => false;
        public bool CanGoBack => false;
        public bool IsDisposed { get; private set; }
        public ICommand ForwardCommand { get; } = new RoutedCommand();

        public IRequestContext RequestContext { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IDisplayHandler DisplayHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IFindHandler FindHandler { get; set; }
        public IFocusHandler FocusHandler { get; set; }
        public IJsDialogHandler JsDialogHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IPermissionHandler PermissionHandler { get; set; }

        public event EventHandler IsBrowserInitializedChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<JavascriptMessageReceivedEventArgs> JavascriptMessageReceived;

        /// <summary>Records the address; with no engine nothing is fetched.</summary>
        public void Load(string url) => Address = url;
        /// <summary>
        /// Does nothing here, whereas CefSharp's browser goes back one step in its history.
        /// </summary>
        public void Back() { }
        /// <summary>No engine, so there is never a native browser behind the control.</summary>
        public IBrowser GetBrowser() => null;
        public virtual void Dispose() => IsDisposed = true;
    }

    /// <summary>Engine settings; with no engine to start they are only held.</summary>
    public class CefSettings : IDisposable
    {
        public string RootCachePath { get; set; }
        public string CachePath { get; set; }
        public string LogFile { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public uint BackgroundColor { get; set; }
        public string BrowserSubprocessPath { get; set; }
        public int RemoteDebuggingPort { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
        /// <summary>
        /// The scheme is dropped here, whereas CefSharp keeps each registered scheme for
        /// Cef.Initialize to set up.
        /// </summary>
        public void RegisterScheme(CefCustomScheme scheme) { }
        public void Dispose() { }
    }
}
