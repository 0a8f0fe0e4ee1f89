using System.Text.Json;
using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

/// <summary>
/// The bridge to LorrolixHelper, the bundled Chromium subprocess. ConfigureHelper runs only when
/// the helper is the subprocess; then Enabled turns on PageScriptBridge's DevTools binding. Without
/// the helper (absent beside Lorrolix.exe, or LORROLIX_NATIVE_HELPER=0) Enabled stays false, pages
/// talk through CefSharp's message channel alone, and the calls below fall back to CefSharp's own
/// main-frame evaluation. Every call refuses a browser that is disposed, not yet initialized or
/// cannot run scripts, and reports a failed or timed-out evaluation as an unsuccessful response
/// rather than an exception.
/// </summary>
internal static partial class NativeRenderer
{
    /// <summary>Reads the frame's own address in the renderer.</summary>
    internal const string RendererFrameScript = "location.href";

    internal static bool Enabled { get; private set; }

    internal static void ConfigureHelper() => Enabled = true;

    internal static bool LorrolixCanRunScripts(this ChromiumWebBrowser browser) =>
        !browser.IsDisposed && browser.IsBrowserInitialized && browser.CanExecuteJavascriptInMainFrame;

    /// <summary>
    /// True while the browser still holds a live frame at frameUrl. The helper answers with the
    /// script run in the renderer; this fallback compares the address Chromium last reported for
    /// each frame.
    /// </summary>
    internal static bool LorrolixMatchesFrame(ChromiumWebBrowser browser, string script, string frameUrl)
    {
        if (!browser.LorrolixCanRunScripts()) return false;
        var host = browser.GetBrowser();
        foreach (var id in host.GetFrameIdentifiers())
        {
            using var frame = host.GetFrameByIdentifier(id);
            if (frame is { IsValid: true } && frame.Url == frameUrl) return true;
        }
        return false;
    }

    internal static Task<JavascriptResponse> LorrolixEvaluateAsync(this ChromiumWebBrowser browser,
        string script, TimeSpan? timeout = null) =>
        Evaluate(browser.LorrolixCanRunScripts() ? browser.GetBrowser() : null, script, timeout);

    /// <summary>Calls a function expression with the arguments as JSON literals.</summary>
    internal static Task<JavascriptResponse> LorrolixEvaluateAsync(this ChromiumWebBrowser browser,
        string function, object?[] args) =>
        browser.LorrolixEvaluateAsync("(" + function + ")(" +
            string.Join(",", args.Select(argument => JsonSerializer.Serialize(argument))) + ")");

    /// <summary>The script is a function body; a returned promise is awaited.</summary>
    internal static Task<JavascriptResponse> LorrolixEvaluatePromiseAsync(ChromiumWebBrowser browser,
        string script, TimeSpan? timeout = null) =>
        Evaluate(browser.LorrolixCanRunScripts() ? browser.GetBrowser() : null,
            "(async function () { " + script + "\n})()", timeout);

    internal static Task<JavascriptResponse> LorrolixEvaluatePromiseAsync(IBrowser browser,
        string script, TimeSpan? timeout = null) =>
        Evaluate(browser.IsDisposed ? null : browser,
            "(async function () { " + script + "\n})()", timeout);

    /// <summary>
    /// Turns a JSON message into the shapes CefSharp gives page messages: dictionaries, lists,
    /// strings, int where the number fits, otherwise double, bool and null.
    /// </summary>
    internal static object? ToNet(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject()
            .ToDictionary(property => property.Name, property => ToNet(property.Value)),
        JsonValueKind.Array => element.EnumerateArray().Select(ToNet).ToList(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt32(out var whole) ? whole : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    private static async Task<JavascriptResponse> Evaluate(IBrowser? browser, string script, TimeSpan? timeout)
    {
        try
        {
            using var frame = browser?.MainFrame;
            if (frame is not { IsValid: true })
                return new JavascriptResponse { Success = false, Message = "The page cannot run scripts." };
            var response = await frame.EvaluateScriptAsync(script, timeout: timeout);
            // A script written as a function body (a return at its top level) does not parse, so
            // nothing ran; it runs again as the body of a function. Expressions run as they are.
            return response is { Success: false, Message: { } message } && message.Contains("Illegal return statement", StringComparison.Ordinal)
                ? await frame.EvaluateScriptAsync("(function () { " + script + "\n})()", timeout: timeout) : response;
        }
        catch (Exception error) when (error is TaskCanceledException or ObjectDisposedException or
            InvalidOperationException)
        {
            return new JavascriptResponse { Success = false, Message = error.Message };
        }
    }
}
