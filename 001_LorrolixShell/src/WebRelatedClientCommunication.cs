using System.Windows;

namespace Lorrolix.Shell;

/// <summary>Requests a page makes of the browser window itself.</summary>
internal static class WebRelatedClientCommunication
{
    /// <summary>
    /// Hands a page's fullscreen request (or its exit) to the browser window showing the tab, which
    /// decides whether the window follows. A tab not shown in a window is left alone.
    /// </summary>
    internal static Task AcceptWindowFullscreenRequest(BrowserTab tab, bool fullscreen) =>
        Window.GetWindow(tab.Browser) is MainWindow window
            ? window.Dispatcher.InvokeAsync(() => window.PageFullscreenChanged(tab, tab.Browser, fullscreen)).Task
            : Task.CompletedTask;
}
