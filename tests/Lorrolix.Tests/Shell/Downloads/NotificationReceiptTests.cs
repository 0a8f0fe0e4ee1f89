/*
 * Tests NotificationReceiptStore, which saves single-use receipts for notification actions in the
 * profile's notification-receipts.json. A receipt is handed back only for an action its kind
 * allows, for its own profile, under a live generation and before it expires. Fresh store
 * instances read the same file, as a cold start from a toast would. The 256-receipt cap, the
 * checks OpenDownload makes before opening a file and the way DownloadNoticeCoalescer batches
 * completions are checked as well.
 */
using System.IO;
using System.Text.Json;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Downloads;

public class NotificationReceiptTests
{
    /// <summary>
    /// Reads the saved file directly; a JSON null becomes an empty array.
    /// </summary>
    private static NotificationReceipt[] Receipts() =>
        JsonSerializer.Deserialize<NotificationReceipt[]>(File.ReadAllText(ProfilePaths.FilePath("notification-receipts.json"))) ?? [];

    [Fact]
    public void AReceiptOpensItsTargetOnceForItsOwnActionProfileAndGeneration()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("done-").FullName, "report.pdf");
        var store = new NotificationReceiptStore();
        // The receipt is stamped with the current profile id.
        var receipt = store.Add("download", file, store.Generation);
        Assert.Equal(("download", file, ProfilePaths.CurrentId), (receipt.Kind, receipt.Target, receipt.Profile));
        // A wrong action, another profile or an unknown id each return null without using up the
        // receipt, so the consume below still succeeds.
        Assert.Null(store.Consume(new(receipt.Id, "watch", ProfilePaths.CurrentId)));
        Assert.Null(store.Consume(new(receipt.Id, "folder", Guid.NewGuid().ToString("N"))));
        Assert.Null(store.Consume(new(Guid.NewGuid().ToString("N"), "folder", ProfilePaths.CurrentId)));
        // A cold start from the toast reads a fresh store, as App does before any window exists.
        var opened = new NotificationReceiptStore().Consume(new(receipt.Id, "folder", ProfilePaths.CurrentId));
        // Once consumed, the receipt is gone for every store, even when asked with open.
        Assert.Equal<(string?, NotificationReceipt?)>((file, null), (opened?.Target, new NotificationReceiptStore().Consume(new(receipt.Id, "open", ProfilePaths.CurrentId))));
        // An unknown kind is refused.
        Assert.Throws<ArgumentException>(() => store.Add("file", "/tmp/x", store.Generation));

        var generation = store.Generation;
        var summary = store.Add("downloads", "completed", generation);
        store.Clear();
        // Clear moves the generation on, so an Add with the generation read before fails, and
        // earlier receipts are gone.
        Assert.Throws<InvalidOperationException>(() => store.Add("download", "/tmp/x", generation));
        Assert.Null(store.Consume(new(summary.Id, "downloads", ProfilePaths.CurrentId)));

        var expired = new NotificationReceipt(Guid.NewGuid().ToString("N"), ProfilePaths.CurrentId, "downloads", "completed", DateTimeOffset.UtcNow.AddMinutes(-1));
        // An expired receipt written straight to the file is read by the existing store and
        // refused.
        File.WriteAllText(ProfilePaths.FilePath("notification-receipts.json"), JsonSerializer.Serialize(new[] { expired }));
        Assert.Null(store.Consume(new(expired.Id, "downloads", ProfilePaths.CurrentId)));
    }

    [Fact]
    public void TheReceiptListKeepsTheNewest256()
    {
        var store = new NotificationReceiptStore();
        store.Clear();
        // 257 receipts are added after a Clear.
        var receipts = Enumerable.Range(0, 257).Select(index => store.Add("watch", "w" + index, store.Generation)).ToArray();
        // Only the newest 256 are kept, so the first receipt is gone and the last one still opens.
        Assert.Equal<(int, NotificationReceipt?, string?)>((256, null, "w256"), (Receipts().Length, store.Consume(new(receipts[0].Id, "watch", ProfilePaths.CurrentId)),
            store.Consume(new(receipts[256].Id, "watch", ProfilePaths.CurrentId))?.Target));
    }

    [Fact]
    public void ADownloadReceiptOpensOnlyAnExistingFullyQualifiedFile()
    {
        var expires = DateTimeOffset.UtcNow.AddHours(1);
        NotificationReceipt Receipt(string kind, string target) => new(Guid.NewGuid().ToString("N"), null, kind, target, expires);
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        // A receipt of another kind, a relative target and a missing file are each refused before
        // anything is opened.
        Assert.Throws<InvalidOperationException>(() => WindowsNotificationAdapter.OpenDownload(Receipt("watch", missing), "open"));
        Assert.Throws<InvalidOperationException>(() => WindowsNotificationAdapter.OpenDownload(Receipt("download", "report.pdf"), "open"));
        Assert.Throws<FileNotFoundException>(() => WindowsNotificationAdapter.OpenDownload(Receipt("download", missing), "folder"));
    }

    [Fact]
    public void CompletionsWithinAWindowAreSummarisedOnce()
    {
        var notices = new DownloadNoticeCoalescer(DownloadNoticeCoalescer.DefaultWindow);
        var start = DateTimeOffset.UtcNow;
        Assert.Equal(new DownloadNoticeDecision(true, null), notices.Arrive(start));
        // A second completion one second later is held, with a summary due in four seconds, which
        // is five seconds after the first.
        Assert.Equal(new DownloadNoticeDecision(false, TimeSpan.FromSeconds(4)), notices.Arrive(start.AddSeconds(1)));
        // While a summary is pending, a further completion is held without starting a new delay.
        Assert.Equal(new DownloadNoticeDecision(false, null), notices.Arrive(start.AddSeconds(2)));
        // Flush returns the two held completions, and then 0.
        Assert.Equal((2, 0), (notices.Flush(), notices.Flush()));
        // Once the window has passed, a completion is shown on its own again.
        Assert.True(notices.Arrive(start.AddSeconds(5)).ShowIndividually);
    }
}
