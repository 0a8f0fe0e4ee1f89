/*
 * Checks AnnotationAnchorResolver against ScriptedPage, a fake CefSharp browser and main frame
 * that answers scripts with queued results. Capture turns the page's JSON answer into a
 * QuoteAnchor. Reveal goes on only while the page-current callback returns true, and no script
 * runs once it returns false.
 */
using CefSharp;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Search;

public class AnchorResolverTests
{
    [Fact]
    public async Task AnchorsAreCapturedAndRevealedOnlyWhileThePageStaysCurrent()
    {
        var page = new PageIdentity("tab", "doc", "https://cave.test/fire");
        // Results are used in order: the JSON answers the capture, and "ready" and true answer the
        // later scripts.
        var browser = new ScriptedPage("""{"exact":"the ember","prefix":"keep ","suffix":" warm","startOffset":12}""", "ready", true);
        Assert.Equal(new QuoteAnchor("the ember", "keep ", " warm", 12), await new AnnotationAnchorResolver(browser, _ => true).CaptureAsync(page, "the ember", default));
        Assert.Contains("\"mode\":\"capture\"", browser.Scripts[0]);
        Assert.True(await new AnnotationAnchorResolver(browser, _ => true).RevealAsync(page, new("the ember", "", "", null), default));

        var checks = 0;
        var stale = new ScriptedPage("ready", true);
        // The callback returns true three times and then false, so the reveal stops after one
        // script and reports false.
        Assert.False(await new AnnotationAnchorResolver(stale, _ => ++checks < 4).RevealAsync(page, new("the ember", "", "", null), default));
        Assert.Single(stale.Scripts);
        var gone = new ScriptedPage();
        // A page that is never current gets no script at all.
        Assert.Null(await new AnnotationAnchorResolver(gone, _ => false).CaptureAsync(page, "the ember", default));
        // A null script result makes the reveal fail.
        Assert.False(await new AnnotationAnchorResolver(new ScriptedPage((object?)null), _ => true).RevealAsync(page, new("x", "", "", null), default));
        Assert.Empty(gone.Scripts);
    }

    /// <summary>A page whose main frame answers each script with the next of the given results.</summary>
    private sealed class ScriptedPage(params object?[] results) : IBrowser, IFrame
    {
        public List<string> Scripts { get; } = [];
        public Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout = null)
        {
            Scripts.Add(script);
            // Scripts.Count - 1 picks the result for this call, so a call past the queued results
            // throws.
            return Task.FromResult(new JavascriptResponse { Success = true, Result = results[Scripts.Count - 1] });
        }
        public IFrame MainFrame => this;
        public bool IsValid => true;
        public bool IsDisposed => false;
        public bool IsPopup => false;
        public bool IsMain => true;
        public int Identifier => 1;
        public string Url => "";
        public void Dispose() { }
        public IBrowserHost GetHost() => throw new NotSupportedException();
        public void CloseBrowser(bool forceClose) { }
        public IList<string> GetFrameIdentifiers() => [];
        public IFrame GetFrameByIdentifier(string identifier) => this;
        public void ExecuteJavaScriptAsync(string code, string scriptUrl) { }
    }
}
