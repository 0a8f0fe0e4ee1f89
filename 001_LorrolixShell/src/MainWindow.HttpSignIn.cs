using System.Windows;
using System.Windows.Threading;
using CefSharp;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// Answers a site's, download's or proxy's HTTP sign-in (Basic or Digest) from the request
    /// handler. Returns false without touching the callback when the window is closed or shutting
    /// down; otherwise the prompt is queued on the UI thread and true is returned at once.
    /// </summary>
    private bool RequestHttpSignIn(
        TabWebBrowser browser,
        string originUrl,
        bool isProxy,
        string host,
        int port,
        IAuthCallback callback)
    {
        if (closed || Dispatcher.HasShutdownStarted)
            return false;

        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            // A request whose tab is gone or whose browser is disposed is cancelled instead of
            // prompting.
            if (browser.IsDisposed || !tabs.Any(tab => tab.Browser == browser))
            {
                callback.Cancel();
                return;
            }

            var site = port is 80 or 443 ? host : $"{host}:{port}";
            var plainHttp = !isProxy
                && Uri.TryCreate(originUrl, UriKind.Absolute, out var origin)
                && origin.Scheme == Uri.UriSchemeHttp;
            var answered = false;
            var dialog = new HttpSignInWindow(this, site, isProxy, plainHttp) { Owner = this };
            dialog.Answered += (username, password) =>
            {
                answered = true;
                callback.Continue(username, password);
            };
            dialog.ShowDialog();
            // Cancel or closing the window answers nothing, so the request is cancelled.
            if (!answered)
                callback.Cancel();
        }));

        return true;
    }
}
