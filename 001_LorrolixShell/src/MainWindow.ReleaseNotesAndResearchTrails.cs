/*
 * Offers the release announcement from a half-second idle timer that acts only while the shell is
 * focused and settled, and hosts the release log, the reminders window and the research export
 * dialog. It also tracks which research-trail node each non-private browser is showing.
 * ObserveTrailNavigation turns each navigation into a pending record, and BeginTrailRoot leaves an
 * intent for the next one. CommitResearchNavigationAsync stores that record as a node once the
 * loaded page and the DevTools history agree. Per-browser trail state is guarded by its Gate lock,
 * and clear generations are compared again after each await so that work begun before a clear is
 * dropped. The research page gets JSON snapshots by script and sends back lorrolix.research
 * messages, which are checked against its document id and session page before they act on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow : IPageNotesController
{
    /// <summary>
    /// Every condition must hold at the moment of a tick. A loading tab, an open flyout, any
    /// visible owned window other than the companion, which stays up beside the shell, or a
    /// minimized shell defers the offer to a later tick.
    /// </summary>
    internal bool CanOfferReleaseAnnouncement =>
        IsNormalReleaseAnnouncementContext
        && !closed
        && IsLoaded
        && IsVisible
        && IsActive
        && IsEnabled
        && WindowState != WindowState.Minimized
        && !clearingBrowsingData
        && !receivingTab
        && !HasOpenToolbarFlyout
        && !ReleaseAnnouncementEditingBlocked
        && activeTab is { InitializationComplete: true, IsLoading: false, IsTransferring: false, PendingAddress: null }
        && activeTab.Browser is TabWebBrowser { IsBrowserInitialized: true, Visibility: Visibility.Visible } release
        && !release.Presentation.IsWaiting
        && !IsBootstrapAddress(release.Address)
        && !OwnedWindows.Cast<Window>().Any(window => window.IsVisible && window is not CaveCompanion);

    /// <summary>
    /// Wires the offer to the shell lifecycle. Load and activation start the timer, deactivation
    /// pauses it, and closing retires it so that no later event can offer again.
    /// </summary>
    void InitializeReleaseAnnouncement()
    {
        // A private window owns no persistent announcement obligation.
        if (IsPrivateWindow)
            return;

        Loaded += ReleaseAnnouncementShellReady;
        Activated += ReleaseAnnouncementShellReady;
        Deactivated += ReleaseAnnouncementShellInactive;
        // Setting the retired flag first makes a tick already queued on the dispatcher exit at its
        // own check, and the handlers are removed so activation after close cannot restart the
        // timer.
        Closed += (_, _) =>
        {
            releaseAnnouncementRetired = true;
            releaseAnnouncementTimer?.Stop();
            Loaded -= ReleaseAnnouncementShellReady;
            Activated -= ReleaseAnnouncementShellReady;
            Deactivated -= ReleaseAnnouncementShellInactive;
        };
    }

    /// <summary>
    /// Both Loaded and Activated end here, and QueueReleaseAnnouncement repeats the window checks
    /// itself, so a second call only starts the same timer again.
    /// </summary>
    void ReleaseAnnouncementShellReady(object sender, EventArgs e) =>
        QueueReleaseAnnouncement();

    /// <summary>
    /// The timer object is kept, so the next Activated resumes the polling with the same handler.
    /// </summary>
    void ReleaseAnnouncementShellInactive(object sender, EventArgs e) =>
        releaseAnnouncementTimer?.Stop();

    /// <summary>
    /// Creates the timer lazily on first use and starts it. Ticks then poll until an offer
    /// succeeds, the shell deactivates or the shell closes.
    /// </summary>
    internal void QueueReleaseAnnouncement()
    {
        if (releaseAnnouncementRetired || IsPrivateWindow || closed || !IsLoaded || !IsActive)
            return;
        if (releaseAnnouncementTimer == null)
        {
            // ContextIdle priority lets input and rendering work run first, so each check happens
            // while the UI is idle, no sooner than 500 ms apart.
            releaseAnnouncementTimer = new DispatcherTimer(
                DispatcherPriority.ContextIdle, Dispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
            releaseAnnouncementTimer.Tick += (_, _) =>
            {
                if (closed || releaseAnnouncementRetired)
                {
                    releaseAnnouncementTimer.Stop();
                    return;
                }
                // A failed check leaves the timer running, so the conditions are simply tried
                // again on the next tick.
                if (!CanOfferReleaseAnnouncement || !application.CanPresentReleaseAnnouncement)
                    return;
                // Only a successful presentation retires the offer. If the application declines,
                // polling continues.
                if (application.TryPresentReleaseAnnouncement(this))
                {
                    releaseAnnouncementRetired = true;
                    releaseAnnouncementTimer.Stop();
                }
            };
        }
        releaseAnnouncementTimer.Start();
    }

    /// <summary>
    /// Shows the current release summary in a modal window. When no summary is available, it opens
    /// the updates settings tab instead and leaves the log tag unseen.
    /// </summary>
    void ShowReleaseLog()
    {
        if (closed || clearingBrowsingData)
            return;
        // Popups are closed before the modal dialog so none stays over it while ShowDialog blocks.
        CloseAllPopups();
        var summary = ReadCurrentReleaseSummary();
        if (!summary.IsAvailable)
        {
            OpenSettingsTab("updates");
            return;
        }
        NewTags.MarkSeen(settings, "log");
        var window = new ReleaseAnnouncementWindow(this, summary);
        NativeToolAccessibility.Attach(window, window.ReleaseContent);
        window.ShowDialog();
        // closed is checked again because the shell can close while the modal dialog is open.
        if (window.OpenUpdatesRequested && !closed)
            OpenReleaseAnnouncementUpdates();
    }

    internal void OpenReleaseAnnouncementUpdates() => OpenSettingsTab("updates");
    /// <summary>
    /// False in a private window or when the active tab is private. With no active tab, the
    /// null-conditional gives null, which is not true, so reminders stay allowed.
    /// </summary>
    internal bool CanOpenProfileReminders
    {
        get
        {
            return !closed && !clearingBrowsingData && !IsPrivateWindow && activeTab?.IsPrivate != true;
        }
    }

    void ShowReminders(object sender, RoutedEventArgs e) => OpenReminders();

    /// <summary>
    /// Keeps at most one reminders window per shell. A second request restores and focuses the
    /// existing one instead of creating another.
    /// </summary>
    internal void OpenReminders()
    {
        if (closed || clearingBrowsingData)
            return;

        CloseAllPopups();

        // Private browsing means work-in-progress notifications are deliberately ephemeral.
        // Do not silently fall back to the durable profile.
        if (!CanOpenProfileReminders)
        {
            // The message replaces the window entirely, so private browsing never opens the
            // profile's reminder store.
            LorrolixMessageBox.Show(this,
                "Reminders are saved in your normal profile. Open them from a normal tab or window to keep personal tasks out of private browsing.",
                "Reminders in private browsing",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (remindersWindow == null)
        {
            remindersWindow = new RemindersWindow(this, application.Reminders);
            // Clearing the field on close lets the next request create a fresh window instead of
            // touching a closed one.
            remindersWindow.Closed += (_, _) => remindersWindow = null;
            remindersWindow.Show();
        }
        else
        {
            if (remindersWindow.WindowState == WindowState.Minimized)
                remindersWindow.WindowState = WindowState.Normal;
            remindersWindow.Activate();
        }
    }

    /// <summary>
    /// Closes both tool windows this shell owns, then tells the application that this browser is
    /// going away from reminders.
    /// </summary>
    void DisposeEverydayTools()
    {
        remindersWindow?.Close();
        remindersWindow = null;
        calculatorWindow?.Close();
        calculatorWindow = null;

        application.ReminderBrowserClosing(this);
    }

    /// <summary>
    /// Builds an export dialog. With sourceTabs it exports only those pages, as a research branch
    /// does. Otherwise it captures the open tabs and adds the sources of every saved note. The
    /// optional authorization callback can veto saving.
    /// </summary>
    internal async void OpenResearchExport(IReadOnlyList<CapturedStudyTab> sourceTabs = null, Func<bool> authorization = null)
    {
        if (closed || IsPrivateWindow || activeTab?.IsPrivate == true || clearingBrowsingData)
            return;
        // The tabs are captured before any await, so the export reflects the tabs at the moment of
        // the call.
        var captured = sourceTabs ?? CaptureStudyTabs();
        var view = new StudyToolWindow(this, "Research export", $"Profile: {ProfilePaths.CurrentDisplayName}. Select sources, review quotes and metadata, then save locally. Unknown bibliography facts stay unknown.");
        // The window appears at once with a loading status while the notes load in the background.
        view.Status.Text = "Loading saved notes…"; view.Show();
        try
        {
            // IsUnchanged is true only while no browsing-data clear runs and neither the
            // annotation nor the study store has been cleared since these generations were read.
            var generation = services.PageAnnotations.ClearGeneration;
            var studyGeneration = services.StudySessions.ClearGeneration; view.Guard(IsUnchanged);
            bool IsUnchanged() => !clearingBrowsingData && generation == services.PageAnnotations.ClearGeneration
                && studyGeneration == services.StudySessions.ClearGeneration;
            // Notes are listed on the thread pool and tied to the view's lifetime token.
            var loaded = await Task.Run(services.PageAnnotations.List, view.Lifetime.Token);
            // After the await, the method quits without a message if the view is gone, the shell
            // closed or a clear happened, so cleared notes are never shown.
            if (view.Retired || closed || !IsUnchanged())
            {
                return;
            }
            var captureSources = captured.Where(t => PageAnnotationStore.TryAddress(t.Address, out _))
                .Select(t => new SourceReference(Guid.NewGuid().ToString("N"), new Uri(t.Address).GetComponents(
                        UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port | UriComponents.Path | UriComponents.Query, UriFormat.UriEscaped), t.Title, DateTimeOffset.UtcNow))
                .ToList();
            // Note sources are added only when exporting open tabs. A supplied branch keeps just
            // its own steps as captured sources.
            if (sourceTabs == null) captureSources.AddRange(loaded.Select(n => n.Source));
            var document = ResearchExportService.BuildPreview(captureSources, loaded);
            var title = view.Input("Document title", document.Title, 200);
            List<(CheckBox Include, SourceReference Source, TextBox Author, TextBox Date)> selected = [];
            // One row per source: a checkbox, checked by default and labelled with the title and
            // the IDN host, then the address and editable author and date boxes prefilled from the
            // source.
            foreach (var source in document.Sources)
            {
                var include = new CheckBox { Content = $"{source.Title} · {new Uri(source.Address).IdnHost}", IsChecked = true, Margin = new Thickness(0,0,0,8) };
                include.SetResourceReference(Control.ForegroundProperty, "ChromeText"); view.Body.Children.Add(include);
                view.Body.Children.Add(view.Label(source.Address, 13));
                var author = view.Input("Author (optional)", source.Author ?? "", 200);
                var date = view.Input("Publication date (optional)", source.PublishedDate ?? "", 100);
                selected.Add((include, source, author, date));
            }
            // The format list is built from the enum names with Markdown preselected, and the
            // selected name is parsed back into the enum each time it is used.
            var format = view.Choice("Export format", Enum.GetNames<ResearchExportFormat>(), nameof(ResearchExportFormat.Markdown));
            var preview = view.Input("Read-only export preview", "", 2097152, true); preview.IsReadOnly = true;
            // The export as the boxes read now: the checked sources with their edited author and
            // date, only their notes, and the cleaned title.
            ResearchExportDocument PreparedExport()
            {
                // A blank or whitespace-only author or date becomes null, so an unknown fact stays
                // unknown. Notes are kept only where their source address ordinally matches a
                // checked source.
                var sources = selected.Where(s => s.Include.IsChecked == true).Select(s => s.Source with
                {
                    Author = s.Author.Text.Trim() is { Length: > 0 } author ? author : null,
                    PublishedDate = s.Date.Text.Trim() is { Length: > 0 } date ? date : null
                }).ToArray();
                var addresses = sources.Select(s => s.Address).ToHashSet(StringComparer.Ordinal);
                return new ResearchExportDocument(ResearchExportService.PreparedTitle(title.Text, document), sources,
                    document.Annotations.Where(n => addresses.Contains(n.Source.Address)).ToArray());
            }
            // Review regenerates the preview from the boxes as they read now, so edits show only
            // after pressing it again.
            var review = view.Button("Review export", () => { preview.Text = document == null ? "" : ResearchExportService.Export(PreparedExport(), Enum.Parse<ResearchExportFormat>(format.SelectedItem.ToString()!)); return Task.CompletedTask; });
            view.FooterAction(view.Button("Save export…", async () =>
            {
                // Saving proceeds only if the view grants an interactive lease, and the outer
                // finally releases it on every later path, returns included.
                var clipboardLease = view.EnterInteractiveToken("saving a research export");
                if (clipboardLease == null) return;
                try
                {
                // A refusing authorization discards this save with a status message and makes no
                // file.
                if (authorization != null && !authorization()) { view.Status.Text = "Starting software update. Export was discarded; choose Save export again after the update closes Lorrolix."; return; }
                // With every source unchecked, the save returns silently.
                var prepared = PreparedExport(); if (prepared.Sources.Count == 0) return;
                var extension = ResearchExportService.Extension(Enum.Parse<ResearchExportFormat>(format.SelectedItem.ToString()!));
                // The save is refused when cleaning the title against the prepared export gives a
                // different text from cleaning it against the preview document, and the user is
                // asked to review first.
                if (string.CompareOrdinal(prepared.Title, ResearchExportService.PreparedTitle(title.Text, prepared)) != 0)
                { view.Status.Text = "The document title changed. Review the export again before saving."; return; }
                // A null exclusive window stops the save. When its handle is destroyed, the
                // interaction token is cancelled, and the window is closed in finally whatever the
                // save result.
                var update = view.Exclusive("Save research export", authorization); if (update == null) return;
                var token = view.InteractionToken; update.HandleDestroyed += (_, _) => token.Cancel(); update.Show();
                try
                {
                    // The save callback writes the prepared export in the selected format, and the
                    // dialog closes only when the save status reports success.
                    if (await PresentSaveStatus(view, "Save Lorrolix research export", prepared.Title + "." + extension, "Research export|*."+extension, output =>
                        ResearchExportService.Save(prepared, output, Enum.Parse<ResearchExportFormat>(format.SelectedItem.ToString()!)), always: true, authorization))
                        view.Close();
                }
                finally { update.Close(); }
                }
                finally { clipboardLease?.Release(); }
            }));
            view.FooterAction(review);
            // The status tells the user why the list is empty when no source qualifies.
            view.Status.Text = document.Sources.Count == 0 ? "No eligible sources. Open a source or save a page note first." : "No data is uploaded. PDF copies can use the exported HTML page's Chromium Print menu.";
        } catch (Exception ex) { if (!view.Retired) view.Status.Text = $"Could not prepare export. {ex.Message}"; }
    }

    /// <summary>
    /// The local file URI of Pages/research.html under the app directory, rebuilt on every access.
    /// </summary>
    string ResearchAddress => new Uri(Path.Combine(AppContext.BaseDirectory, "Pages", "research.html")).AbsoluteUri;
    bool IsResearchPage(string? address) => SameLocalPage(address, ResearchAddress);

    /// <summary>
    /// Trail changes are pushed to every open research view through ResearchTrailsChanged.
    /// </summary>
    void InitializeResearchTrails()
    {
        services.ResearchTrails.Changed += ResearchTrailsChanged;
    }

    /// <summary>
    /// Unsubscribing first and then emptying researchViews means no further snapshots are sent from
    /// this shell.
    /// </summary>
    void DisposeResearchTrails()
    {
        services.ResearchTrails.Changed -= ResearchTrailsChanged;
        researchViews.Clear();
    }

    /// <summary>
    /// The snapshot work is moved onto the UI thread, and the keys are copied so views can be
    /// removed while snapshots are sent.
    /// </summary>
    void ResearchTrailsChanged() =>
        QueueUi(() => { foreach (var tab in researchViews.Keys.ToArray()) SendResearchSnapshot(tab); });

    /// <summary>
    /// Reuses the first non-private, non-burning tab that already shows the research page, and
    /// otherwise opens a new one.
    /// </summary>
    void OpenResearchTrails()
    {
        if (closed || clearingBrowsingData) return;
        CloseAllPopups();
        if (tabs.FirstOrDefault(tab => !tab.IsPrivate && !tab.IsBurning && IsResearchPage(tab.Address)) is { } existing)
        {
            SelectTab(existing);
            return;
        }
        AddTab(ResearchAddress);
    }

    /// <summary>
    /// Returns the trail node of the page now shown, but only when no navigation is pending and the
    /// committed version equals the browser's native navigation version. It returns null during any
    /// navigation and for private tabs.
    /// </summary>
    string? ObservedTrailNode(BrowserTab tab)
    {
        if (tab.IsPrivate || tab.Browser is not TabWebBrowser browser) return null;
        // The per-browser state is created on first lookup and read only under its Gate lock.
        var state = trailNavigation.GetValue(browser, _ => new());
        lock (state.Gate)
            return state.Pending == null && state.CurrentNavigationVersion == browser.NativeNavigationVersion
                ? state.CurrentNodeId
                : null;
    }

    /// <summary>
    /// Leaves an intent that the next observed navigation of this browser will consume. It is
    /// stamped with the trail clear generation, so an intent left before a clear marks that
    /// navigation excluded.
    /// </summary>
    void BeginTrailRoot(BrowserTab tab, string? opener = null)
    {
        if (tab.IsPrivate || tab.Browser is not TabWebBrowser browser) return;
        var state = trailNavigation.GetValue(browser, _ => new());
        lock (state.Gate)
        {
            // Without a new opener, a still-unconsumed opener intent keeps its parent, so a second
            // call does not turn an opened tab into a root.
            if (opener == null && state.HasIntent && state.IntentKind == "opener") opener = state.IntentParent;
            state.HasIntent = true; state.IntentParent = opener;
            state.IntentGeneration = services.ResearchTrails.ClearGeneration;
            // The kind is opener when a parent is known, search when a search entry waits in
            // IntentSearch, and direct otherwise.
            state.IntentKind = opener == null
                ? (state.IntentSearch == null ? "direct" : "search") : "opener";
        }
    }

    /// <summary>
    /// Classifies a starting navigation into a pending record of version, clear generation, parent,
    /// kind and search. A redirect of the same generation folds into the pending record instead of
    /// starting a new one.
    /// </summary>
    void ObserveTrailNavigation(TabWebBrowser browser, bool isPrivate, string? address, TransitionType transition,
                                bool isRedirect, bool userGesture)
    {
        if (isPrivate) return;
        var state = trailNavigation.GetValue(browser, _ => new());
        lock (state.Gate)
        {
            int generation = services.ResearchTrails.ClearGeneration;
            // Back and forward never count as redirects, even when a redirect flag is set.
            bool observedRedirect = !transition.HasFlag(TransitionType.ForwardBack) && (isRedirect
                || transition.HasFlag(TransitionType.ClientRedirect) || transition.HasFlag(TransitionType.ServerRedirect));
            if (observedRedirect && state.Pending is { } existing && existing.ClearGeneration == generation)
            {
                // A folded redirect takes the newer version, and exclusion sticks once any hop has
                // an address the trail store does not accept.
                state.Pending = existing with
                {
                    Version = browser.NativeNavigationVersion,
                    Excluded = existing.Excluded || !ResearchTrailStore.TryAddress(address, out _)
                };
                return;
            }

            var classified = transition & TransitionType.SourceMask;
            // Kinds in order of precedence: history, redirect, reload, any waiting intent, then
            // the core source types. For example, a plain link click with no intent becomes link,
            // with the current node as its parent.
            string kind = transition.HasFlag(TransitionType.ForwardBack) ? "history"
                : observedRedirect ? "redirect"
                : classified == TransitionType.Reload ? "reload"
                : state.HasIntent ? state.IntentKind!
                : classified == TransitionType.Explicit ? "direct"
                : classified == TransitionType.FormSubmit ? "form" : classified == TransitionType.LinkClicked ? "link"
                : "navigation";
            // A redirect hangs under the current node, an intent gives its own parent, and direct
            // starts a root with no parent.
            string? parent = kind == "redirect" ? state.CurrentNodeId
                : state.HasIntent ? state.IntentParent
                : kind == "direct" ? null
                : state.CurrentNodeId;
            state.Pending = new(
                browser.NativeNavigationVersion, generation, parent, kind, state.IntentSearch,
                state.HasIntent && state.IntentGeneration != generation
                || !ResearchTrailStore.TryAddress(address, out _));
            // The intent is consumed and the current node cleared, so ObservedTrailNode returns
            // null until this navigation commits.
            state.HasIntent = false; state.IntentParent = null; state.IntentSearch = null; state.CurrentNodeId = null;
        }
    }

    /// <summary>
    /// Commits a pending history or reload step with status 200 and the browser's own address, so
    /// that its trail node is found again from the history map.
    /// </summary>
    void RestoreResearchHistoryCursor(BrowserTab tab, ChromiumWebBrowser browser)
    {
        if (browser is not TabWebBrowser view || tab.IsPrivate) return;
        var state = trailNavigation.GetValue(view, _ => new());
        lock (state.Gate)
        {
            if (state.Pending?.Kind is not ("history" or "reload")) return;
        }
        _ = CommitResearchNavigationAsync(tab, browser, browser.Address, 200);
    }

    /// <summary>
    /// Turns the pending record into a trail node after a load. It requires a non-private,
    /// non-burning tab, no clear in progress, the current browser, matching addresses and a status
    /// from 200 to 599, so a status of 0 is ignored while a 404 still counts.
    /// </summary>
    async Task CommitResearchNavigationAsync(BrowserTab tab, ChromiumWebBrowser browser, string? loadedAddress, int httpStatus)
    {
        if (tab.IsPrivate || tab.IsBurning || clearingBrowsingData || browser is not TabWebBrowser view ||
            !IsCurrentBrowser(tab, browser) || !SamePresentationAddress(browser.Address, loadedAddress) ||
            httpStatus < 200 || httpStatus > 599) return;
        var page = CurrentPage(tab.Session.SessionId);
        if (page == null || !SamePresentationAddress(page.Address, loadedAddress)) return;
        var state = trailNavigation.GetValue(view, _ => new());
        TrailPendingNavigation? pending;
        lock (state.Gate) pending = state.Pending;
        // A newer navigation or a trail clear since the observation makes the pending record
        // stale, and it is left for its own commit.
        if (pending == null || pending.Version != view.NativeNavigationVersion ||
            pending.ClearGeneration != services.ResearchTrails.ClearGeneration) return;
        try
        {
            using var client = browser.GetDevToolsClient();
            // The DevTools history is awaited for at most two seconds, and every precondition is
            // checked again afterwards because the page may have moved on.
            var history = await client.Page.GetNavigationHistoryAsync().WaitObservedAsync(TimeSpan.FromSeconds(2));
            if (!IsCurrent(page) || tab.IsBurning || clearingBrowsingData || pending.Version != view.NativeNavigationVersion ||
                pending.ClearGeneration != services.ResearchTrails.ClearGeneration ||
                history.CurrentIndex < 0 || history.CurrentIndex >= history.Entries.Count) return;
            var entry = history.Entries[history.CurrentIndex];
            // The current history entry must still show the page being committed, otherwise the
            // entry id would map to the wrong node.
            if (!SamePresentationAddress(entry.Url, page.Address)) return;
            lock (state.Gate)
            {
                // Only the pending record read earlier may be committed. A newer one stays
                // pending.
                if (state.Pending != pending) return;
                state.Pending = null; state.CurrentNavigationVersion = pending.Version;
                if (pending.Excluded) { state.CurrentNodeId = null; return; }
                // History and reload steps create no node. They look up the node remembered for
                // this history entry, or none if it was never recorded.
                if (pending.Kind is "history" or "reload")
                {
                    state.CurrentNodeId = state.HistoryNodes.GetValueOrDefault(entry.Id);
                    return;
                }
            }
            // A search link is kept only while that entry still exists in the search history.
            string? search = pending.SearchEntryId is { } candidateSearch &&
                searchHistory.Entries.Any(item => item.Id == candidateSearch) ? candidateSearch : null;
            var navigation = new PageNavigation(page, browser.Title, pending.ParentNodeId, pending.Kind, search, DateTimeOffset.UtcNow);
            var node = await Task.Run(() =>
            {
                // The store work runs on the thread pool and throws if the native document changed
                // meanwhile. The catch below logs that and records nothing.
                if (!services.Documents.IsCurrent(page, view.NativeNavigationVersion) || view.NativeNavigationVersion != pending.Version)
                    throw new InvalidOperationException("The native document changed before research capture.");
                // A redirect updates its parent node in place, a redirect without a parent records
                // nothing, and every other kind records a new node.
                return pending.Kind == "redirect"
                    ? pending.ParentNodeId is { } redirectParent
                        ? services.ResearchTrails.UpdateRedirect(redirectParent, navigation, pending.ClearGeneration)
                        : null
                    : services.ResearchTrails.Record(navigation, pending.ClearGeneration);
            });
            if (node == null || pending.ClearGeneration != services.ResearchTrails.ClearGeneration) return;
            lock (state.Gate)
            {
                // The history entry id is mapped to the node so that back, forward and reload find
                // it later. The node becomes current only if no newer navigation is pending.
                state.HistoryNodes[entry.Id] = node.Id;
                if (IsCurrent(page) && pending.Version == view.NativeNavigationVersion && state.Pending == null)
                    state.CurrentNodeId = node.Id;
                // Past 10000 entries, the map is emptied wholesale, after which going back to
                // older entries yields no node.
                if (state.HistoryNodes.Count > 10000) state.HistoryNodes.Clear();
            }
        }
        catch (Exception ex) { CrashLog.Write("Research navigation capture unavailable", null, ex.GetType().Name); }
    }

    /// <summary>
    /// A view may read trails only on the active non-private tab showing the current research page.
    /// With the history lock on, it also needs no lock load error and an unlock from the lock's
    /// present generation, so a new generation relocks every view.
    /// </summary>
    bool CanViewResearch(BrowserTab tab, ResearchViewState state) =>
        !tab.IsPrivate && ReferenceEquals(tab, activeTab) && !clearingBrowsingData && IsResearchPage(tab.Browser.Address) && IsCurrent(state.Page) &&
        (!services.HistoryLock.IsEnabled || (services.HistoryLock.LoadError == null && state.Unlocked && state.LockGeneration == services.HistoryLock.Generation));

    /// <summary>
    /// Bumping the revision drops any snapshot still in flight, so the fresh locked snapshot is the
    /// one the page receives.
    /// </summary>
    void RelockResearch(BrowserTab tab)
    {
        if (!researchViews.TryGetValue(tab, out var state)) return;
        state.Unlocked = false; state.LockGeneration = -1; state.Revision++; SendResearchSnapshot(tab);
    }

    /// <summary>
    /// Runs on the UI thread and keeps the view while the session's current page is still its page.
    /// Otherwise it invalidates the view state and forgets it.
    /// </summary>
    void RetireResearchView(BrowserTab tab)
    {
        if (!Dispatcher.CheckAccess()) { QueueUi(() => RetireResearchView(tab)); return; }
        if (!researchViews.TryGetValue(tab, out var state) || services.Documents.CurrentPage(tab.Session.SessionId) == state.Page) return;
        state.Unlocked = false; state.LockGeneration = -1; state.Revision++; state.SnapshotVersion++;
        researchViews.Remove(tab);
    }

    /// <summary>
    /// Each call bumps the snapshot version, so after the await only the latest call sends.
    /// Revision, page, browser, permission and clear generation are checked again so that a changed
    /// view gets no stale data.
    /// </summary>
    async void SendResearchSnapshot(BrowserTab tab, string? error = null)
    {
        if (!researchViews.TryGetValue(tab, out var state) || !IsCurrentBrowser(tab, tab.Browser) || !IsResearchPage(tab.Browser.Address)
            || !NativeRenderer.LorrolixCanRunScripts(tab.Browser) || !IsCurrent(state.Page)) return;
        var allowed = CanViewResearch(tab, state);
        long snapshotVersion = ++state.SnapshotVersion, revision = state.Revision;
        int clearGeneration = services.ResearchTrails.ClearGeneration;
        IReadOnlyList<TrailNode> rows = [];
        // When viewing is not allowed, no trail data is read, and the page receives no nodes with
        // a retention of 30 days.
        int retention = 30;
        if (allowed)
        { try
            {
                (rows, retention) = await Task.Run(() => (services.ResearchTrails.List(), services.ResearchTrails.RetentionDays));
                error ??= services.ResearchTrails.SaveError;
            }
            catch (Exception ex) { error = ex.Message; }
        }
        if (closed || snapshotVersion != state.SnapshotVersion || revision != state.Revision || !IsCurrent(state.Page)
            || !IsCurrentBrowser(tab, tab.Browser) || !IsResearchPage(tab.Browser.Address)
            || (allowed && (!CanViewResearch(tab, state) || clearGeneration != services.ResearchTrails.ClearGeneration))) return;
        // The error shown prefers the private-tab notice, then the history lock load error, then
        // the passed or save error.
        var message = JsonSerializer.Serialize(new { documentId = state.DocumentId, revision = state.Revision, allowed,
            lockEnabled = services.HistoryLock.IsEnabled, retentionDays = retention, nodes = rows,
            error = tab.IsPrivate ? "Private tabs do not show saved research trails." : services.HistoryLock.LoadError ?? error }, BridgeJson);
        // The serialized JSON object is placed directly as the script argument, and a missing
        // receiver is skipped by the optional call.
        try { tab.Browser.ExecuteScriptAsync("window.lorrolixResearch?.receive(" + message + ");"); }
        catch (Exception ex) { CrashLog.Write("Research view refresh unavailable", null, ex.GetType().Name); }
    }

    /// <summary>
    /// Handles a message from the research page. Its type must have the research prefix and its
    /// document id must be a string of 1 to 80 characters. The session page at receive time is
    /// captured so the UI-thread work can tell whether the page changed.
    /// </summary>
    void ReceiveResearchMessage(BrowserTab tab, ChromiumWebBrowser browser, string type, IDictionary<string, object?> message)
    {
        if (!type.StartsWith("lorrolix.research.", StringComparison.Ordinal)
            || !message.TryGetValue("documentId", out var raw) || raw is not string documentId || documentId.Length is < 1 or > 80)
            return;
        if (services.Documents.CurrentPage(tab.Session.SessionId) is not { } sourcePage) return;
        var id = message.TryGetValue("id", out var value) ? value as string : null;
        var days = message.TryGetValue("days", out var epoch) ? ReadHistoryEpoch(epoch) : null;
        // On the UI thread, any mismatch of view, page, document id or browser answers with a
        // fresh snapshot instead of acting.
        QueueUi(() =>
        {
            if (!researchViews.TryGetValue(tab, out var state) || !ReferenceEquals(state.SourcePage, sourcePage)
                || state.DocumentId != documentId || !IsCurrentBrowser(tab, browser) || !IsResearchPage(browser.Address)
                || !IsCurrent(sourcePage))
            {
                SendResearchSnapshot(tab); return;
            }
        // lock-change has no case below. It only drives the steps after the switch.
        bool change = type == "lorrolix.research.lock-change";
            try
            {
                switch (type)
                {
                    case "lorrolix.research.unlock":
                        // Unlocking needs a current authorization from the history lock, and
                        // records its generation so that a later lock generation relocks the view.
                        if (!state.Unlocked && services.HistoryLock.CurrentAuthorization() is { } authorization)
                        { state.Unlocked = true; state.LockGeneration = authorization.Generation; }
                        break;
                    case "lorrolix.research.lock": state.Unlocked = false; state.LockGeneration = -1; break;
                    case "lorrolix.research.open":
                        // A refused open returns from the lambda, so no revision bump or snapshot
                        // follows.
                        if (!CanViewResearch(tab, state) || tab.Browser is not TabWebBrowser current ||
                            !services.Documents.IsCurrent(sourcePage, current.NativeNavigationVersion) || id == null ||
                            services.ResearchTrails.Get(id) is not { } node || !PageAnnotationStore.TryAddress(node.Address, out var address)) return;
                        AddTab(address); break;
                    case "lorrolix.research.save" or "lorrolix.research.branch" or "lorrolix.research.export":
                        // The steps from the trail's root to this node, at most 100, are saved as a study
                        // collection named after the node, opened as one, or offered for export.
                        List<CapturedStudyTab> branch = id != null && CanViewResearch(tab, state)
                            ? services.ResearchTrails.GetBranch(id).TakeLast(100).Select(step => new CapturedStudyTab(step.Address, step.Title, false, false, null, false, false)).ToList()
                            : [];
                        // An empty branch, from a missing id, no permission or an unknown node,
                        // does nothing.
                        if (branch.Count == 0) break;
                        if (type == "lorrolix.research.save") SaveStudyBranch(branch, branch[^1].Title);
                        else if (type == "lorrolix.research.export") OpenResearchExport(branch);
                        else _ = OpenStudyCollectionDetailedAsync(new(Guid.NewGuid().ToString("N"), "Research branch", DateTimeOffset.UtcNow, branch), false, CancellationToken.None, null, null);
                        break;
                    case "lorrolix.research.delete":
                        if (CanViewResearch(tab, state)) services.ResearchTrails.Delete(id!);
                        break;
                    case "lorrolix.research.clear-old":
                        // The day count is accepted from 0 to 36500. For example, 30 deletes nodes
                        // older than now minus 30 days, and 0 deletes everything older than now.
                        if (CanViewResearch(tab, state) && days is >= 0 and <= 36500) services.ResearchTrails.DeleteOlderThan(DateTimeOffset.UtcNow.AddDays(-(int)days.Value));
                        break;
                    case "lorrolix.research.retention":
                        // Retention is accepted from 1 to 3650 days.
                        if (CanViewResearch(tab, state) && days is >= 1 and <= 3650
                            && ReferenceEquals(state.SourcePage, sourcePage))
                            services.ResearchTrails.SetRetention((int)days.Value);
                        break;
                }
            }
            catch (Exception ex) { CrashLog.Write("Research view action unavailable", null, ex.GetType().Name); }
            // Every handled message bumps the revision, which drops any snapshot in flight, and
            // sends a fresh one.
            state.Revision++; SendResearchSnapshot(tab);
            // After a lock change, a tab showing a creation surface is restored on a later
            // dispatcher turn, and a visible start page is rebuilt.
            if (change && IsCurrent(state.SourcePage) && IsCurrentBrowser(tab, tab.Browser) && IsCreationSurface(tab.Browser.Address))
            {
                state.SnapshotVersion++; // don't paint a stale pre/partial-lock snapshot over a
                                         // surface that's mid-restore/navigating back
                QueueUi(() => RestoreCreationSurface(tab, tab.Browser));
            }
            if (change && StartPageIsVisible(tab))
                ShowStartPage(invalidateRequest: true);
        });
    }

    /// <summary>
    /// Screenshots need page tools to be usable on the active tab and no capture already running.
    /// </summary>
    internal bool CanTakeScreenshot =>
        CanUsePageTools(activeTab) && !screenshotBusy;
}
