/*
 * Tests DownloadService, which keeps one row per download, keyed by source tab, the number passed
 * second to Observe and the download id. Each Observe update may carry the engine's control
 * callback. TryControl uses the latest one, older ones are disposed when replaced, and a failing
 * one leaves the row uncontrollable. Snapshots are split between normal and private scopes, and
 * Completed fires once per normal download. Closing a tab, forgetting a private scope and clearing
 * finished rows decide which later events and rows are kept.
 */
using CefSharp;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Downloads;

public class DownloadServiceTests
{
    /// <summary>The engine's control handle for one download update; it records what was asked of it.</summary>
    private sealed class Callback(Exception? fails = null) : IDownloadItemCallback
    {
        public List<string> Calls { get; } = [];
        public bool IsDisposed { get; private set; }
        public void Pause() => Call("pause");
        public void Resume() => Call("resume");
        public void Cancel() => Call("cancel");
        public void Dispose() => IsDisposed = true;
        /// <summary>
        /// When given an exception, the handle throws it instead of recording the call, as a handle
        /// that is already gone would.
        /// </summary>
        private void Call(string name) { if (fails is not null) throw fails; Calls.Add(name); }
    }

    /// <summary>
    /// By default the item is in progress at 10 of 100 bytes; complete sets 100 percent and clears
    /// IsInProgress.
    /// </summary>
    private static DownloadItem Item(int id, string path = "/tmp/a.zip", bool paused = false, bool complete = false, string url = "https://files.example/a.zip") =>
        new() { Id = id, IsValid = true, Url = url, SuggestedFileName = "a.zip", FullPath = path, IsPaused = paused, IsComplete = complete, IsInProgress = !complete,
            ReceivedBytes = 10, TotalBytes = 100, CurrentSpeed = 5, PercentComplete = complete ? 100 : 10 };

    [Fact]
    public void ADownloadIsTrackedPausedResumedAndReportedCompleteOnce()
    {
        using var downloads = new DownloadService();
        var source = Guid.NewGuid();
        // Built from the same source, the same 3 and the same id 1 that the Observe calls below
        // use.
        var id = new DownloadIdentity(source, 3, 1);
        var completed = new List<DownloadSnapshot>();
        downloads.Completed += completed.Add;
        // An update with no path yet and true as its fourth argument shows as Queued.
        downloads.Observe(source, 3, Item(1, path: ""), true, false, "");
        Assert.Equal(DownloadState.Queued, downloads.GetSnapshot("", false).Single().State);
        var running = new Callback();
        downloads.Observe(source, 3, Item(1), false, false, "", running);
        Assert.True(downloads.TryControl(id, DownloadControl.Pause, out var feedback));
        var paused = new Callback();
        // A newer update with its own callback replaces the running one, so Resume must reach
        // paused and not running.
        downloads.Observe(source, 3, Item(1, paused: true), false, false, "", paused);
        Assert.True(downloads.TryControl(id, DownloadControl.Resume, out _));
        downloads.Observe(source, 3, Item(1, complete: true), false, false, "", new Callback());
        // A second complete update without a callback must not raise Completed again.
        downloads.Observe(source, 3, Item(1, complete: true), false, false, "");
        // Each handle received exactly its one call, and both were disposed once replaced.
        Assert.Equal(("Pause requested", "pause", "resume", true, true), (feedback, running.Calls.Single(), paused.Calls.Single(), running.IsDisposed, paused.IsDisposed));
        var done = Assert.Single(completed);
        // The domain is the URL's host, and the file name is the suggested one.
        Assert.Equal((DownloadState.Complete, "files.example", "a.zip"), (done.State, done.Domain, done.FileName));
        Assert.True(downloads.TryGetAddress(id, out var address) && address == "https://files.example/a.zip");
        // A completed download can no longer be cancelled.
        Assert.False(downloads.TryControl(id, DownloadControl.Cancel, out _));
    }

