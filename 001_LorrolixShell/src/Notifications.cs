/*
 * Completed downloads and changed watches become Windows toasts, and a click on a toast is routed
 * back to the shell. Each toast first gets a receipt in a per-profile store. The receipt expires
 * after 24 hours. The toast carries the receipt id and the profile in its arguments. When a toast
 * is clicked, the adapter checks the arguments and either passes the launch to an attached handler
 * or buffers it for startup. Consume later removes the matching receipt, so one receipt can open
 * its target only once. Download completions are grouped, so a burst produces one individual toast
 * and one summary.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Lorrolix.Shell;

/// <summary>
/// Carries the values parsed from a toast click. Profile is null for the default profile.
/// </summary>
internal sealed record NotificationLaunch(string Receipt, string Action, string? Profile);
internal sealed record NotificationReceipt(string Id, string? Profile, string Kind, string Target, DateTimeOffset Expires);

internal sealed class NotificationReceiptStore
{
    private readonly object gate = new();
    /// <summary>
    /// Each stored record is kept only if its ids parse as 32-digit "N" GUIDs (a null profile is
    /// also allowed), its kind is one of the three known kinds, its target is 1 to 8192 characters,
    /// and its expiry is set.
    /// </summary>
    private readonly BoundedProfileStore<NotificationReceipt> store = new(
        "notification-receipts.json", 256, 1 << 20,
        static r => Guid.TryParseExact(r.Id, "N", out _) && (r.Profile is null || Guid.TryParseExact(r.Profile, "N", out _))
            && r.Kind is "download" or "watch" or "downloads" && r.Target.Length is > 0 and <= 8192 && r.Expires != default);
    internal int Generation => store.Generation;
    internal NotificationReceipt Add(string kind, string target, int expectedGeneration)
    {
        lock (gate)
        {
            _ = store.Generation;
        
            // The receipt is bound to the current profile and expires 24 hours after creation.
            var receipt = new NotificationReceipt(Guid.NewGuid().ToString("N"), ProfilePaths.CurrentId, kind, target,
                DateTimeOffset.UtcNow.AddHours(24));
            // Expired receipts are dropped and only the newest 255 are kept before the new one is
            // appended, so at most 256 records are written.
            var records = store.Read().Where(r => r.Expires > DateTimeOffset.UtcNow).TakeLast(255).Append(receipt);
            store.Write(records, expectedGeneration);
            return receipt;
        }
    }
    internal NotificationReceipt? Consume(NotificationLaunch launch)
    {
        lock (gate)
        {
            // A launch that names another profile is refused before the store is read.
            if (!ProfilePaths.Matches(launch.Profile)) return null;
            // The generation is captured before the read, so the write that follows is tied to the
            // state that was actually read.
            var generation = store.Generation;
            var records = store.Read();
            // SingleOrDefault throws if two stored records match.
            var receipt = records.SingleOrDefault(r => r.Id == launch.Receipt && r.Profile == launch.Profile && r.Expires > DateTimeOffset.UtcNow);
            if (receipt is null || !AcceptsAction(receipt.Kind, launch.Action)) return null;
            // The consumed receipt is removed and expired ones are pruned in the same write. A
            // second click on the same toast therefore finds nothing and returns null.
            store.Write(records.Where(r => r.Id != receipt.Id && r.Expires > DateTimeOffset.UtcNow), generation);
            return receipt;
        }
    }
    internal void Clear() => store.Clear();
    /// <summary>
    /// Each kind accepts only its own actions. For example, a "watch" receipt given "open" is
    /// rejected, and Consume then returns null.
    /// </summary>
    internal static bool AcceptsAction(string kind, string action) => kind switch
    {
        "download" => action is "open" or "folder",
        "watch" => action is "watch",
        "downloads" => action is "downloads",
        _ => false
    };
}

internal sealed class WindowsNotificationAdapter : IDisposable
{
    private static bool registered;
    /// <summary>
    /// Holds launches that arrive while no handler is attached, as happens during startup.
    /// </summary>
    private static readonly ConcurrentQueue<NotificationLaunch> Early = new();
    internal static string? LastError { get; private set; }
    internal static event Action<NotificationLaunch>? Activated;
    /// <summary>
    /// Set after any valid activation, whether it was handled or buffered, so InitialArguments can
    /// stop waiting.
    /// </summary>
    private static readonly ManualResetEventSlim InitialActivation = new();
    /// <summary>
    /// Guards Activated and Early together, so Attach's subscribe-and-drain cannot interleave with
    /// OnActivated. A launch is then neither lost nor delivered twice.
    /// </summary>
    private static readonly object ActivationGate = new();
    internal static void Register()
    {
        // Repeated calls do nothing once registered. If registration fails, the flag stays false,
        // so Show and ShowDownloadSummary report not registered.
        if (registered) return;
        try { ToastNotificationManagerCompat.OnActivated += OnActivated; registered = true; }
        catch (Exception x) { LastError = "Windows notification registration unavailable: " + x.Message; CrashLog.Write("Notification registration", x); }
    }
    private static void OnActivated(ToastNotificationActivatedEventArgsCompat activation)
    {
        try
        {
            // Oversized arguments are rejected before any parsing.
            if (activation.Argument.Length > 512) return;
            var args = ToastArguments.Parse(activation.Argument);
            if (!args.TryGetValue("receipt", out var receipt) || !Guid.TryParseExact(receipt, "N", out _)) return;
            // A click on the toast body without an action argument counts as "open", which is what
            // download toasts send.
            var action = args.TryGetValue("action", out var a) ? a : "open";
            // "default" is the profile value Show writes for a null profile, so it maps back to
            // null.
            var profile = args.TryGetValue("profile", out var encodedProfile) && encodedProfile != "default" ? encodedProfile : null;
            if (action is not ("open" or "folder" or "watch" or "downloads")
                || profile is not null && !Guid.TryParseExact(profile, "N", out _)) return;
            var launch = new NotificationLaunch(receipt, action, profile);
            Action<NotificationLaunch>? handler;
            lock (ActivationGate)
            {
                handler = Activated;
                if (handler is null) Early.Enqueue(launch);
            }
            // The handler runs outside the lock.
            handler?.Invoke(launch);
            InitialActivation.Set();
        }
        catch (Exception x) { LastError = "Notification activation could not be read."; CrashLog.Write("Notification activation", x); }
    }
    internal static string[] InitialArguments(string[] arguments)
    {
        // Registration comes first, so an activation raised for this launch reaches OnActivated
        // and is buffered, because no handler is attached yet.
        Register();
        if (ToastNotificationManagerCompat.WasCurrentProcessToastActivated()
            || arguments.Any(a => a is "-ToastActivated" or "--toast-activated")) InitialActivation.Wait(TimeSpan.FromSeconds(3));
        // A buffered launch replaces the whole argument array. For example, a launch (id, "watch",
        // null) yields just the two notice arguments. Without a launch, the original arguments are
        // returned unchanged.
        return Early.TryDequeue(out var launch)
            ? ["--lorrolix-notice=" + launch.Receipt, "--lorrolix-notice-action=" + launch.Action,
                .. (launch.Profile is null ? Array.Empty<string>() : ["--lorrolix-profile=" + launch.Profile])]
            : arguments;
    }
    internal static void Attach(Action<NotificationLaunch> handler)
    {
        NotificationLaunch[] buffered;
        lock (ActivationGate)
        {
            Activated += handler;
            // Buffered launches are snapshotted and cleared under the lock, then replayed outside
            // it.
            buffered = [.. Early];
            while (Early.TryDequeue(out _)) { }
        }
        foreach (var launch in buffered) handler(launch);
    }
    internal static void Detach(Action<NotificationLaunch> handler)
    {
        lock (ActivationGate) Activated -= handler;
    }
    internal static void Show(NotificationReceipt receipt, string title, string detail, bool watch)
    {
        try
        {
            // Errors, including this one, are caught below and stored in LastError instead of
            // being thrown.
            if (!registered) throw new InvalidOperationException("Windows notifications are not registered.");
            var builder = new ToastContentBuilder().AddArgument("receipt", receipt.Id).AddArgument("profile", receipt.Profile ?? "default")
                .AddText(title.Length > 200 ? title[..200] : title).AddText(detail.Length > 400 ? detail[..400] : detail);
            // Watch toasts put "watch" on the body as well. Download toasts leave the body without
            // an action, so a body click opens the file.
            if (watch) builder.AddArgument("action", "watch")
                .AddButton(new ToastButton().SetContent("Open Watch").AddArgument("action", "watch"));
            else builder.AddButton(new ToastButton().SetContent("Open file").AddArgument("action", "open"))
                    .AddButton(new ToastButton().SetContent("Show in folder").AddArgument("action", "folder"));
            builder.Show(toast =>
            {
                // The tag is the first 16 of the id's 32 hex digits.
                toast.Tag = receipt.Id[..16];
                toast.Group = "Lorrolix";
                // The toast expires with its receipt, so it does not outlive the receipt it points
                // to.
                toast.ExpirationTime = receipt.Expires;
            });
            LastError = null;
        }
        catch (Exception x) { LastError = "Windows notification unavailable: " + x.Message; CrashLog.Write("Windows notice", x); }
    }
    internal static void ShowDownloadSummary(NotificationReceipt receipt, string title, string detail)
    {
        try
        {
            if (!registered) throw new InvalidOperationException("Windows notifications are not registered.");
            // Same as Show, except the text is not truncated and the body action is "downloads".
            new ToastContentBuilder().AddArgument("receipt", receipt.Id).AddArgument("profile", receipt.Profile ?? "default")
                .AddArgument("action", "downloads").AddText(title).AddText(detail)
                .AddButton(new ToastButton().SetContent("Open Downloads").AddArgument("action", "downloads"))
                .Show(toast =>
                {
                    toast.Tag = receipt.Id[..16];
                    toast.Group = "Lorrolix";
                    toast.ExpirationTime = receipt.Expires;
                });
            LastError = null;
        }
        catch (Exception x) { LastError = "Windows notification unavailable: " + x.Message; CrashLog.Write("Windows notice", x); }
    }
    internal static void OpenDownload(NotificationReceipt receipt, string action)
    {
        // Only "download" receipts with absolute target paths are accepted.
        if (receipt.Kind != "download" || !Path.IsPathFullyQualified(receipt.Target)) throw new InvalidOperationException("Invalid download receipt.");
        ProfilePaths.AssertNoLinks(receipt.Target);
        if (!File.Exists(receipt.Target)) throw new FileNotFoundException("This file has moved or was deleted.");
        // "open" starts the file with its shell association. "folder" opens Explorer with the file
        // selected. Any other action does nothing.
        if (action == "open") Process.Start(new ProcessStartInfo(receipt.Target) { UseShellExecute = true });
        else if (action == "folder") Process.Start(new ProcessStartInfo("explorer.exe")
        { UseShellExecute = true, ArgumentList = { "/select,", receipt.Target } });
    }
    public void Dispose()
    {
        // Unhooks the static handler and clears the flag, so Register can hook it again.
        if (registered) ToastNotificationManagerCompat.OnActivated -= OnActivated;
        registered = false;
    }
}

/// <summary>
/// FlushAfter is set only for the first suppressed arrival in a window.
/// </summary>
internal readonly record struct DownloadNoticeDecision(bool ShowIndividually, TimeSpan? FlushAfter);

/// <summary>Count-and-time grouping of download completion notices.</summary>
internal sealed class DownloadNoticeCoalescer
{
    private TimeSpan window;
    internal static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(5);
    private readonly object gate = new();
    /// <summary>
    /// Because windowEnds starts at MinValue, the first arrival always shows individually.
    /// </summary>
    private DateTimeOffset windowEnds = DateTimeOffset.MinValue;
    private int pending;
    public DownloadNoticeCoalescer(TimeSpan window) => this.window = window;
    internal DownloadNoticeDecision Arrive(DateTimeOffset now)
    {
        lock (gate)
        {
            // An arrival at or after the end of the window shows individually, opens a new window
            // and resets the count. For example, with a 5 s window, arrivals at t=0, 1 and 2 go
            // like this. The arrival at t=0 shows, and the window ends at 5. The arrival at t=1 is
            // pending 1 with a flush after 4 s. The arrival at t=2 is pending 2, so the summary at
            // t=5 reports 2.
            if (now >= windowEnds)
            {
                windowEnds = now + window;
                pending = 0;
                return new DownloadNoticeDecision(true, null);
            }
            pending++;
            return new DownloadNoticeDecision(false, pending == 1 ? windowEnds - now : null);
        }
    }
    internal int Flush()
    {
        // Returns the count and resets it, so a second flush returns 0.
        lock (gate) { var result = pending; pending = 0; return result; }
    }
}

internal sealed class DownloadCompletionNotifier : IDisposable
{
    private readonly BrowserServices services;
    private readonly DownloadNoticeCoalescer coalescer = new(DownloadNoticeCoalescer.DefaultWindow);
    private volatile bool disposed;
    internal DownloadCompletionNotifier(BrowserServices services)
    {
        this.services = services;
        // Subscriptions made here are removed in Dispose.
        services.Downloads.Completed += Complete;
        services.Watches.Changed += WatchChanged;
    }
    private void Complete(DownloadSnapshot item)
    {
        // Private downloads, non-complete states, relative paths and a disabled setting produce no
        // notice.
        if (!services.Settings.Current.DownloadNotifications || item.IsPrivate
            || item.State != DownloadState.Complete || !Path.IsPathFullyQualified(item.FullPath)) return;
        var decision = coalescer.Arrive(DateTimeOffset.UtcNow);
        // The summary task is started without being awaited. It fires once per window, when the
        // first arrival is suppressed.
        if (decision.FlushAfter is { } delay) _ = ShowSummaryAsync(delay);
        if (!decision.ShowIndividually) return;
        // The generation is read on the event thread, before the background work. After Add, the
        // toast is shown only if Generation still equals it and the setting is still on.
        var generation = services.NotificationReceipts.Generation;
        // Task.Run keeps the store's file I/O off the thread that raised the event.
        _ = Task.Run(() =>
        {
            try
            {
                var receipt = services.NotificationReceipts.Add("download", item.FullPath, generation);
                if (generation == services.NotificationReceipts.Generation
                    && services.Settings.Current.DownloadNotifications) WindowsNotificationAdapter.Show(receipt, "Download complete", item.FileName, false);
            }
            catch (Exception x) { CrashLog.Write("Download notification receipt", x); }
        });
    }
    private async Task ShowSummaryAsync(TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay).ConfigureAwait(false);
            var count = coalescer.Flush();
            // A count of 0, a disposed notifier or a disabled setting shows nothing. Dispose sets
            // the volatile flag that is read here.
            if (count == 0 || disposed || !services.Settings.Current.DownloadNotifications) return;
            var generation = services.NotificationReceipts.Generation;
            // The summary receipt's target is a fixed text, because its "downloads" action opens
            // the Downloads view rather than a file.
            var receipt = services.NotificationReceipts.Add("downloads", "completed", generation);
            if (generation == services.NotificationReceipts.Generation && services.Settings.Current.DownloadNotifications) WindowsNotificationAdapter.ShowDownloadSummary(receipt,
                count == 1 ? "1 more download complete" : $"{count} more downloads complete",
                "Open Downloads to see every finished file.");
        }
        catch (Exception x) { CrashLog.Write("Download summary notification", x); }
    }
    private void WatchChanged(WatchRecord record)
    {
        if (!services.Settings.Current.WatchNotifications) return;
        var generation = services.NotificationReceipts.Generation;
        _ = Task.Run(() =>
        {
            try
            {
                // The watch receipt's target is the watch record id, and the toast text is the
                // source title.
                var receipt = services.NotificationReceipts.Add("watch", record.Id, generation);
                if (generation == services.NotificationReceipts.Generation
                    && services.Settings.Current.WatchNotifications) WindowsNotificationAdapter.Show(receipt, "Watched region changed", record.Source.Title, true);
            }
            catch (Exception x) { CrashLog.Write("Watch notice", x); }
        });
    }
    public void Dispose()
    {
        // Summaries that are already waiting see this flag after their delay and skip showing.
        disposed = true;
        services.Downloads.Completed -= Complete;
        services.Watches.Changed -= WatchChanged;
    }
}
