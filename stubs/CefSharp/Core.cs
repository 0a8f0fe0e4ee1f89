// Stands in for CefSharp's core types: there is no engine, so no browser, frame or request ever comes from it.
#nullable disable
using System.Collections.Specialized;
using System.IO;
using CefSharp.DevTools;

namespace CefSharp
{
    public interface IChromiumWebBrowserBase { bool IsDisposed { get; } }
    public interface IWebBrowser : IChromiumWebBrowserBase { }

    public interface IBrowser
    {
        int Identifier { get; }
        bool IsDisposed { get; }
        bool IsPopup { get; }
        IFrame MainFrame { get; }
        IBrowserHost GetHost();
        void CloseBrowser(bool forceClose);
        IList<string> GetFrameIdentifiers();
        IFrame GetFrameByIdentifier(string identifier);
    }

    public interface IBrowserHost
    {
        bool IsDisposed { get; }
        void CloseBrowser(bool forceClose);
        int GetNextDevToolsMessageId();
        void SetAudioMuted(bool mute);
        void Invalidate(PaintElementType type);
        void Find(string searchText, bool forward, bool matchCase, bool findNext);
        void StopFinding(bool clearSelection);
        IntPtr GetWindowHandle();
    }

    public interface IFrame : IDisposable
    {
        bool IsDisposed { get; }
        bool IsValid { get; }
        bool IsMain { get; }
        string Url { get; }
        void ExecuteJavaScriptAsync(string code, string scriptUrl);
        Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout = null);
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public interface IRequest
    {
        string Url { get; }
        string Method { get; }
        TransitionType TransitionType { get; }
        ResourceType ResourceType { get; }
    }

    public interface IResponse { string GetHeaderByName(string name); }
    public interface IRequestCallback { }

    public interface IRequestContext : IDisposable
    {
        bool IsDisposed { get; }
        bool IsSame(IRequestContext context);
        bool HasPreference(string name);
        object GetPreference(string name);
        bool CanSetPreference(string name);
        bool SetPreference(string name, object value, out string error);
        void SetContentSetting(string requestingUrl, string topLevelUrl, Enums.ContentSettingTypes contentType, Enums.ContentSettingValues value);
        bool RegisterSchemeHandlerFactory(string schemeName, string domainName, ISchemeHandlerFactory factory);
        ICookieManager GetCookieManager(ICompletionCallback callback);
    }

    public interface ICookieManager { Task<bool> FlushStoreAsync(); }
    public interface ICompletionCallback { }

    public interface IContextMenuParams
    {
        string PageUrl { get; }
        string LinkUrl { get; }
        string SelectionText { get; }
        bool IsEditable { get; }
    }

    public interface IMenuModel
    {
        int Count { get; }
        MenuItemType GetTypeAt(int index);
        CefMenuCommand GetCommandIdAt(int index);
        string GetLabelAt(int index);
        bool IsEnabledAt(int index);
        bool IsCheckedAt(int index);
        IMenuModel GetSubMenuAt(int index);
        int GetIndexOf(CefMenuCommand commandId);
        bool Remove(CefMenuCommand commandId);
        bool AddItem(CefMenuCommand commandId, string label);
        bool AddSeparator();
        bool InsertItemAt(int index, CefMenuCommand commandId, string label);
        bool SetLabel(CefMenuCommand commandId, string label);
    }

    public interface IWindowInfo { void SetAsChild(IntPtr parentHandle, int left, int top, int right, int bottom); }
    public interface IPopupFeatures
    {
        int? X { get; }
        int? Y { get; }
        int? Width { get; }
        int? Height { get; }
    }
    public interface IBrowserSettings { }
    public interface IJsDialogCallback : IDisposable { void Continue(bool success); }