    [Fact]
    public void ControlIsRefusedForUnknownMismatchedOrBrokenDownloads()
    {
        using var downloads = new DownloadService();
        var source = Guid.NewGuid();
        var cancelled = new Callback();
        var broken = new Callback(new ObjectDisposedException("callback"));
        downloads.Observe(source, 1, Item(1), false, false, "", cancelled);
        downloads.Observe(source, 1, Item(2), false, false, "", broken);
        // An id that was never observed is refused, with the feedback checked at the end.
        Assert.False(downloads.TryControl(new(source, 1, 9), DownloadControl.Pause, out var unknown));
        // Resume is refused for a download that is not paused.
        Assert.False(downloads.TryControl(new(source, 1, 1), DownloadControl.Resume, out _));
        Assert.True(downloads.TryControl(new(source, 1, 1), DownloadControl.Cancel, out _));
        // After one cancel, a second one is refused.
        Assert.False(downloads.TryControl(new(source, 1, 1), DownloadControl.Cancel, out _));
        // The broken handle throws, so Pause fails, the handle is disposed and no row stays
        // controllable.
        Assert.False(downloads.TryControl(new(source, 1, 2), DownloadControl.Pause, out _));
        Assert.Equal(("This download can no longer be controlled.", true, true), (unknown, cancelled.IsDisposed, broken.IsDisposed));
        Assert.All(downloads.GetSnapshot("", false), item => Assert.False(item.CanControl));
    }

    [Fact]
    public void ClosedTabsAndForgottenPrivateScopesIgnoreLateEvents()
    {
        using var downloads = new DownloadService();
        var (tab, privateTab) = (Guid.NewGuid(), Guid.NewGuid());
        var completed = 0;
        downloads.Completed += _ => completed++;
        downloads.Observe(tab, 1, Item(1), false, false, "");
        downloads.CloseSource(tab);
        var late = new Callback();
        // An update after CloseSource does not revive the row: it stays Interrupted with the
        // feedback Source tab closed, and the new callback is disposed unused.
        downloads.Observe(tab, 1, Item(1), false, false, "", late);
        var closed = downloads.GetSnapshot("", false).Single();
        Assert.Equal((DownloadState.Interrupted, "Source tab closed", true), (closed.State, closed.ControlFeedback, late.IsDisposed));

        // A completed private download appears only in the p1 private snapshot and does not raise
        // Completed, so the counts are 1, 1 and 0, the normal row being the closed tab's.
        downloads.Observe(privateTab, 2, Item(2, complete: true), false, true, "p1");
        Assert.Equal((1, 1, 0), (downloads.GetSnapshot("", false).Count, downloads.GetSnapshot("p1", true).Count, completed));
        downloads.ForgetPrivateScope("p1");
        // After ForgetPrivateScope, a late p1 update adds no row.
        downloads.Observe(privateTab, 2, Item(3), false, true, "p1");
        var invalid = new Callback();
        // An invalid item is ignored and its callback disposed.
        downloads.Observe(tab, 4, new DownloadItem { Id = 4, IsValid = false }, false, false, "", invalid);
        Assert.Equal((0, true), (downloads.GetSnapshot("p1", true).Count, invalid.IsDisposed));
    }

    [Fact]
    public void FinishedRowsAreCappedWhileActiveOnesStay()
    {
        using var downloads = new DownloadService();
        var source = Guid.NewGuid();
        downloads.Observe(source, 1, Item(0), false, false, "");
        // One active row, then 101 finished ones with file: addresses.
        for (var id = 1; id <= 101; id++) downloads.Observe(source, 1, Item(id, complete: true, url: "file:///tmp/a.zip"), false, false, "");
        // RemoveFinished leaves the active row in place.
        downloads.RemoveFinished(new(source, 1, 0));
        var rows = downloads.GetSnapshot("", false);
        // Finished rows are capped at 100, so 101 rows remain and the one active row is kept.
        Assert.Equal((101, 1), (rows.Count, rows.Count(row => row.IsActive)));
        // No address is given for id 101, whose address is a file: URL.
        Assert.False(downloads.TryGetAddress(new(source, 1, 101), out _));
    }

    [Fact]
    public void ClearingFinishedRowsKeepsActiveOnesAndOtherWindowsRows()
    {
        using var downloads = new DownloadService();
        var source = Guid.NewGuid();
        downloads.Observe(source, 1, Item(1), false, false, "");
        downloads.Observe(source, 1, Item(2, complete: true), false, false, "");
        downloads.Observe(source, 1, Item(3, complete: true), false, true, "p1");
        // Clearing with p2 and false removes the finished normal row, which was observed with
        // scope "", and leaves p1's private row and the active row alone.
        downloads.ClearFinished("p2", false);
        Assert.Equal((1, 1), (downloads.GetSnapshot("", false).Count, downloads.GetSnapshot("p1", true).Count));
        // Clearing p1 as private removes its finished row.
        downloads.ClearFinished("p1", true);
        Assert.Equal((1, 0), (downloads.GetSnapshot("", false).Count, downloads.GetSnapshot("p1", true).Count));
    }
}
