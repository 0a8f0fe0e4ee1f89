// Stands in for CefSharp.Handler: base classes whose virtual members the shell overrides; the defaults leave each event to the engine.
#nullable disable
namespace CefSharp.Handler
{
    /// <summary>
    /// None of the interfaces here declares a member, so nothing but a subclass calls these
    /// virtuals; in CefSharp the engine calls them through the interface each class implements.
    /// </summary>
    public class RequestContextHandler : IRequestContextHandler
    {
        protected virtual void OnRequestContextInitialized(IRequestContext requestContext) { }
    }

    public class RequestHandler : IRequestHandler
    {
        protected virtual bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            bool userGesture, bool isRedirect) => false;
        protected virtual bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl,
            WindowOpenDisposition targetDisposition, bool userGesture) => false;
        protected virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling) => null;
        protected virtual bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy,
            string host, int port, string realm, string scheme, IAuthCallback callback) => false;
        protected virtual void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status,
            int errorCode, string errorMessage) { }
    }

    public class ResourceRequestHandler : IResourceRequestHandler
    {
        protected virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IRequest request, IRequestCallback callback) => CefReturnValue.Continue;
        protected virtual IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IRequest request, IResponse response) => null;
    }

    public class BrowserProcessHandler : IBrowserProcessHandler
    {
        protected virtual bool OnAlreadyRunningAppRelaunch(IReadOnlyDictionary<string, string> commandLine, string currentDirectory) => false;
        public void Dispose() { }
    }

    public class PermissionHandler : IPermissionHandler
    {
        protected virtual bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            string requestingOrigin, MediaAccessPermissionType requestedPermissions, IMediaAccessCallback callback) => false;
        protected virtual bool OnShowPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, string requestingOrigin,
            PermissionRequestType permissionRequestTypes, IPermissionPromptCallback callback) => false;
        protected virtual void OnDismissPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, PermissionRequestResult result) { }
    }

    public class JsDialogHandler : IJsDialogHandler
    {
        protected virtual bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload,
            IJsDialogCallback callback) => false;
    }

    public class ContextMenuHandler : IContextMenuHandler
    {
        protected virtual void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, IMenuModel model) { }
        protected virtual bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags) => false;
        protected virtual bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback) => false;
    }

    public class LifeSpanHandler : ILifeSpanHandler
    {
        protected virtual bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl,
            string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures,
            IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            newBrowser = null;
            return false;
        }
        protected virtual void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
        protected virtual bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser) => false;
        protected virtual void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
    }

    public class KeyboardHandler : IKeyboardHandler
    {
        protected virtual bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode,
            int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut) => false;
        protected virtual bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode,
            int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey) => false;
    }

    public class FocusHandler : IFocusHandler
    {
        protected virtual void OnGotFocus(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
        protected virtual void OnTakeFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, bool next) { }
    }

    public class DisplayHandler : IDisplayHandler
    {
        protected virtual void OnFaviconUrlChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IList<string> urls) { }
        protected virtual void OnFullscreenModeChange(IWebBrowser chromiumWebBrowser, IBrowser browser, bool fullscreen) { }
    }

    public class DownloadHandler : IDownloadHandler
    {
        protected virtual bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem,
            IBeforeDownloadCallback callback) => false;
        protected virtual void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem,
            IDownloadItemCallback callback) { }
    }
}
