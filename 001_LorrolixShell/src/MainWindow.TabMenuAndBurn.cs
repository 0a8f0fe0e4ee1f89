/*
 * Builds the right-click menu for a tab and carries out its pin, mute, disposal, burn and
 * profile-clear commands, plus the timer that runs the sleep sweep. A burn goes from the menu to
 * BurnTabAsync, which forgets the tab's recovery records, animates, then calls
 * PurgeTabStorageAsync. That method freezes and disposes the tab's browser through
 * DisposeTabBrowser, waits for the browser to close, and clears site data, borrowing another tab's
 * browser or a temporary renderer when the profile is shared. ClearBrowsingDataAsync runs the same
 * purge over every tab of every window and then resets the normal profile. The methods share the
 * window fields tabs, activeTab, ownedSessions, closed, clearingBrowsingData, closeAfterPurge and
 * profileClearFailed, and they always mark a tab's browser as closing before it is disposed and
 * wait for it to close before its session is released.
 */
using CefSharp;
using CefSharp.DevTools.Page;
using CefSharp.Wpf.HwndHost;
using Lorrolix.Shell.IpcMessages;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Lorrolix.Shell;

public partial class MainWindow : IPageNotesController
{
    /// <summary>
    /// A new ContextMenu is built on every right-click. When a clear is running, or the tab is
    /// burning or being transferred, the method returns without building a menu and leaves the
    /// event unhandled.
    /// </summary>
    private void OpenTabContextMenu(object sender, MouseButtonEventArgs e)
    {
        if (clearingBrowsingData) return;
        if (sender is not FrameworkElement source || source.DataContext is not BrowserTab tab ||
            tab.IsBurning || tab.IsTransferring) return;
        var menu = new ContextMenu { Style = (Style)FindResource("TabMenuStyle") };
        // The commands act on every tab returned by TabActionTargets; with more than one target
        // the labels switch to plural forms.
        var targets = TabActionTargets(tab);
        bool group = targets.Length > 1;
        // A tab with a stored BurnError is waiting for a retry, so most tab commands are disabled
        // and the burn item turns into a retry.
        bool burnable = tab.BurnError == null;
        AddItem("New tab", "Ctrl+T", "newtab", NewTab);
        AddItem("New private tab", "Ctrl+Shift+P", "private", NewPrivateTab);
        // Reopen stays disabled in a private window and when the closed-tab list has nothing to
        // restore.
        AddItem("Reopen closed tab", "Ctrl+Shift+T", "reopen", ReopenClosedTab,
            !IsPrivateWindow && services.ClosedTabs.CanRestore);
        menu.Items.Add(new Separator());
        AddItem("Rename tab…", "", "notes", () => ShowNotesPanel(tab, true), burnable);
        AddItem("Duplicate tab", "", "page:copy", () => DuplicateTab(tab), burnable);
        // The check mark shows the clicked tab's state, and every target gets the opposite of that
        // state. A mixed selection therefore ends up all pinned or all unpinned.
        AddItem(tab.IsPinned ? (group ? "Unpin tabs" : "Unpin tab") : (group ? "Pin tabs" : "Pin tab"), "", "@PinGlyph",
            () => SetTabsPinned(targets, !tab.IsPinned), burnable, tab.IsPinned);
        AddItem(tab.IsMuted ? (group ? "Unmute tabs" : "Unmute tab") : (group ? "Mute tabs" : "Mute tab"),
            "", "@MusicGlyph",
            () =>
            {
                // The new mute state is read when the item is clicked, not when the menu is built,
                // and it is then applied to each target.
                bool mute = !tab.IsMuted;
                foreach (var entry in targets) SetMuted(entry, mute);
            }, burnable, tab.IsMuted);
        // Sleep is enabled only while at least one target is still awake (not dormant).
        AddItem(group ? "Put tabs to sleep" : "Put tab to sleep", "", "update",
            () => _ = SleepTabsNowAsync(targets), burnable && targets.Any(entry => !entry.IsDormant));
        // Keep awake works like mute: the clicked tab's inverted flag is copied to all targets.
        AddItem("Keep awake", "", "update",
            () => { bool keep = !tab.KeepAwake; foreach (var entry in targets) SetKeepAwake(entry, keep); }, burnable, tab.KeepAwake);
        menu.Items.Add(new Separator());
        AddItem(IsSplitTab(tab) ? "Close split view" : "Open in split view", "", "@SplitViewGlyph", () => SplitWithRight(tab), burnable);
        AddItem(tab.IsVertical ? "Move to the top tab row" : "Move to vertical tabs", "", "@VerticalTabsGlyph",
            () => MoveTabOrientation(tab, !tab.IsVertical), burnable);
        AddItem(group ? "Move tabs to a new window" : "Move to a new window", "", "window",
            () => { foreach (var entry in targets) DetachTab(entry); }, burnable);
        AddTabGroupCommands(menu, source, tab);
        menu.Items.Add(new Separator());
        AddItem("Find duplicate tabs", "", "tabs", OpenDuplicateTabs);
        // Enabled when at least one target is neither private nor waiting on a failed burn.
        // SaveTabsAsStudySession decides which targets it keeps.
        AddItem(group ? "Save tabs as a study session…" : "Save as a study session…", "", "study",
            () => SaveTabsAsStudySession(targets),
            targets.Any(entry => !entry.IsPrivate && entry.BurnError == null));
        menu.Items.Add(new Separator());
        // The burn item is built by hand instead of through AddItem because it uses its own style
        // and a coloured icon.
        var leg = new Path
        {
            Data = Geometry.Parse("M8,1.5 C9,4 12.5,5.5 12.5,9.5 A4.5,4.5 0 0 1 3.5,9.5 C3.5,7.5 4.8,6.3 5.5,5.5 C5.7,7 6.4,7.8 7.3,8 C6.8,5.5 7.2,3.5 8,1.5 Z"),
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.4,
            Stroke = new SolidColorBrush(Color.FromRgb(224, 138, 74)),
            StrokeLineJoin = PenLineJoin.Round
        };
        // For a failed burn the tooltip is the stored error text itself. The item is enabled for
        // an initialized browser, a dormant tab or a retry, and only while no profile clear is
        // running.
        var burn = new MenuItem
        {
            Header = tab.BurnError == null ? "Burn data (purge and close)" : "Retry burn data",
            Style = (Style)FindResource("BurnMenuItemStyle"),
            Icon = leg,
            ToolTip = tab.BurnError ?? (tab.IsPrivate
                ? "Erase this private tab's session, then close it."
                : "Erase this site's cookies/storage and the shared cache, then close. Other normal tabs on this site may sign out."),
            IsEnabled = !clearingBrowsingData && (tab.Browser.IsBrowserInitialized || tab.IsDormant || tab.BurnError != null)
        };
        // Fire-and-forget: BurnTabAsync catches and reports its own failures.
        burn.Click += (_, _) => { _ = BurnTabAsync(tab); };
        menu.Items.Add(burn);
        // The label counts the targets, for example three targets give "Close 3 tabs".
        AddItem(group ? $"Close {targets.Length} tabs" : "Close tab", "Ctrl+W", "close", () => { foreach (var entry in targets) CloseTab(entry); }, burnable);
        // The menu is attached to the tab element and opened there. Marking the event handled
        // stops it from routing further.
        source.ContextMenu = menu;
        OpenMenu(source, menu);
        e.Handled = true;

        // Local helper that captures menu and appends each item in call order, so the call
        // sequence above is the menu order. An empty shortcut adds no gesture text, and a null on
        // leaves IsChecked untouched.
        void AddItem(string text, string shortcut, string icon, Action action, bool enabled = true, bool? on = null)
        {
            var item = new MenuItem { Header = text };
            if (shortcut.Length > 0) item.InputGestureText = shortcut;
            if (on.HasValue) item.IsChecked = on.Value;
            // Names starting with @ get an inline outline glyph in IconMenuItemStyle, wrapped by
            // CenteredGlyph. The listed plain names come from Icons.Pack, and any other name gets
            // an empty Path.
            switch (icon)
            {
                case "@SplitViewGlyph":
                    item.Style = (Style)FindResource("IconMenuItemStyle");
                    item.Icon = CenteredGlyph(new Path
                    {
                        Data = Geometry.Parse("M7,6 L1,8 L7,10 Z M9,6 L15,8 L9,10 Z"),
                        Width = 16,
                        Height = 16,
                        Stretch = Stretch.Uniform,
                        StrokeThickness = 1.9,
                        Stroke = new SolidColorBrush(Color.FromRgb(153, 153, 153)),
                        StrokeLineJoin = PenLineJoin.Round,
                        Fill = Brushes.Transparent
                    });
                    break;
                case "@VerticalTabsGlyph":
                    item.Style = (Style)FindResource("IconMenuItemStyle");
                    item.Icon = CenteredGlyph(new Path
                    {
                        Data = Geometry.Parse("M4,2 H12 A2,2 0 0 1 14,4 V6 H6 V14 H4 A2,2 0 0 1 2,12 V4 A2,2 0 0 1 4,2 Z"),
                        Width = 16,
                        Height = 16,
                        Stretch = Stretch.Uniform,
                        StrokeThickness = 1.8,
                        Stroke = new SolidColorBrush(Color.FromRgb(153, 153, 153)),
                        StrokeLineJoin = PenLineJoin.Round,
                        Fill = Brushes.Transparent
                    });
                    break;
                case "@MusicGlyph":
                    item.Style = (Style)FindResource("IconMenuItemStyle");
                    item.Icon = CenteredGlyph(new Path
                    {
                        Data = Geometry.Parse("M6.3,12.2 A1.8,1.8 0 1 1 2.8,11.5 A1.8,1.8 0 0 1 6.3,12.2 Z M12.4,10.7 A1.8,1.8 0 1 1 8.9,10 A1.8,1.8 0 0 1 12.4,10.7 Z M6.5,12.2 V2.7 L14,1.2 V10.7"),
                        Width = 16,
                        Height = 16,
                        Stretch = Stretch.Uniform,
                        StrokeThickness = 1.6,
                        Stroke = new SolidColorBrush(Color.FromRgb(153, 153, 153)),
                        StrokeLineJoin = PenLineJoin.Round,
                        Fill = Brushes.Transparent
                    });
                    break;
                case "@PinGlyph":
                    item.Style = (Style)FindResource("IconMenuItemStyle");
                    item.Icon = CenteredGlyph(new Path
                    {
                        Data = Geometry.Parse("M8,0.5 C4,0.5 3,3.5 3,5.6 C3,8.2 5.5,11 8,11 C10.5,11 13,8.2 13,5.6 C13,3.5 12,0.5 8,0.5 Z M8,3.3 A1.6,1.6 0 1 1 8,6.5 A1.6,1.6 0 0 1 8,3.3 Z M8,13 V16"),
                        Width = 16,
                        Height = 16,
                        Stretch = Stretch.Uniform,
                        StrokeThickness = 1.5,
                        Stroke = new SolidColorBrush(Color.FromRgb(153, 153, 153)),
                        StrokeLineJoin = PenLineJoin.Round,
                        Fill = Brushes.Transparent
                    });
                    break;
                case "newtab":
                case "private":
                case "reopen":
                case "close":
                case "window":
                case "sleep":
                case "copy":
                case "notes":
                case "update":
                case "study":
                case "tabs":
                    item.Icon = Icons.Pack(icon);
                    break;
                default:
                    item.Icon = new Path();
                    break;
            }
            // The enabled flag is applied after the icon. The click handler simply invokes the
            // captured action.
            item.IsEnabled = enabled;
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
    }

    /// <summary>Pins or unpins, keeping pinned tabs in the left slot band.</summary>
    private void TogglePinned(BrowserTab tab)
    {
        // Ignores tabs that belong to another window or are being burned.
        if (!tabs.Contains(tab) || tab.IsBurning) return;
        bool pin = !tab.IsPinned;
        tab.IsPinned = pin;
        // Pinned tabs leave their group.
        if (pin) tab.Group = null;
        // Only horizontal pinned tabs count toward the top strip's pinned band; pinned vertical
        // tabs are left out.
        TabStripLayout.PinnedTabCount = tabs.Count(entry => entry.IsPinned && !entry.IsVertical);
        int from = tabs.IndexOf(tab);
        // The destination is just after the other pinned tabs of the same orientation, and
        // vertical tabs are placed after all horizontal ones. Example: in [P1,P2,A,B], pinning B
        // gives to = 2, so the list becomes [P1,P2,B,A]. Unpinning P1 in [P1,P2,A] gives to = 1,
        // so it becomes [P2,P1,A].
        int to = tab.IsVertical
            ? tabs.Count(entry => !entry.IsVertical) + tabs.Count(entry => entry != tab && entry.IsVertical && entry.IsPinned)
            : tabs.Count(entry => entry != tab && !entry.IsVertical && entry.IsPinned);
        if (!pin)
        {
            // Keeps the index no larger than the last position so Move gets a valid target.
            to = Math.Min(to, tabs.Count - 1);
        }
        if (from != to) tabs.Move(from, to);
        // The header panel is re-measured so the pinned band picks up the new count. The group
        // strip and the session snapshot are then refreshed.
        TabHeaders.InvalidateMeasure();
        RefreshTabGroupStrip();
        SaveSessionSnapshot(false);
    }

    /// <summary>
    /// Does nothing for a closing, disposed or uninitialized browser; in those cases tab.IsMuted is
    /// the only record of the state.
    /// </summary>
    private static void ApplyMute(BrowserTab tab)
    {
        if (tab.BrowserClosing || tab.Browser.IsDisposed || !tab.Browser.IsBrowserInitialized) return;
        try
        {
            var browser = tab.Browser.GetBrowser();
            if (browser == null || browser.IsDisposed) return;
            var host = browser.GetHost();
            if (host != null && !host.IsDisposed) host.SetAudioMuted(tab.IsMuted);
        }
        catch (ObjectDisposedException)
        {
            // Browser died between the IsDisposed check and the call.
        }
    }

    /// <summary>
    /// Idempotent: a second call for the same tab returns at the BrowserClosing check. Player,
    /// inspector and workspace links are removed before the flag is set.
    /// </summary>
    private void DisposeTabBrowser(BrowserTab tab, bool defer = true)
    {
        Dispatcher.VerifyAccess(); // mutates tab.BrowserClosing and the workspace
        if (tab.BrowserClosing) return;
        CloseFloatingPlayerForTab(tab);
        CloseInspectorForTab(tab);
        RemoveTabFromWorkspace(tab);
        // Until both asynchronous BrowserClosed callbacks arrive, keep this tab
        // out of the session restoration, API, and download snapshots.
        tab.BrowserClosing = true;
        // Page tools, loading state, preview and pending extension imports are dropped so no
        // page-side state outlives the browser.
        RetirePageTools(tab);
        tab.IsLoading = false;
        InvalidateTabPreview(tab);
        pendingExtensionImports.Remove(tab);
        tab.ExtensionManagerDocumentId = null;
        var browser = tab.Browser;
        var browserClosed = tab.BrowserClosed;
        // Sever the page/PDF event connection before the native Chromium host
        // can notify CefSharp that it disposed (which clears its handlers).
        tab.DetachBrowserEvents?.Invoke();
        tab.DetachBrowserEvents = null;
        tab.AddressChangedHandler = tab.TitleChangedHandler = null;
        // The activity object is disposed and cleared so it can't be disposed a second time
        // through this tab.
        tab.Activity?.Dispose();
        tab.Activity = null;
        // Registers the browser with its disposal action so the disposal can also be triggered
        // from elsewhere; burn relies on the window's Close for this.
        pendingBrowserDisposals.Add(browser, BeginBrowserDisposal);
        // By default, while the window is open and the dispatcher is not shutting down, disposal
        // is queued at Background priority after current UI work. Otherwise it runs at once.
        if (defer && !closed && !Dispatcher.HasShutdownStarted)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, BeginBrowserDisposal);
            return;
        }
        BeginBrowserDisposal();
        void BeginBrowserDisposal()
        {
            try
            {
                browser.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // CEF may have destroyed the browser before the wrapper was retried.
            }
        }
    }

    /// <summary>
    /// Waits up to 20 seconds for every browser on the tab to close. A timeout or any other failure
    /// lands in the outer catch, and the session then stays in ownedSessions.
    /// </summary>
    private async Task ReleaseClosedSessionAsync(BrowserTab tab)
    {
        try
        {
            await tab.AllBrowsersClosed.WaitAsync(TimeSpan.FromSeconds(20));
            // A failed cookie flush is only logged; the session is still disposed.
            try { await tab.Session.FlushCookiesAsync(); }
            catch (Exception exception) { CrashLog.Write("Cookie flush failed on tab close", exception); }
            // No WPF browser still owns this context.
            tab.Session.Dispose();
            // The session's protection state is cleared and it leaves ownedSessions only after
            // disposal succeeded.
            protection.ClearPrivateSession(tab.Session.SessionId);
            ownedSessions.Remove(tab.Session);
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceWarning("Closed session retained until CEF shutdown: {0}", exception.Message);
        }
    }

    /// <summary>
    /// Disposes every session still owned, including ones whose release above failed, and then
    /// empties the set.
    /// </summary>
    internal void ReleaseSessionContexts()
    {
        foreach (var session in ownedSessions) { session.Dispose(); protection.ClearPrivateSession(session.SessionId); }
        ownedSessions.Clear();
    }

    private async Task BurnTabAsync(BrowserTab tab)
    {
        // When GuardModsIntent returns false the burn stops here; it is given a callback that
        // restarts this same burn.
        if (!GuardModsIntent(() => _ = BurnTabAsync(tab))) return;
        // IsBurning is set right after these checks, which makes the menu and later burn requests
        // reject this tab.
        if (closed || !tabs.Contains(tab) || tab.IsBurning || tab.IsTransferring || clearingBrowsingData) return;
        CloseAllPopups();
        tab.IsBurning = true;
        InvalidateTabPreview(tab);
        CancelShortcutMediaRequests(tab);
        RemoveTabFromWorkspace(tab);
        // Erase recovery bookkeeping BEFORE the snapshot so the terminal close can
        // never resurrect this page.
        services.ClosedTabs.ForgetSession(tab.Session.SessionId);
        if (!tab.IsPrivate) services.ClosedTabs.ForgetSite(RecoveryAddress(tab));
        // Cleared so a retry starts clean; the catch block sets it again if this attempt fails.
        tab.BurnError = null;
        try
        {
            if (!tab.IsPrivate)
                services.Recovery.ForgetSession(tab.Session.SessionId, RecoveryAddress(tab));
            // Saved with the recovery records already gone, so the snapshot no longer holds this
            // page.
            SaveSessionSnapshot(true);
            await BeginBurnAnimationAsync(tab);
            // The window may close during any await, so each await is followed by this check.
            if (closed) return;
            if (activeTab == tab)
            {
                int index = tabs.IndexOf(tab);
                // Picks the nearest usable tab: first the tabs to the right in order, then the
                // tabs to the left, nearest first. Example: burning B in [A,B,C,D] tries C, D,
                // then A. A usable tab is not burning, has no error, and either still has a live
                // browser or is dormant.
                var next = tabs.Skip(index + 1).Concat(tabs.Take(index).Reverse()).FirstOrDefault(entry => !entry.IsBurning && entry.BurnError == null && (!entry.BrowserClosing || entry.IsDormant));
                if (next != null) SelectTab(next, false);
                else
                {
                    // With no usable tab left, the window drops its active tab, unbinds the
                    // navigation buttons and shows the start page.
                    activeTab = null;
                    tab.IsSelected = false;
                    BackButton.Command = ForwardButton.Command = ReloadButton.Command = null;
                    ResetDashboardContext();
                    RefreshStartPageVisibility();
                }
            }
            await PurgeTabStorageAsync(tab);
            if (closed) return;
            // The index is read again because other tabs may have moved or closed during the
            // purge.
            int closedIndex = tabs.IndexOf(tab);
            bool wasSelected = activeTab == tab;
            tabs.Remove(tab);
            BrowserHost.Children.Remove(tab.Container);
            // Burning the last tab saves an empty snapshot and closes the window.
            if (tabs.Count == 0)
            {
                activeTab = null;
                SaveSessionSnapshot(false);
                Close();
                return;
            }
            if (wasSelected || activeTab == null)
            {
                // The search wraps around starting at the removed tab's old position, which now
                // holds its right neighbour. Example: removing B from [A,B,C] leaves [A,C] and
                // tries C, then A. Math.Max covers an index of -1.
                BrowserTab? next = tabs.Skip(Math.Max(0, closedIndex)).Concat(tabs.Take(Math.Max(0, closedIndex)))
                    .FirstOrDefault(entry => !entry.IsBurning && entry.BurnError == null && (!entry.BrowserClosing || entry.IsDormant));
                if (next != null) SelectTab(next, false);
            }
            SaveSessionSnapshot(false);
        }
        catch (Exception exception)
        {
            // On failure the tab stays in the strip with its error and a "Purge incomplete" title,
            // so its menu offers Retry.
            ResetBurnAnimation(tab);
            tab.BurnError = "Data purge did not finish. Right-click this tab and choose Retry Burn Data. " + exception.Message;
            tab.Title = "Purge incomplete";
            System.Diagnostics.Trace.TraceError("Burn failed: {0}", exception);
            LorrolixMessageBox.Show(tab.BurnError, "Lorrolix — Burn Data", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Also runs after success. With closeAfterPurge set, the window closes once no tab is
            // burning and no profile clear is running.
            ResetBurnAnimation(tab);
            tab.IsBurning = false;
            if (closeAfterPurge && !clearingBrowsingData && !tabs.Any(entry => entry.IsBurning))
                Close(); // terminal point: runs the deferred browser disposal
        }
    }

    /// <summary>
    /// The site address is read before the browser is disposed. With clearingWholeProfile the
    /// per-site clear of a shared profile is skipped, since the whole profile is reset afterwards.
    /// </summary>
    private async Task PurgeTabStorageAsync(BrowserTab tab, bool clearingWholeProfile = false)
    {
        string siteAddress = RecoveryAddress(tab);
        tab.ReaderArticle = null;
        tab.ReaderToken = null;
        services.ClosedTabs.ForgetSession(tab.Session.SessionId);
        // Burn removes the page itself, including its local search trail.
        if (!tab.IsPrivate) searchHistory.RemoveSession(tab.Session.SessionId);
        if (!tab.IsPrivate) services.Taskbar.RemoveSession(tab.Session.SessionId);
        if (!tab.Browser.IsDisposed)
        {
            try
            {
                // Stop first so an in-flight autoplay response cannot recreate
                // storage after the selective cookie/cache clear finishes.
                if (tab.Browser.IsBrowserInitialized)
                {
                    tab.Browser.Stop();
                    using var client = tab.Browser.GetDevToolsClient();
                    await client.Page.SetWebLifecycleStateAsync(SetWebLifecycleStateState.Frozen)
                        .WaitObservedAsync(TimeSpan.FromSeconds(5));
                    // Shared profiles use native selective deletion; detaching this
                    // view cannot leave data behind the way a context deletion can.
                    if (!tab.Session.IsSharedProfile) await tab.Session.ClearRuntimeDataAsync(tab.Browser);
                }
            }
            catch (Exception exception)
            {
                // Only logged: per the message, a session that is not a shared profile is removed
                // whole by DisposeAndDeleteAsync below.
                System.Diagnostics.Trace.TraceWarning("Runtime clear will fall back to complete context destruction: {0}", exception);
            }
            finally
            {
                // In finally so the browser is disposed even when stopping or freezing failed.
                DisposeTabBrowser(tab);
            }
        }
        // Release the context only after BrowserClosed. Destroying an active,
        // selected CEF browser can tear the native child window down synchronously.
        await tab.AllBrowsersClosed.WaitAsync(TimeSpan.FromSeconds(20));
        // Downloads started from this tab lose their source link, and the tab's list is emptied.
        services.Downloads.RemoveSources(tab.DownloadSources);
        tab.DownloadSources.Clear();
        // Favourites are an application shortcut, not cached site data, so
        // removing the underlying icon never removes the Favourite itself.
        if (!tab.IsPrivate) await services.Favicons.ForgetOriginAsync(siteAddress);
        // Only a shared profile, outside a whole-profile clear, with an http or https address gets
        // the per-site clear.
        if (tab.Session.IsSharedProfile && !clearingWholeProfile && Uri.TryCreate(siteAddress, UriKind.Absolute, out Uri? site) &&
            site.Scheme is "http" or "https")
        {
            // Any live, non-private, non-burning tab in any window can serve as the browser that
            // runs the site clear.
            var cleanupBrowser = application.BrowserWindows
                .SelectMany(window => window.tabs)
                .FirstOrDefault(entry => entry != tab && !entry.IsPrivate && !entry.BrowserClosing &&
                    !entry.IsBurning && entry.Browser.IsBrowserInitialized && !entry.Browser.IsDisposed)?.Browser;
            if (cleanupBrowser != null)
            {
                await tab.Session.ClearSiteDataAsync(cleanupBrowser, siteAddress);
            }
            else
            {
                // With no such tab, a temporary hidden browser is created in this tab's session to
                // run the clear.
                await ClearSiteWithPurgeRendererAsync(tab, siteAddress);
            }
        }
        // A shared profile is only disposed so it survives; any other session is disposed and its
        // data deleted. Its protection entry and ownership are dropped in both cases.
        if (tab.Session.IsSharedProfile) tab.Session.Dispose(); // native selective clear; profile survives
        else await tab.Session.DisposeAndDeleteAsync();
        protection.ClearPrivateSession(tab.Session.SessionId);
        ownedSessions.Remove(tab.Session);
    }

    /// <summary>
    /// Loads about:blank in a temporary browser inside the tab's own container, runs the site clear
    /// through it, then disposes it. The container's look is restored afterwards.
    /// </summary>
    private async Task ClearSiteWithPurgeRendererAsync(BrowserTab tab, string siteAddress)
    {
        var browser = CreateBrowser(tab.Session);
        // Continuations run asynchronously so the awaiting code does not resume inside the
        // browser's event handlers.
        var initialized = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var blankLoaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void ready(object? sender, EventArgs args) { if (browser.IsBrowserInitialized) initialized.TrySetResult(); }
        void loaded(object? _, FrameLoadEndEventArgs e)
        {
            // Only the main frame finishing about:blank completes the wait; other frame loads are
            // ignored.
            if (e.Frame.IsMain && e.Url == "about:blank") blankLoaded.TrySetResult();
        }
        // The container's visibility, background and z-order are saved so the finally block can
        // put them back.
        var oldVisibility = tab.Container.Visibility;
        var oldBackground = tab.Container.Background;
        int oldZIndex = Panel.GetZIndex(tab.Container);
        try
        {
            browser.IsBrowserInitializedChanged += ready;
            browser.FrameLoadEnd += loaded;
            tab.ReplaceBrowser(browser);
            AttachBrowser(tab, browser);
            // The container is made visible but transparent and placed beneath its siblings, so
            // the temporary browser stays out of sight.
            tab.Container.Background = Brushes.Transparent;
            Panel.SetZIndex(tab.Container, -1);
            tab.Container.Visibility = Visibility.Visible;
            // Checked after subscribing in case the browser was initialized before the handler was
            // attached. Each wait is limited to 10 seconds.
            if (browser.IsBrowserInitialized) initialized.TrySetResult();
            await initialized.Task.WaitAsync(TimeSpan.FromSeconds(10));
            browser.Load("about:blank");
            await blankLoaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await tab.Session.ClearSiteDataAsync(browser, siteAddress);
        }
        finally
        {
            // Handlers are removed first in every case so the temporary browser cannot complete
            // the sources later.
            browser.IsBrowserInitializedChanged -= ready;
            browser.FrameLoadEnd -= loaded;
            try
            {
                DisposeTabBrowser(tab);
                await tab.AllBrowsersClosed.WaitAsync(TimeSpan.FromSeconds(20));
            }
            finally
            {
                // The inner finally restores the container even when the disposal or the close
                // wait fails.
                tab.Container.Background = oldBackground;
                tab.Container.Visibility = oldVisibility;
                Panel.SetZIndex(tab.Container, oldZIndex);
                services.Downloads.RemoveSources(tab.DownloadSources);
                tab.DownloadSources.Clear();
            }
        }
    }

    /// <summary>
    /// Returns the summary shown to the user and throws only when profile rules refuse clearing;
    /// other failures are collected into the message.
    /// </summary>
    private async Task<string> ClearBrowsingDataAsync(BrowserTab requestingTab)
    {
        if (ProfileRules.Refuses("clear"))
            throw new InvalidOperationException("Browsing data can't be cleared in this profile.");
        services.ClosedTabs.Clear();
        StopDraftCaptures();
        // These stores are cleared on a worker thread, off the UI thread.
        await Task.Run(() => { services.FormDrafts.Clear(); services.Watches.Clear(); services.NotificationReceipts.Clear(); Player.ClearHistory(); });
        var windows = application.BrowserWindows;
        var allWindows = application.BrowserWindowsIncludingClosed;
        // Each window drops open panels and popups and cancels pending suggestion and icon
        // requests before any data is removed.
        foreach (var window in windows)
        {
            window.CloseWebsitePanel();
            window.CloseAllPopups();
            // A completion request sitting in its debounce delay must not arrive after the purge.
            window.CancelSearchCompletions(clearCache: true);
            window.CancelShortcutIconRequests();
            window.CancelShortcutMediaRequests();
            window.CancelHomepageSuggestions(clearCache: true);
        }
        await AuxiliaryChromiumWindows.CloseAsync();
        SessionSnapshotStore.Clear();
        services.ClosedTabs.Clear();
        // Gather and deliver every failure: one failed page must not strand the profile
        // in an unrecoverable "retry" state with no service-level recovery action.
        var failures = new List<string>();
        try { searchHistory.Clear(); searchHistoryError = null; }
        catch (Exception exception) { failures.Add("Search history could not be cleared. " + exception.Message); }
        try
        {
            services.SiteZoom.Clear();
            await services.SiteZoom.FlushAsync();
            // A save failure can come back through SaveError as well as through an exception; both
            // are recorded.
            string? zoomError = services.SiteZoom.SaveError;
            if (zoomError != null) failures.Add("Site zoom levels could not be cleared. " + zoomError);
        }
        catch (Exception exception) { failures.Add("Site zoom levels could not be cleared. " + exception.Message); }
        try { services.Taskbar.ClearHistory(); taskbarRecordError = null; }
        catch (Exception exception) { failures.Add("Taskbar history could not be cleared. " + exception.Message); }
        // Another window may still be selectively deleting its profile. Do not start
        // context deletions beneath it; require a complete quiet point first.
        await Task.WhenAll(allWindows.SelectMany(window => window.closingSessions.Values));
        // The closing-session maps of every window, including closed ones, are emptied once all of
        // them have finished.
        foreach (var window in allWindows) window.closingSessions.Clear();

        // Ordering by a bool puts false first, so the requesting tab is purged last. ToArray takes
        // a copy because the loop removes tabs from their windows.
        foreach (var entry in windows.SelectMany(window => window.tabs.Select(tab => (window, tab))).OrderBy(entry => entry.tab == requestingTab).ToArray())
        {
            var tab = entry.tab;
            var owner = entry.window;
            tab.IsBurning = true;
            try
            {
                await owner.PurgeTabStorageAsync(tab, clearingWholeProfile: true);
                owner.tabs.Remove(tab);
                owner.BrowserHost.Children.Remove(tab.Container);
                if (owner.activeTab == tab) owner.activeTab = null;
            }
            catch (Exception exception)
            {
                // A failed tab stays in its window with a retry error; its message joins the
                // failure list.
                tab.BurnError = "Data purge did not finish. Right-click and choose Retry Burn Data. " + exception.Message;
                tab.Title = "Purge incomplete";
                failures.Add(exception.Message);
            }
            finally { tab.IsBurning = false; }
        }
        try
        {
            // Auxiliary windows are closed again before the profile reset. Its outcome sets
            // profileClearFailed on every open window.
            await AuxiliaryChromiumWindows.CloseAsync();
            await sessionFactory.ResetNormalProfileAsync();
            foreach (var window in windows) window.profileClearFailed = false;
        }
        catch (Exception exception)
        {
            failures.Add(exception.Message);
            foreach (var window in windows) window.profileClearFailed = true;
        }
        try { await services.Favicons.ClearCacheAsync(); }
        catch (Exception exception) { failures.Add("Favicon cache could not be cleared. " + exception.Message); }
        services.Downloads.ClearRecords();
        protection.Stats.ForgetSites();
        // Starts empty so a failed listing simply skips the retained-session deletions below.
        IReadOnlyList<string> sessions = Array.Empty<string>();
        try { sessions = sessionFactory.ListRetainedSessionIds(); }
        catch (Exception exception) { failures.Add("Older browsing profiles could not be inspected. " + exception.Message); }
        foreach (string id in sessions)
        {
            try { await sessionFactory.DeleteRetainedSessionAsync(id); }
            catch (Exception exception) { failures.Add(exception.Message); }
        }
        // A session still owned by a closed window, or by no tab of its window, has not been
        // released, so the clear is reported as incomplete.
        if (allWindows.Any(window => window.ownedSessions.Any(session => window.closed ||
            !window.tabs.Any(tab => tab.Session == session))))
        {
            failures.Add("A previously closed tab has not finished releasing its browser. Retry after it closes.");
        }

        // Only the first failure is shown; with three failures only failures[0] is appended.
        string message = failures.Count == 0
            ? "Browsing data cleared. Previous tabs were closed; settings, Favourites, bookmarks, notes and saved logins were kept."
            : "Some data could not be removed. Retry failed tabs with Burn Data, then run Clear browsing data again. " + failures[0];
        settingsPageNotice = message;
        // After a failed profile reset this window opens a plain replacement tab and shows the
        // retry hint; otherwise it opens the settings page at its #shield section.
        if (profileClearFailed)
        {
            AddTab(null, true, true, allowDuringPurge: true);
            LorrolixMessageBox.Show(this, message + "\n\nUse Menu → Retry clearing browsing data after Chromium releases the files.",
                "Lorrolix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else
            AddTab(settingsAddress + "#shield", true, false, allowDuringPurge: true);
        // Only windows that are still empty get a replacement page.
        foreach (var window in windows.Where(window => window != this && window.tabs.Count == 0))
            window.AddTab(null, true, profileClearFailed, allowDuringPurge: true);
        // With closeAfterPurge set, closing is queued instead of done inline so the return value
        // still reaches the caller.
        SaveSessionSnapshot(false);
        if (closeAfterPurge) QueueUi(Close, DispatcherPriority.Normal);
        return message;
    }

    private async Task RetryProfileClearAsync()
    {
        // Runs only after a failed profile reset, with an active tab to act for and no clear or
        // burn in progress.
        if (!profileClearFailed || activeTab == null || clearingBrowsingData || HasBurningTabs) return;
        // BeginBrowsingPurge and FinishBrowsingPurge always run as a pair, with the finish in
        // finally.
        application.BeginBrowsingPurge();
        try { await ClearBrowsingDataAsync(activeTab); }
        catch (Exception exception)
        {
            CrashLog.Write("Browsing profile clear retry failed", exception);
            LorrolixMessageBox.Show(this, "Clearing could not finish. " + exception.Message, "Lorrolix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { application.FinishBrowsingPurge(); }
    }

    private void StartHibernationTimer()
    {
        // The flag makes the subscriptions happen once; Closed removes them through
        // StopHibernationTracking.
        if (hibernationTrackingStarted) return;
        hibernationTrackingStarted = true;
        hibernationTimer.Tick += HibernateTimerTick;
        settings.Changed += RefreshHibernationSchedule;
        Closed += StopHibernationTracking;
        RefreshHibernationSchedule();
    }

    // Each tick also runs the sweep, which alone enforces the tab memory limit.
    private async void HibernateTimerTick(object? sender, EventArgs e) { await HibernateInactiveTabsAsync(); await EnforceMemoryLimitsAsync(); }

    // Stop the sweep outright while the user never hibernates.
    private void RefreshHibernationSchedule()
    {
        // Calls from another thread are re-queued on the dispatcher. The timer stops once the
        // window has closed or sleep sweeps are off, and Start is skipped when it is already
        // running.
        if (!Dispatcher.CheckAccess()) { QueueUi(RefreshHibernationSchedule, DispatcherPriority.Normal); return; }
        if (closed || !SleepSweepEnabled) hibernationTimer.Stop();
        else if (!hibernationTimer.IsEnabled) hibernationTimer.Start();
    }
}
