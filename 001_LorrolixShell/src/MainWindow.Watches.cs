/*
 * Runs the Watch feature for this window. A 30-second timer runs only while a normal, visible,
 * active, unminimized window with a non-private tab knows of unpaused watches. Each tick checks
 * the most overdue watch. A check opens the saved address in a temporary browser lease and runs a
 * script that must find exactly one matching element, then records one status through the store's
 * Finish. When that page asks for a login, the check can read the text from a signed-in tab that
 * holds the WatchReader grant instead. The inbox window lists watches and lets the user check,
 * edit, accept, pause, restore, remove with undo and import backups. The file also reads the
 * bundled release notes and builds the side-page panel.
 */
using System.Text.Encodings.Web;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using QRCoder;

namespace Lorrolix.Shell;

public partial class MainWindow : IPageNotesController
{
    /// <summary>
    /// Reads Pages/release-notes.json under the application base directory. It returns the parsed
    /// root element on success. On an IO, access, size or JSON error it returns an anonymous object
    /// with an error string instead, so callers get a value either way; any other exception type
    /// still propagates.
    /// </summary>
    private static object ReadBundledReleaseNotes()
    {
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Pages", "release-notes.json");
            using var stream = new System.IO.FileStream(
                path,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.Read);
            // The size is checked before parsing, so a file over 65,536 bytes is never parsed; the
            // JSON is also limited to 8 levels of nesting.
            if (stream.Length > 64 * 1024) throw new System.IO.InvalidDataException("Bundled notes exceed their limit.");
            using var document = System.Text.Json.JsonDocument.Parse(
                stream, new System.Text.Json.JsonDocumentOptions { MaxDepth = 8 });
            // Clone is required because the JsonDocument is disposed when the method returns, and
            // an uncloned element would point at released memory.
            return document.RootElement.Clone();
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or
            UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return new { error = "Bundled release notes could not be read. " + ex.Message };
        }
    }

    /// <summary>
    /// Reads and normalizes the bundled notes on every call, so the file is read again each time.
    /// </summary>
    internal static ReleaseSummary ReadCurrentReleaseSummary()
        => NormalizeReleaseSummary(ReadBundledReleaseNotes());

    private static ReleaseSummary NormalizeReleaseSummary(object bundled)
    {
        // A parsed element is used as is. The error object from a failed read is serialized with
        // BridgeJson into an element, so FromBundled always receives a JsonElement together with
        // the release number and name.
        var bridgeElement = bundled is System.Text.Json.JsonElement bridgeRequest ? bridgeRequest
            : System.Text.Json.JsonSerializer.SerializeToElement(bundled, BridgeJson);
        return ReleaseSummary.FromBundled(bridgeElement, ReleaseInfo.Number, ReleaseInfo.Name);
    }

    private void RetireUpdatesView(BrowserTab tab)
    {
        // Remove returns false for a tab without an updates view, so a second call for the same
        // tab does nothing.
        if (!updateViews.Remove(tab, out var state)) return;
        services.ReleaseUpdates.RetireDocument(state.Page.SessionId);
        // Cancels any pending check and clears the displayed revision and result held in the
        // removed state.
        state.Check?.Cancel();
        state.Check = null;
        state.DisplayedRevision = null;
        state.DisplayedResult = null;
    }

    private void DisposeUpdatesViews()
    {
        // The keys are copied first because RetireUpdatesView removes entries, and removing from
        // the dictionary while enumerating its live key collection would throw.
        foreach (var tab in updateViews.Keys.ToArray()) RetireUpdatesView(tab);
    }

    internal void OpenNotificationWatch()
    {
        // A minimized window is restored before activation so the inbox opens over a visible
        // owner.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        OpenWatchInbox();
    }

    private void InitializeWatches()
    {
        // Private windows never create the timer or hook these events, so watchTimer stays null
        // and WatchOwnerState returns at once.
        if (IsPrivateWindow) return;
        // The timer is only created here; WatchOwnerState starts and stops it as eligibility
        // changes.
        watchTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(30) };
        watchTimer.Tick += WatchTick;
        services.Watches.ScheduleChanged += WatchScheduleChanged;
        // Activation, deactivation and state changes all recompute whether this window may run
        // watch checks.
        Activated += WatchOwnerState;
        Deactivated += WatchOwnerState;
        StateChanged += WatchOwnerState;
    }

    /// <summary>
    /// Recomputes eligibility. When it flips either way, the epoch is bumped, so a running check
    /// started under the old epoch cannot persist a failure (see CanPersist). An eligible window
    /// starts the timer; otherwise the timer stops, the in-flight check's token is cancelled and
    /// the lease is asked to close.
    /// </summary>
    private void WatchOwnerState(object? sender, EventArgs e)
    {
        if (watchTimer == null) return;
        // watchScheduleKnown stays false until RefreshWatchScheduleAsync has read the store once,
        // so no checks are scheduled before the first read of the schedule.
        var eligible = !closed && !closingNativeViews && watchScheduleKnown && hasScheduledWatches &&
            IsVisible && IsActive && WindowState != WindowState.Minimized && activeTab?.IsPrivate != true;
        if (watchEligible != eligible)
        {
            watchEligible = eligible;
            // Incremented atomically; CheckWatchAsync reads it with Volatile.Read and compares it
            // to its snapshot.
            Interlocked.Increment(ref watchOwnerEpoch);
        }
        if (eligible) { watchTimer.Start(); return; }
        watchTimer.Stop();
        watchCheck?.Cancel();
        watchLease?.RequestClose();
    }

    /// <summary>
    /// The store event does no work itself; it queues the refresh through QueueUi at Normal
    /// priority.
    /// </summary>
    private void WatchScheduleChanged()
        => QueueUi(async () => await RefreshWatchScheduleAsync(), DispatcherPriority.Normal);

    private async Task RefreshWatchScheduleAsync()
    {
        if (closed || IsPrivateWindow) return;
        // Coalesces refreshes. If a load is running, the flag makes that loop run one more pass.
        // For example, three events during one List call cause one extra read, not three.
        if (watchScheduleLoading) { watchScheduleDirty = true; return; }
        watchScheduleLoading = true;
        try
        {
            do
            {
                // The flag is cleared before the read, so an event that arrives during the read
                // sets it again and forces another pass.
                watchScheduleDirty = false;
                // The store is listed on a worker thread. The schedule counts as active when at
                // least one watch is not paused.
                var scheduled = await Task.Run(() => services.Watches.List().Any(record => !record.Paused));
                // A window closed during the await stops here; the finally block still clears
                // watchScheduleLoading.
                if (closed) return;
                watchScheduleKnown = true;
                hasScheduledWatches = scheduled;
                WatchOwnerState(this, EventArgs.Empty);
            } while (watchScheduleDirty);
        }
        catch (Exception ex)
        {
            // On a read failure the schedule is treated as known but empty, which stops the timer
            // until a later ScheduleChanged event succeeds.
            watchScheduleKnown = true;
            hasScheduledWatches = false;
            WatchOwnerState(this, EventArgs.Empty);
            CrashLog.Write("Watch schedule unavailable; source preserved", ex);
        }
        finally { watchScheduleLoading = false; }
    }

    /// <summary>
    /// Runs as the timer's async void handler. All exceptions except cancellation are logged here,
    /// because an exception escaping an async void handler would reach the dispatcher.
    /// </summary>
    private async void WatchTick(object? sender, EventArgs e)
    {
        // Re-tests eligibility at tick time and also skips the tick while browsing data is being
        // cleared, while any watch check is running, or when no network interface is available.
        if (closed || closingNativeViews || !IsActive || WindowState == WindowState.Minimized ||
            activeTab?.IsPrivate == true || clearingBrowsingData || services.Watches.IsChecking ||
            !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) return;
        try
        {
            // A watch is due when it is unpaused and either never checked or checked at least
            // IntervalMinutes ago. For example, one checked 20 minutes ago is due at 15 but not at
            // 30. Ordering by CheckedAt puts never-checked records (null) first, then the oldest.
            var record = (await Task.Run(() => services.Watches.List()))
                .Where(r => !r.Paused && (!r.CheckedAt.HasValue ||
                    DateTimeOffset.UtcNow - r.CheckedAt.Value >= TimeSpan.FromMinutes(r.IntervalMinutes)))
                .OrderBy(r => r.CheckedAt).FirstOrDefault();
            // Activity and the checking flag are tested again because they can change while List
            // runs. If another check wins the race anyway, TryBeginCheck throws and the generic
            // catch below logs it.
            if (record != null && IsActive && !services.Watches.IsChecking)
                await CheckWatchAsync(record.Id);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { CrashLog.Write("Watch scheduler", ex); }
    }

    /// <summary>
    /// Captures the selected region by evaluating CaptureWatchScript in the tab. It checks the
    /// result and opens a dialog; the watch is created only when the user presses the dialog's
    /// button.
    /// </summary>
    private async void AddSelectedWatch(BrowserTab tab, PageIdentity page, string selection)
    {
        if (tab.IsPrivate || !CanAnnotate(tab, page)) return;
        try
        {
                var browser = tab.Browser;
                var response = await NativeRenderer.LorrolixEvaluateAsync(browser, CaptureWatchScript);
                // CanAnnotate is tested again after the await because the tab may have navigated
                // while the script ran. A non-string result is treated the same way.
                if (!CanAnnotate(tab, page) || response.Result is not string json)
                    throw new InvalidOperationException("The page changed or this region cannot be watched.");
                // Property names are matched case-insensitively. A JSON null deserializes to null
                // and is rejected with the message on the following line.
                var capture = System.Text.Json.JsonSerializer.Deserialize<WatchCapture>(
                    json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? throw new InvalidOperationException("Select readable text in a compact page region.");
                int n = capture.Text.Length;
                // Captured text must be 1 to 4,000 characters, and the selection at most 4,000. An
                // empty capture is rejected here.
                if (n == 0 || n > 4000 || selection.Length > 4000) throw new InvalidOperationException("Select a region with at most 4,000 characters.");
                // Snapshot of the store generation. The create button compares against it to
                // reject a store that changed while the dialog was open.
                var generation = services.Watches.Generation;
                var tool = new StudyToolWindow(this, "Create Lorrolix Watch",
                    "Watch stores this selected region locally. Automatic checks run only while a normal Lorrolix window is active. Temporary checks have no saved logins; open authenticated pages yourself for account-only content.");
                tool.Input("Watched region", capture.Text, 4000, true).IsReadOnly = true;
                var interval = tool.Choice("Check interval (minutes)", new[] { "15", "30", "60" }, "30");
                // Declared first so the button's own click handler can reference it to disable and
                // re-enable itself.
                Button? create = null;
                create = tool.Button("Create watch", async () =>
                {
                    // creatingWatch blocks a second create while one is awaiting, and the other
                    // conditions reject a tab that became private or a page that changed since
                    // capture.
                    if (tab.IsPrivate || creatingWatch || generation != services.Watches.Generation ||
                        !CanAnnotate(tab, page))
                        throw new InvalidOperationException(
                            "The source changed before the watch could be created.");
                    // The button stays disabled during the create; the finally block re-enables it
                    // unless the tab became private.
                    creatingWatch = true; if (create != null) create.IsEnabled = false;
                    try
                    {
                        // The interval is parsed from the chosen text, whose listed options are
                        // 15, 30 and 60.
                        await Task.Run(() => services.Watches.Create(page,
                            new WatchTarget(capture.Target.Selector, capture.Target.Tag, capture.Target.Before,
                                capture.Target.After), selection, int.Parse(interval.Text), capture.Text));
                        // Making the watch here lets a check read it from this signed-in page.
                        grantedCapabilities.Add((page.DocumentId, PageCapabilities.WatchReader));
                        // The dialog closes only after a successful create and capability grant; a
                        // failed create leaves it open.
                        tool.Close();
                    }
                    finally { creatingWatch = false; if (create != null) create.IsEnabled = !tab.IsPrivate; }
                });
                tool.Body.Children.Add(create);
                tool.Show();
        }
        catch (Exception ex) { if (!closed) LorrolixMessageBox.Show(this, ex.Message, "Lorrolix Watch"); }
    }

    /// <summary>
    /// Runs one watch check end to end. The store's TryBeginCheck allows one check at a time, and
    /// the finally block below always calls EndCheck. The throw on a failed TryBeginCheck comes
    /// before that try block, so EndCheck is not called for a check that never began.
    /// </summary>
    private async Task CheckWatchAsync(string id, bool manual = false)
    {
        if (!services.Watches.TryBeginCheck()) throw new InvalidOperationException(
            "Another watch is being checked. Try again shortly.");
        // The 20-second token bounds every await in the check, and its source is stored in
        // watchCheck so WatchOwnerState can cancel it early.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            watchCheck = timeout;
            // The deadline lets the catch filter tell a 20-second timeout, which is recorded, from
            // an earlier cancellation caused by losing eligibility, which is not.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(20);
            // Epoch snapshot. If WatchOwnerState or DisposeWatches bumps the epoch, CanPersist
            // turns false and no failure is written.
            var ownerEpoch = Volatile.Read(ref watchOwnerEpoch);
            // A failure is written only while this window still owns the watch checks.
            bool CanPersist() => Volatile.Read(ref watchOwnerEpoch) == ownerEpoch;
            WatchRecord? record = null;
            // The store generation at start is passed to Finish, including on the failure path.
            var generation = services.Watches.Generation;
            // Stays true unless a signed-in tab is used; then it is replaced by a check that the
            // tab still shows the same navigation.
            Func<bool> sourceCurrent = () => true;
            try
            {
                // This throw happens before the record is loaded. The catch filter therefore skips
                // it, and nothing is written for a check the window was not eligible to run. A
                // manual check (the inbox is then the active window) skips the activity rule.
                if (closed || IsPrivateWindow || activeTab?.IsPrivate == true ||
                    (!manual && (!IsActive || WindowState == WindowState.Minimized)))
                    throw new OperationCanceledException();
                // The token passed to Task.Run only stops the lookup from starting if the token is
                // already cancelled; it does not interrupt Get once it is running.
                record = await Task.Run(() => services.Watches.Get(id), timeout.Token);
                // text stays empty for every status except Changed and Unchanged. The failure path
                // below passes null instead.
                string? text = ""; WatchStatus status; string detail;
                // With no network the browser is not opened at all, and the baseline is left
                // alone.
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                { status = WatchStatus.Offline; detail = "Offline. The baseline was kept."; }
                else
                {
                    // The serialized target becomes the script literal a. The script returns
                    // {login:true} when the page has a password field or a path containing login,
                    // signin or sign-in. It returns null unless exactly one element matches the
                    // selector with the same tag, is rendered, is outside inputs, editable areas
                    // and forms, and its neighbours' trimmed text matches the stored before and
                    // after (last and first 64 characters). Otherwise it returns the trimmed text
                    // when that is at most 4,000 characters.
                    var script = "(()=>{const a="+System.Text.Json.JsonSerializer.Serialize(record.Target,
                        new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy =
                            System.Text.Json.JsonNamingPolicy.CamelCase })+";if(document.querySelector('input[type=password]')||/login|signin|sign-in/i.test(location.pathname))return JSON.stringify({login:true});const matches=document.querySelectorAll(a.selector);if(matches.length!==1)return null;const e=matches[0];if(e.tagName!==a.tag||!e.getClientRects().length||e.closest('input,textarea,[contenteditable],form'))return null;const before=(e.previousElementSibling?.innerText||'').trim().slice(-64),after=(e.nextElementSibling?.innerText||'').trim().slice(0,64);if(before!==a.before||after!==a.after)return null;const text=e.innerText.trim();return text.length<=4000?JSON.stringify({text}):null;})();";
                    // Stored in the field so WatchOwnerState and DisposeWatches can ask it to
                    // close; the finally block closes it and clears the field.
                    watchLease = new WatchBrowserLease(this, services);
                    await watchLease.OpenAsync(record.Source.Address, timeout.Token);
                    // The evaluation is awaited against the timeout, and the token is then tested
                    // so a late result after cancellation is not used.
                    var response = await ObservedTasks.WaitObservedAsync(
                        NativeRenderer.LorrolixEvaluateAsync(watchLease.View, script), timeout.Token);
                    timeout.Token.ThrowIfCancellationRequested();
                    var observation = ObserveWatch(response);
                    bool sourceUsed = false;
                    // A fallback is looked for only when the temporary page reports a login. It
                    // takes the first tab that is not private and not the active tab, has finished
                    // navigating without failure, and shares the HTTP origin. Its current page
                    // must have a document, no blocking UI and a WatchReader grant, and its URL
                    // without fragment must equal the saved address exactly.
                    var existing = observation?.Login == true
                        ? tabs.FirstOrDefault(candidate => !candidate.IsPrivate &&
                            candidate.NavigationBegun && !candidate.IsNavigating && !candidate.IsFailed &&
                            candidate.Browser is TabWebBrowser &&
                            !ReferenceEquals(candidate, activeTab) &&
                            AreHttpOrigin(candidate.Address, record.Source.Address) &&
                            CurrentPage(candidate.Session.SessionId) is { } page &&
                            page.HasDocument && !page.HasBlockingUi && HasGrantedCapability(page, PageCapabilities.WatchReader) &&
                            string.Equals(TabsPage.WithoutFragment(page.Url), record.Source.Address,
                                StringComparison.Ordinal))
                        : null;
                    var observedPage = existing == null ? null : CurrentPage(existing.Session.SessionId);
                    // The fallback is used only when the tab's browser exposes a
                    // NativeNavigationVersion, which is captured as sourceVersion.
                    if (existing != null && observedPage != null &&
                        existing.Browser is TabWebBrowser { NativeNavigationVersion: { } sourceVersion })
                    {
                        // Re-checked after the script runs. If the tab navigated, went private or
                        // lost its grant, the OperationCanceledException below arrives before the
                        // deadline. The catch filter then skips it, so it propagates to the caller
                        // and nothing is persisted.
                        sourceCurrent = () => !closed && !IsPrivateWindow && !existing.IsPrivate &&
                            existing.NavigationBegun && !existing.IsNavigating && !existing.IsFailed &&
                            existing.Browser is TabWebBrowser { NativeNavigationVersion: { } version } retained &&
                            version == sourceVersion && AreHttpOrigin(existing.Address, record.Source.Address) &&
                            CurrentPage(observedPage.SessionId) is { } retainedPage && !retainedPage.HasBlockingUi &&
                            retainedPage.HasDocument && HasGrantedCapability(retainedPage, PageCapabilities.WatchReader) &&
                            string.Equals(TabsPage.WithoutFragment(retainedPage.Url), record.Source.Address,
                                StringComparison.Ordinal);
                        response = await ObservedTasks.WaitObservedAsync(
                            NativeRenderer.LorrolixEvaluateAsync(existing.Browser, script), timeout.Token);
                        timeout.Token.ThrowIfCancellationRequested();
                        if (!sourceCurrent()) throw new OperationCanceledException(
                            "Source page changed during Watch check.");
                        observation = ObserveWatch(response); sourceUsed = true;
                    }
                    // Statuses are chosen in a fixed order: login, then a failed evaluation, then
                    // missing or out-of-range text, then a comparison with the baseline. Only the
                    // last outcome sets text.
                    if (observation?.Login == true)
                    { status = WatchStatus.NeedsLogin; detail = "Login required. Open the source normally, sign in, then check again. No baseline change."; }
                    else if (!response.Success)
                    { status = WatchStatus.Failed; detail = "The page could not be inspected. Baseline kept."; }
                    else if (observation?.Text is not { Length: > 0 and <= 4000 })
                    { status = WatchStatus.MissingTarget;
                      detail = "Region is missing, ambiguous or its surrounding structure changed. Review the source."; }
                    else { text = observation.Text; status = LorrolixWatchStore.Hash(text) == LorrolixWatchStore.Hash(record.Baseline) ? WatchStatus.Unchanged : WatchStatus.Changed;
                        detail = status == WatchStatus.Changed ? "Selected-region text changed. Review old and new text before accepting it." : "Selected-region text unchanged."; }
                    // The note about the signed-in tab is added to every result from that tab
                    // except NeedsLogin.
                    if (sourceUsed && status != WatchStatus.NeedsLogin)
                        detail += " Read from your signed-in tab; reload that tab for the newest text.";
                }
                // Passing the token lets an expired timeout stop the write from starting.
                await Task.Run(() => services.Watches.Finish(id, status, text, detail, generation), timeout.Token);
            }
            catch (Exception ex) when (record != null && CanPersist() &&
                (ex is not OperationCanceledException || DateTimeOffset.UtcNow >= deadline))
            {
                var detail = ex is OperationCanceledException
                    ? "Check timed out after 20 seconds. Baseline kept; try again."
                    : "Check failed. Baseline kept; open the source and retry.";
                // No token is passed here because the timeout token is usually already cancelled
                // when this write runs.
                await Task.Run(() => services.Watches.Finish(
                    record.Id, WatchStatus.Failed, null, detail, generation));
                CrashLog.Write("Watch check failed", ex);
            }
            finally
            {
                // The lease is closed whatever the outcome; a cleanup error is logged so it does
                // not replace the check's own result or skip EndCheck.
                if (watchLease != null)
                {
                    try { await watchLease.CloseAsync(); }
                    catch (Exception ex) { CrashLog.Write("Watch cleanup", ex); }
                    watchLease = null;
                }
                // The field is cleared only if it still holds this check's token source.
                if (ReferenceEquals(watchCheck, timeout)) watchCheck = null;
                services.Watches.EndCheck();
            }
        }
        finally { timeout.Dispose(); }
    }

    /// <summary>
    /// Maps each status to the label shown in the inbox; an unlisted value falls back to its enum
    /// name.
    /// </summary>
    private static string WatchStatusText(WatchStatus status) => status switch
    {
        WatchStatus.NotChecked => "Not checked yet",
        WatchStatus.Unchanged => "Unchanged",
        WatchStatus.Changed => "Changed",
        WatchStatus.Offline => "Offline",
        WatchStatus.NeedsLogin => "Needs sign-in",
        WatchStatus.MissingTarget => "Region not found",
        WatchStatus.Failed => "Check failed",
        _ => status.ToString()
    };

    /// <summary>
    /// Builds the Watch inbox. Refresh reloads the records and rebuilds every control below the
    /// list, so each button handler works from the records array and list selection of the latest
    /// refresh. Removal keeps the removed record for a 10-second undo window.
    /// </summary>
    private async void OpenWatchInbox()
    {
        if (IsPrivateWindow || activeTab?.IsPrivate == true) return;
        var view = new StudyToolWindow(this, "Lorrolix Watch", "Automatic checks pause when Lorrolix is inactive or minimized. Offline and login failures never replace the baseline. Open a private page in a normal tab before creating a watch.");
        view.Show();
        try
        {
            var list = view.Library("Select a watch", "");
            WatchRecord[] records = [];
            // The refresh and undo buttons are later inserted at positions 0 and 1, so two is
            // added here to make this index mark the first rebuilt control after those insertions.
            var detailStart = view.Body.Children.Count + 2;
            WatchRecord? removed = null;
            var undoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            Button? undoRemove = null;
            // The latest Refresh's text controls, so a check writes its result where it is shown.
            TextBox? newText = null; TextBlock? detail = null;
            void Label(string text) => view.Body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
            async Task Refresh()
            { records = await Task.Run(() => services.Watches.List()); var selected = list.SelectedIndex;
                list.ItemsSource = records.Select(r => $"{WatchStatusText(r.Status)} — {r.Name} — {r.Source.Title}").ToArray(); list.SelectedIndex = selected;
                while (view.Body.Children.Count > detailStart) view.Body.Children.RemoveAt(detailStart);
                Label("Region text");
                var oldText = new TextBox { MaxLength = 4000, IsReadOnly = true }; view.Body.Children.Add(oldText);
                Label("Current checked text");
                newText = new TextBox { MaxLength = 4000, IsReadOnly = true }; view.Body.Children.Add(newText);
                detail = new TextBlock { TextWrapping = TextWrapping.Wrap }; view.Body.Children.Add(detail);
                // refreshing is true only when the selection is a valid index into the reloaded
                // records, and it gates every per-record value below.
                bool refreshing = list.SelectedIndex >= 0 && records.Length > list.SelectedIndex; if (refreshing)
                { var r = records[list.SelectedIndex]; oldText.Text = r.Baseline; newText.Text = r.Candidate ?? ""; detail.Text = "Lorrolix can open this saved page in a reset disposable session and require a fresh gesture. It never signs in for you, sends cookies, or accepts confirmations there. If that check needs login, Needs sign-in, or fails, this baseline is never replaced."; }
                // Runs a manual check, bypassing the activity rule, then reads the record again.
                // If the selection moved, only the status changes. Otherwise the view refreshes
                // and the new detail and candidate text go into the controls that Refresh just
                // created.
                var check = view.Button("Check now", async () => {
                    var rec = view.BoundRecord(records, list); if (rec == null) return;
                    await CheckWatchAsync(rec.Id, true);
                    var updated = await Task.Run(() => services.Watches.Get(rec.Id));
                    if (!view.RecordStillSelected(records, list, rec, updated))
                    { if (!view.Retired) view.Status.Text = updated.Status == WatchStatus.Changed ? "Changed. Select that watch again to review it." : "Status refreshed. Select that watch again."; await Refresh(); return; }
                    await Refresh(); detail!.Text = "Status: " + WatchStatusText(updated.Status) + ". " + updated.Detail; if (updated.Status == WatchStatus.Changed) newText!.Text = updated.Candidate ?? ""; if (!view.Retired) view.Status.Text = "Checked"; });
                view.Body.Children.Add(check);
                var edit = view.Button("Edit name, address or interval", () => {
                    var rec = view.BoundRecord(records, list); if (rec == null) return Task.CompletedTask;
                    var dialog = new StudyToolWindow(this, "Edit Watch", rec.Name);
                    var identity = dialog.Input("Watch name", rec.Name, LorrolixWatchStore.MaxNameLength);
                var address = dialog.Input("Address to check", rec.Source.Address, 2048);
                    var interval = dialog.Choice("Check interval (minutes)", new[] { "15", "30", "60" }, rec.IntervalMinutes.ToString());
                    dialog.Body.Children.Add(dialog.Button("Save settings", () => {
                        var current = view.BoundRecord(records, list);
                        // Saving does nothing but set a status when the bound record is gone or
                        // differs from rec by SameRecord, the view is retired, or
                        // IsDescendantFocused is true.
                        if (current == null || !view.SameRecord(rec, current) || view.Retired || view.IsDescendantFocused)
                        { if (!view.Retired) view.Status.Text = "That watch changed. Select it again before saving."; return Task.CompletedTask; }
                        // Names must be 1 to MaxNameLength characters; a whitespace-only name is
                        // rejected.
                        if (string.IsNullOrWhiteSpace(identity.Text) || identity.Text.Length > LorrolixWatchStore.MaxNameLength)
                            throw new InvalidOperationException($"Use a watch name of 1 to {LorrolixWatchStore.MaxNameLength} characters.");
                        bool sourceChanged = !string.Equals(address.Text.Trim(), rec.Source.Address, StringComparison.Ordinal);
                        // A changed address can only be saved with the 15-minute interval. For
                        // example, a new address chosen with 30 throws here.
                        if (sourceChanged && !string.Equals(interval.Text, "15", StringComparison.Ordinal))
                            throw new InvalidOperationException("Review changed text at 15-minute checks. Save the address separately, then use a longer interval.");
                        // rec.Generation is the generation read when the edit dialog opened.
                        return Task.Run(() => services.Watches.ChangeSettings(rec.Id, identity.Text, address.Text,
                            int.Parse(interval.Text), rec.Generation)); }));
                    dialog.Show(); return Task.CompletedTask; });
                view.Body.Children.Add(edit);
                // Opens a review dialog only for a Changed watch that holds a candidate text.
                Button? pause = null, resume = null; var review = view.Button("Review and accept this candidate", async () => {
                    var rec = view.BoundRecord(records, list); if (rec == null) return;
                    if (rec.Status != WatchStatus.Changed || rec.Candidate is not string candidate)
                    { if (!view.Retired) view.Status.Text = "Only a changed watch can be accepted."; return; }
                    var tool = new StudyToolWindow(this, "Accept changed watch", rec.Name);
                    var old = tool.Input("Previous text", rec.Baseline, 4000, true); old.IsReadOnly = true;
                    var next = tool.Input("New text", candidate, 4000, true); next.IsReadOnly = true;
                    tool.Body.Children.Add(tool.Button("I reviewed it; make this the new baseline", async () => {
                        var current = view.BoundRecord(records, list);
                        if (current == null || !view.SameRecord(rec, current) || view.Retired || view.IsDescendantFocused)
                        { if (!view.Retired) view.Status.Text = "That watch changed. Select it again before accepting."; return; }
                        // The candidate, hash and generation all come from the record as it was
                        // when the review opened.
                        await Task.Run(() => services.Watches.AcceptBaseline(rec.Id, rec.Candidate!, rec.Hash, rec.Generation));
                        tool.Close();
                    }));
                    tool.Show();
                }); view.Body.Children.Add(review);
                // Pause and Resume act on the bound record; their enabled state is set below from
                // the selected record's Paused flag.
                pause = view.Button("Pause automatic checks", () => {
                    var rec = view.BoundRecord(records, list); if (rec == null) return Task.CompletedTask;
                    return Task.Run(() => services.Watches.Pause(rec.Id)); });
                resume = view.Button("Resume automatic checks", () => {
                    var rec = view.BoundRecord(records, list); if (rec == null) return Task.CompletedTask;
                    return Task.Run(() => services.Watches.Resume(rec.Id)); });
                ((ButtonBase)pause).IsEnabled = refreshing && !records[list.SelectedIndex].Paused;
                ((ButtonBase)resume).IsEnabled = refreshing && records[list.SelectedIndex].Paused;
                ((ButtonBase)undoRemove!).Visibility = removed == null ? Visibility.Collapsed : Visibility.Visible;
                view.Body.Children.Add(pause); view.Body.Children.Add(resume);
                // Removal goes through AwaitWatchRemoval, which asks for confirmation and arms the
                // undo timer.
                view.Body.Children.Add(view.Button("Remove this watch", () => {
                    var rec = view.BoundRecord(records, list); if (rec == null) return Task.CompletedTask;
                    return AwaitWatchRemoval(view, rec); }));

                Label("Hash-protected copies of earlier accepted texts, newest first:");
                // ElementAtOrDefault returns null for index -1 or an index past the end, so the
                // header falls back to the no-history text.
                var history = view.Library(records.ElementAtOrDefault(list.SelectedIndex)?.History.Count > 0
                    ? $"Earlier texts ({records[list.SelectedIndex].History.Count})" : "No earlier accepted texts", "");
                var historyNow = refreshing ? records[list.SelectedIndex].History : Array.Empty<string>();
                history.ItemsSource = historyNow.Select((value, index) => (index + 1) + ". " + WatchPreview(value)).ToArray();
                var historyText = new TextBox { MaxLength = 4000, IsReadOnly = true }; view.Body.Children.Add(historyText);
                view.Body.Children.Add(view.Button("Restore selected history item", () => {
                    // With no valid selection at the last refresh, historyView is null and the
                    // restore does nothing.
                    var rec = view.BoundRecord(records, list); var historyView = refreshing ? rec?.History : null;
                    if (rec == null || historyView == null || history.SelectedIndex < 0 || history.SelectedIndex >= historyView.Count) return Task.CompletedTask;
                    // The first function yields null, which takes no action, when the view is
                    // retired or RecordStillSelected returns false after the confirmation prompt.
                    // Otherwise it yields a call to RestoreBaseline with the chosen history text,
                    // the record's history list and its generation. The last handler reports the
                    // update and refreshes.
                    return LorrolixMessageBox.TakeConfirmed(() => view.Retired || !view.RecordStillSelected(records, list,
                        LorrolixMessageBox.Owned(view, "Restore an earlier accepted text", "Make this earlier text the watch baseline and clear any changed state?",
                            MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel, MessageBoxPlacement.Wait), rec) ? null
                        : () => services.Watches.RestoreBaseline(rec.Id, historyView[history.SelectedIndex], rec.History, rec.Generation), failure => {
                            if (!view.Retired) view.Status.Text = "History updated. Select the watch again to verify the refreshed list."; _ = Refresh(); }); }));
                var entryState = new TabsView.EntryState(view, this);
                // The import is started without being awaited and with CancellationToken.None, and
                // the handler returns at once.
                var restoreBackup = view.Button("Restore from encrypted backup…", () => {
                    _ = entryState.RestoreFileAsync(x => Task.Run(() =>
                        services.Watches.ImportBackup(x.File, x.Passphrase, CancellationToken.None)));
                    return Task.CompletedTask; });
                restoreBackup.ToolTip = "Merge another device's paused watch definitions";
                view.Body.Children.Add(restoreBackup);
                list.ItemTemplate = (DataTemplate)Resources["PageForgetItem"];
                // When the list is not keyboard-focused, a missing or out-of-range selection is
                // moved into range. For example, -1 with three items becomes 0, which raises
                // Selected.
                if (!list.IsKeyboardFocusWithin && list.Items.Count > 0)
                    list.SelectedIndex = Math.Clamp(list.SelectedIndex, 0, list.Items.Count - 1);
            } void Selected(object _, SelectionChangedEventArgs __)
            { var selected = view.BoundRecord(records, list); if (selected == null) return;
                // While an undo is pending for another watch, the status tells the user to select
                // the removed watch to undo.
                view.Status.Text = undoTimer.IsEnabled && removed != null && removed.Id != selected.Id
                    ? "The selected watch changed. Select \"" + removed.Name + "\" again to undo the removal."
                    : WatchStatusText(selected.Status) + (selected.Paused ? " — automatic checks paused" : " — automatic checks every " + selected.IntervalMinutes + " minutes") + ". " + selected.Detail; }
            // Ends a pending removal: it stops the timer, clears removed, hides Undo, and tells
            // the store to restore (undo true) or drop the retained controls.
            void FinishRemove(bool undo) { undoTimer.Stop(); removed = null; undoRemove!.Visibility = Visibility.Collapsed;
                _ = Task.Run(() => services.Watches.DiscardRetainedControls(undo)); _ = Refresh(); if (!view.Retired) view.Status.Text = undo ? "Watch restored." : "Watch control removed."; }
            // Both paths test removed first, so a second undo click or a late tick after the
            // removal has ended does nothing.
            Task Undo() { if (removed != null) FinishRemove(true); return Task.CompletedTask; } void Expired(object? _, EventArgs __) { if (removed != null) FinishRemove(false); }
            async Task AwaitWatchRemoval(StudyToolWindow view, WatchRecord? candidate)
            {
                var confirmed = await LorrolixMessageBox.ShowConfirmationAsyncSafely(this, "Remove watch", "Remove this watch, change history, and its pending backup or restore audit?");
                // The result is applied only if the window and view are still open after the
                // confirmation await.
                if (!closed && !view.Retired)
                    removed = await RemoveWatchAfterConfirmationAsync(view, records, list, undoTimer, undoRemove!, removed, FinishRemove, candidate, confirmed);
            }
            // The first two buttons go at positions 0 and 1; detailStart already allows for them.
            view.Body.Children.Insert(0, view.Button("Refresh Watch library", Refresh));
            undoRemove = view.Button("Undo remove", Undo);
            undoRemove.Visibility = Visibility.Collapsed;
            view.Body.Children.Insert(1, undoRemove);
            // Closing the inbox with a removal still pending finishes it as not undone.
            undoTimer.Tick += Expired; view.Closed += (_, __) => { undoTimer.Stop(); if (removed != null) _ = Task.Run(() => services.Watches.DiscardRetainedControls(false)); };
            // The handler is attached before the first refresh so the selection set by that
            // refresh updates the status.
            list.SelectionChanged += Selected; await Refresh();
        }
        catch (Exception ex) { if (!view.Retired) view.Status.Text = ex.Message; }
    }

    /// <summary>
    /// Unhooks every watch event and bumps the epoch so an in-flight check cannot persist a
    /// failure. It then stops the timer, cancels the check and closes the lease.
    /// </summary>
    private void DisposeWatches()
    {
        services.Watches.ScheduleChanged -= WatchScheduleChanged;
        if (watchTimer != null) watchTimer.Tick -= WatchTick;
        Interlocked.Increment(ref watchOwnerEpoch);
        watchTimer?.Stop(); watchCheck?.Cancel(); watchLease?.RequestClose();
        Activated -= WatchOwnerState;
        Deactivated -= WatchOwnerState;
        StateChanged -= WatchOwnerState;
    }

    /// <summary>
    /// Builds the side-page panel. It is a four-row grid: header and page chooser, chips, the
    /// address bar with remove, save and go buttons, and the page view area. It sits in column 2 of
    /// BrowserToolsGrid and starts collapsed.
    /// </summary>
    private void InitializeBrowserTools()
    {
        InitializeInspector();
        var panel = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A row with no height set takes the remaining space, so the page view fills whatever the
        // three auto rows leave.
        panel.RowDefinitions.Add(new RowDefinition());
        var header = new DockPanel { Margin = new Thickness(14, 8, 8, 6) };
        var close = PanelIconButton("M6,6 L18,18 M18,6 L6,18", "Close side page",
            (_, _) => CloseWebsitePanel());
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var title = new TextBlock { Text = "Side pages", VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13, FontWeight = FontWeights.SemiBold };
        title.SetResourceReference(TextBlock.ForegroundProperty, "ChromeText");
        header.Children.Add(title);
        panel.Children.Add(header);
        // The chooser has no row set, so it shares row 0 with the header, and it starts collapsed.
        websitePanelChoices = new() { DisplayMemberPath = nameof(WebsitePanelEntry.Title), Style = BrowserToolsTheme.ComboStyle,
            Visibility = Visibility.Collapsed };
        websitePanelChoices.SelectionChanged += (_, _) =>
        {
            // Selections made while markingWebsitePanel is set do not navigate, but the chips are
            // repainted either way.
            if (!markingWebsitePanel && websitePanelChoices.SelectedItem is WebsitePanelEntry entry)
                NavigateWebsitePanel(entry.Address);
            PaintWebsitePanelChips();
        };
        panel.Children.Add(websitePanelChoices);
        websitePanelChips = new() { Margin = new Thickness(12, 0, 12, 8) };
        Grid.SetRow(websitePanelChips, 1);
        panel.Children.Add(websitePanelChips);
        var address = new DockPanel { Margin = new Thickness(12, 0, 10, 10) };
        var remove = PanelIconButton("M5,7 L19,7 M10,7 L10,5 L14,5 L14,7 M7,7 L8,19 L16,19 L17,7",
            "Remove this side page", (_, _) => RemoveWebsitePanel());
        var save = PanelIconButton("M12,5 L12,19 M5,12 L19,12", "Save as a side page",
            (_, _) => SaveWebsitePanel());
        websitePanelRemove = remove;
        // Both buttons dock right in this order, so remove ends up at the far right with save to
        // its left.
        foreach (var button in new[] { remove, save })
        {
            DockPanel.SetDock(button, Dock.Right); address.Children.Add(button);
        }
        // Addresses are limited to 2,048 characters, the same limit the edit dialog uses for watch
        // addresses.
        websitePanelAddress = new() { MaxLength = 2048, Padding = new(2, 0, 4, 0),
            VerticalContentAlignment = VerticalAlignment.Center, BorderThickness = new(0),
            Background = Brushes.Transparent, FontSize = 12.5,
            ToolTip = "Website address (HTTP or HTTPS)" };
        websitePanelAddress.SetResourceReference(Control.ForegroundProperty, "ChromeText");
        websitePanelAddress.SetResourceReference(TextBoxBase.CaretBrushProperty, "ChromeText");
        AutomationProperties.SetName(websitePanelAddress, "Side page address");
        websitePanelAddress.KeyDown += (_, e) =>
        {
            // Enter navigates and marks the key handled so it goes no further.
            if (e.Key == Key.Enter) { NavigateWebsitePanel(websitePanelAddress.Text); e.Handled = true; }
        };
        var go = PanelIconButton("M5,12 L19,12 M13,6 L19,12 L13,18", "Go",
            (_, _) => NavigateWebsitePanel(websitePanelAddress?.Text));
        go.Width = go.Height = 24;
        var textbox = new DockPanel();
        DockPanel.SetDock(go, Dock.Right);
        textbox.Children.Add(go);
        textbox.Children.Add(websitePanelAddress);
        var fieldSurface = new Border { Child = textbox, Height = ToolTileSize, CornerRadius = new(16),
            BorderThickness = new(1), Padding = new(12, 0, 4, 0), Margin = new(0, 0, 6, 0) };
        fieldSurface.SetResourceReference(Border.BackgroundProperty, "ChromeInput");
        fieldSurface.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
        // The border brush changes with keyboard focus to show that the address field is active.
        websitePanelAddress.GotKeyboardFocus += (_, _) => fieldSurface.SetResourceReference(Border.BorderBrushProperty, "ChromeSecondaryText");
        websitePanelAddress.LostKeyboardFocus += (_, _) => fieldSurface.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
        address.Children.Add(fieldSurface);
        Grid.SetRow(address, 2);
        panel.Children.Add(address);
        websitePanelView = new Grid { Margin = new(6, 0, 6, 6) };
        Grid.SetRow(websitePanelView, 3); panel.Children.Add(websitePanelView);
        websitePanelSurface = new Border { Child = panel, BorderThickness = new Thickness(1, 0, 0, 0), Visibility = Visibility.Collapsed };
        websitePanelSurface.SetResourceReference(Border.BackgroundProperty, "ChromeBackground");
        websitePanelSurface.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
        Grid.SetColumn(websitePanelSurface, 2); BrowserToolsGrid.Children.Add(websitePanelSurface);
        // Loads saved side pages, then initializes the mods audio, music finder and playback
        // widget.
        LoadWebsitePanels(); InitializeModsAudio(); InitializeMusicFinder(); InitializeMusicPlaybackWidget();
    }

}
