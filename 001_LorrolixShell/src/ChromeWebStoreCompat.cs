using CefSharp;

namespace Lorrolix.Shell;

/// <summary>
/// The Chrome Web Store offers its install button only to browsers that name Google Chrome among
/// their brands. Lorrolix installs store extensions itself, so on the store's pages the brand list
/// is given that name as each page starts to load.
/// </summary>
internal static class ChromeWebStoreCompat
{
    private const string Script = "(()=>{const d=navigator.userAgentData;if(!d||d.brands.some(b=>b.brand==='Google Chrome'))return;" +
        "const v=(d.brands.find(b=>b.brand==='Chromium')||{}).version||'';const brands=[...d.brands,{brand:'Google Chrome',version:v}];" +
        "Object.defineProperty(Object.getPrototypeOf(d),'brands',{get:()=>brands,configurable:true});})();";

    internal static void OnFrameLoadStart(object? sender, FrameLoadStartEventArgs e)
    {
        if (e.Frame.IsMain && Uri.TryCreate(e.Url, UriKind.Absolute, out var uri) && uri.Scheme == "https"
            && uri.Host == "chromewebstore.google.com")
            e.Frame.ExecuteJavaScriptAsync(Script, e.Url);
    }
}
