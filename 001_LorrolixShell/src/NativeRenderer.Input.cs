using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

internal static partial class NativeRenderer
{
    /// <summary>
    /// Checked on Chromium's UI thread before input reaches the page: the view must still show the
    /// navigation the caller captured.
    /// </summary>
    internal static bool LorrolixCanInputBrowser(ChromiumWebBrowser view, long? navigation) =>
        navigation is { } version && view is TabWebBrowser tab &&
        tab.NativeNavigationVersion == version && !view.IsDisposed && view.IsBrowserInitialized;
}
