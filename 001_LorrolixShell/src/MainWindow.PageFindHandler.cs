using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// Shows a tab's find results in the find bar. Chromium reports them on its own thread through
    /// IFindHandler.OnFindResult, which hands them to ShowResult; only the final result of the
    /// newest request, for the document it was made in, reaches the bar.
    /// </summary>
    private sealed class PageFindHandler(MainWindow owner, BrowserTab tab, ChromiumWebBrowser view) : IFindHandler
    {
        private long epoch = -1;
        private long? navigation;

        /// <summary>Called on Chromium's thread just before Find, with the request's epoch and navigation version.</summary>
        internal void BeginRequest(long epoch, long? navigation)
        {
            this.navigation = navigation;
            Interlocked.Exchange(ref this.epoch, epoch);
        }

        public void OnFindResult(IWebBrowser chromiumWebBrowser, IBrowser browser, int identifier, int count,
            CefSharp.Structs.Rect selectionRect, int activeMatchOrdinal, bool finalUpdate) =>
            ShowResult(count, activeMatchOrdinal, finalUpdate);

        /// <summary>One find result: the number of matches and which of them is selected.</summary>
        internal void ShowResult(int count, int activeMatchOrdinal, bool finalUpdate)
        {
            if (!finalUpdate) return;
            long requestEpoch = Interlocked.Read(ref epoch);
            long? requestNavigation = navigation;
            owner.QueueUi(() =>
            {
                if (owner.closed || !owner.findOpen || !ReferenceEquals(owner.findTab, tab)
                    || requestEpoch != Interlocked.Read(ref owner.findEpoch)
                    || (view as TabWebBrowser)?.NativeNavigationVersion != requestNavigation) return;
                owner.findLastHadMatches = count > 0;
                owner.FindCount.Text = count > 0 ? activeMatchOrdinal + " / " + count : "0 / 0";
            });
        }
    }
}
