using CefSharp;
using CefSharp.Handler;

namespace Lorrolix.Shell;

/// <summary>
/// Passes a tab's icon and fullscreen changes on, on Chromium's thread. The icon callback gets the
/// first icon the page declares, or null when it declares none, and no sizes: Chromium reports
/// only the addresses.
/// </summary>
internal sealed class TabIdentityDisplayHandler(Action<string?, string[]?> faviconUrlChanged, Action<bool> fullscreenChanged)
    : DisplayHandler
{
    protected override void OnFaviconUrlChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IList<string> urls)
        => faviconUrlChanged(urls.FirstOrDefault(), null);

    protected override void OnFullscreenModeChange(IWebBrowser chromiumWebBrowser, IBrowser browser, bool fullscreen)
        => fullscreenChanged(fullscreen);
}