    public interface IDownloadItemCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Pause();
        void Resume();
        void Cancel();
    }

    public interface IBeforeDownloadCallback : IDisposable { bool IsDisposed { get; } void Continue(string downloadPath, bool showDialog); }
    public interface IAuthCallback { void Continue(string username, string password); void Cancel(); }
    public interface IRunContextMenuCallback { void Continue(CefMenuCommand commandId, CefEventFlags eventFlags); void Cancel(); }
    public interface IPermissionPromptCallback : IDisposable { void Continue(PermissionRequestResult result); }
    public interface IMediaAccessCallback : IDisposable { void Continue(MediaAccessPermissionType allowedPermissions); }
    public interface IRequestContextHandler { }
    public interface IBrowserProcessHandler : IDisposable { }
    public interface IPermissionHandler { }
    public interface IJsDialogHandler { }
    public interface IContextMenuHandler { }
    public interface ILifeSpanHandler { }
    public interface IKeyboardHandler { }
    public interface IFocusHandler { }
    public interface IDownloadHandler { }
    public interface IDisplayHandler { }
    public interface IFindHandler
    {
        void OnFindResult(IWebBrowser chromiumWebBrowser, IBrowser browser, int identifier, int count,
            Structs.Rect selectionRect, int activeMatchOrdinal, bool finalUpdate);
    }
    public interface IRequestHandler { }
    public interface IResourceRequestHandler { }
    public interface IResourceHandler { }
    public interface ISchemeHandlerFactory { IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request); }

    public interface IResponseFilter : IDisposable
    {
        bool InitFilter();
        FilterStatus Filter(Stream dataIn, out long dataInRead, Stream dataOut, out long dataOutWritten);
    }

    /// <summary>A request context with no engine behind it: it keeps the preferences set on it until it is disposed.</summary>
    public class RequestContext : IRequestContext
    {
        private readonly Dictionary<string, object> preferences = new();

        /// <summary>
        /// The settings and handler are dropped, so CachePath and PersistSessionCookies have no
        /// effect and the handler's OnRequestContextInitialized is never called, while CefSharp
        /// calls it once the context is ready.
        /// </summary>
        public RequestContext(RequestContextSettings settings, IRequestContextHandler handler) { }

        public bool IsDisposed { get; private set; }
        public bool IsSame(IRequestContext context) => ReferenceEquals(this, context);
        /// <summary>
        /// True only for names set through SetPreference, whereas CEF also reports the preferences
        /// it defines itself.
        /// </summary>
        public bool HasPreference(string name) => preferences.ContainsKey(name);
        public object GetPreference(string name) => preferences.GetValueOrDefault(name);
        /// <summary>
        /// Any name may be set while the context is live; CEF refuses names it does not know or
        /// that are read-only.
        /// </summary>
        public bool CanSetPreference(string name) => !IsDisposed;

        public bool SetPreference(string name, object value, out string error)
        {
            error = IsDisposed ? "The request context is disposed." : null;
            if (error is null) preferences[name] = value;
            return error is null;
        }

        /// <summary>
        /// Does nothing, so content settings never take effect, unlike CEF, which stores them.
        /// </summary>
        public void SetContentSetting(string requestingUrl, string topLevelUrl, Enums.ContentSettingTypes contentType, Enums.ContentSettingValues value) { }
        /// <summary>
        /// Reports success without keeping the factory, so its Create is never called; in CefSharp
        /// the factory then serves matching requests.
        /// </summary>
        public bool RegisterSchemeHandlerFactory(string schemeName, string domainName, ISchemeHandlerFactory factory) => !IsDisposed;
        /// <summary>No engine keeps cookies, so there is no cookie store to hand out.</summary>
        public ICookieManager GetCookieManager(ICompletionCallback callback) => null;
        public void Dispose() => IsDisposed = true;
    }

    public class WindowInfo : IWindowInfo, IDisposable
    {
        public void SetAsChild(IntPtr parentHandle, int left, int top, int right, int bottom) { }
        public void Dispose() { }
    }

    public class RequestContextSettings { public string CachePath { get; set; } public bool PersistSessionCookies { get; set; } }

    public class ResourceHandler : IResourceHandler
    {
        /// <summary>
        /// Keeps neither the stream nor the mime type and never disposes the stream, even with
        /// autoDisposeStream set; CefSharp's ResourceHandler serves that stream as the response.
        /// </summary>
        public ResourceHandler(string mimeType, Stream stream, bool autoDisposeStream, string charset) { }
        public NameValueCollection Headers { get; } = new();
    }

    public class DownloadItem
    {
        public int Id { get; set; }
        public bool IsValid { get; set; }
        public bool IsInProgress { get; set; }
        public bool IsComplete { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsInterrupted { get; set; }
        public bool IsPaused { get; set; }
        public long CurrentSpeed { get; set; }
        public int PercentComplete { get; set; }
        public long TotalBytes { get; set; }
        public long ReceivedBytes { get; set; }
        public string FullPath { get; set; }
        public string Url { get; set; }
        public string OriginalUrl { get; set; }
        public string SuggestedFileName { get; set; }
        public string DisplayName { get; set; }
        public string MimeType { get; set; }
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public bool IsStandard { get; set; }
        public bool IsSecure { get; set; }
        public bool IsCorsEnabled { get; set; }
        public bool IsFetchEnabled { get; set; }
    }

    /// <summary>Start-up and shut-down of the engine; the stand-in starts nothing, so every step succeeds at once.</summary>
    public static class Cef
    {
        /// <summary>Runs queued work one item at a time, as the engine's single UI thread would.</summary>
        public static TaskFactory UIThreadTaskFactory { get; } = new(new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler);
        /// <summary>
        /// The arguments are ignored; CefSharp's Initialize applies the settings, uses the handler
        /// and can return false if start-up fails.
        /// </summary>
        public static bool Initialize(Wpf.HwndHost.CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler) => true;
        public static Enums.ResultCode GetExitCode() => Enums.ResultCode.NormalExitProcessNotified;
        public static void EnableWaitForBrowsersToClose() { }
        public static void WaitForBrowsersToClose() { }
        public static void PreShutdown() { }
        public static void Shutdown() { }
        public static uint ColorSetARGB(uint a, uint r, uint g, uint b) => (a << 24) | (r << 16) | (g << 8) | b;
    }

    public static class CefSharpSettings { public static bool ShutdownOnExit { get; set; } = true; }
    public class LoadingStateChangedEventArgs : EventArgs { public bool IsLoading { get; set; } }
    public class FrameLoadStartEventArgs : EventArgs { public IFrame Frame { get; set; } public string Url { get; set; } }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public string Url { get; set; }
        public int HttpStatusCode { get; set; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public CefErrorCode ErrorCode { get; set; }
        public string ErrorText { get; set; }
        public string FailedUrl { get; set; }
    }

    public class JavascriptMessageReceivedEventArgs : EventArgs { public IFrame Frame { get; set; } public object Message { get; set; } }

    public static class WebBrowserExtensions
    {
        /// <summary>With no engine there is no page to run the script in, so nothing runs.</summary>
        public static Task ExecuteScriptAsync(this IChromiumWebBrowserBase browser, string script) => Task.CompletedTask;
        public static Task ExecuteScriptAsync(this IBrowser browser, string script) => Task.CompletedTask;
        /// <summary>
        /// Reload through CloseDevTools are empty; in CefSharp each acts on the browser the control
        /// hosts.
        /// </summary>
        public static void Reload(this IChromiumWebBrowserBase browser, bool ignoreCache = false) { }
        public static void Stop(this IChromiumWebBrowserBase browser) { }
        public static void SetZoomLevel(this IChromiumWebBrowserBase browser, double zoomLevel) { }
        public static void Find(this IChromiumWebBrowserBase browser, string searchText, bool forward, bool matchCase, bool findNext) { }
        public static void StopFinding(this IChromiumWebBrowserBase browser, bool clearSelection) { }
        public static void StartDownload(this IChromiumWebBrowserBase browser, string url) { }
        public static void ShowDevTools(this IChromiumWebBrowserBase browser, IWindowInfo windowInfo) { }
        public static void CloseDevTools(this IChromiumWebBrowserBase browser) { }
    }

    public static class DevToolsExtensions
    {
        /// <summary>
        /// Hands out a new, unconnected client on each call; in CefSharp the client is tied to the
        /// browser's DevTools session.
        /// </summary>
        public static DevToolsClient GetDevToolsClient(this IChromiumWebBrowserBase browser) => new();
    }
}

// Namespaces the shell imports but takes no type from.
namespace CefSharp.Internals { internal static class NamespaceAnchor { } }
namespace CefSharp.JavascriptBinding { internal static class NamespaceAnchor { } }
namespace CefSharp.ModelBinding { internal static class NamespaceAnchor { } }
namespace CefSharp.SchemeHandler { internal static class NamespaceAnchor { } }
namespace CefSharp.Structs { public readonly record struct Rect(int X, int Y, int Width, int Height); }
namespace CefSharp.Web { internal static class NamespaceAnchor { } }
