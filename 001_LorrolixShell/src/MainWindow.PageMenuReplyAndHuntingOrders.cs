/*
 * Nested helpers of the main window that carry page work across callbacks and threads. A page's
 * right-click model becomes a WPF menu, and the menu's close, queued back onto the window's
 * dispatcher, settles the Chromium callback with whatever item was clicked. A find request is
 * checked against the window's find epoch and the tab's navigation version before it reaches the
 * browser host, so outdated requests are dropped. AI Hunting orders from the page are dispatched
 * by action name, mostly to the shared hunting service, and most end by sending a status back to
 * the page's current view. A question's answer is streamed to the page in batched pieces.
 */
using System.Buffers.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{

    /// <summary>
    /// Hands a page's right-click menu back to Chromium through its callback.
    /// The callback is settled exactly once, with the chosen command or without one.
    /// </summary>
    private sealed class PageMenuReply
    {
        /// <summary>
        /// Starts false and is set on the first Settle, so any later call, such as a second close,
        /// does nothing.
        /// </summary>
        public bool settled;
        public System.Action<CefSharp.CefMenuCommand> continueWith;
        public System.Action cancel;
        public MainWindow owner;
        /// <summary>
        /// A command with a value continues the menu with that command. A null command cancels it.
        /// </summary>
        public void Settle(System.Nullable<CefSharp.CefMenuCommand> command)
        {
            if (settled) {
                return;
            }
            // Set before either callback runs, so a callback that throws or re-enters still cannot
            // cause a second settlement.
            settled = true;
            try {
                if (command.HasValue) {
                    continueWith.Invoke(command.GetValueOrDefault());
                }
                else {
                    cancel.Invoke();
                }
            }
            catch (System.Exception ex) {
                // Failures are logged and swallowed, so a broken callback does not escape into the
                // menu's close handling.
                CrashLog.Write("Page menu callback failed", ex, null);
            }
        }
    }

    /// <summary>
    /// Builds a WPF context menu from a page's right-click model and settles
    /// <see cref="PageMenuReply"/> with the chosen command once the menu closes.
    /// </summary>
    private sealed class PageMenuBuilder
    {
        /// <summary>
        /// Stays null unless a clickable item was chosen. Closing the menu without a click
        /// therefore passes null to Settle, which cancels.
        /// </summary>
        public System.Nullable<CefSharp.CefMenuCommand> picked;
        public System.Windows.Controls.ContextMenu menu;
        public MainWindow.PageMenuReply reply;
        /// <summary>
        /// Walks the entries in order and recurses into submenus, so nested models of any depth
        /// become nested MenuItems under the given parent.
        /// </summary>
        public void AddItems(System.Windows.Controls.ItemsControl parent, System.Collections.Generic.IReadOnlyList<MainWindow.PageMenuEntry> list)
        {
            foreach (MainWindow.PageMenuEntry entry in list) {
                if (entry.Type == CefSharp.MenuItemType.Separator) {
                    // Separators are added through the owner and get no label or command.
                    reply.owner.Separate(parent);
                    continue;
                }
                string label = MainWindow.PageMenuLabel(entry.Label);
                // An entry whose label PageMenuLabel reduces to an empty string is left out
                // entirely, including any children it has.
                if (label.Length == 0) {
                    continue;
                }
                System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem();
                item.Header = label;
                item.IsEnabled = entry.Enabled;
                item.Style = (System.Windows.Style)reply.owner.FindResource("AppMenuItemStyle");
                item.Icon = reply.owner.MenuIcon(MainWindow.PageMenuIcon(entry.Command, entry.Label));
                item.InputGestureText = MainWindow.PageMenuGesture(entry.Command);
                if (entry.Checked) {
                    // A checked entry shows the check mark in place of its command icon.
                    item.Icon = reply.owner.CheckMark();
                }
                if (entry.Type == CefSharp.MenuItemType.SubMenu) {
                    // Submenu items only open their children and get no click handler of their
                    // own.
                    AddItems(item, entry.Children);
                }
                else {
                    // Copied to a local so each handler captures its own entry's command rather
                    // than a shared loop value.
                    CefSharp.CefMenuCommand command = entry.Command;
                    item.Click += (object _, System.Windows.RoutedEventArgs _) =>
                    {
                        // The pick is recorded before the menu is closed, so the close path sees
                        // this command.
                        picked = command;
                        menu.IsOpen = false;
                    };
                }
                parent.Items.Add(item);
            }
        }
        public void OnClosed(object a, System.Windows.RoutedEventArgs b)
        {
            // The queued call reads picked when it runs, not when Closed fires, so a pick recorded
            // within the same dispatcher pass is still passed to Settle.
            reply.owner.Dispatcher.BeginInvoke(new System.Action(() => reply.Settle(picked)));
        }
    }

    /// <summary>
    /// One queued find-in-page call, carrying the epoch and navigation version that were current
    /// when it was made.
    /// </summary>
    private sealed class PageFindRequest
    {
        public MainWindow owner;
        public CefSharp.Wpf.HwndHost.ChromiumWebBrowser view;
        public long epoch;
        public System.Nullable<long> navigation;
        public bool reset;
        public MainWindow.PageFindHandler handler;
        public string query;
        public bool previous;
        public bool matchCase;
        public bool next;
        /// <summary>
        /// Every guard returns silently, so a request that has gone stale does nothing and leaves
        /// no trace.
        /// </summary>
        public void Run()
        {
            CefSharp.IBrowserHost host;
            if (owner.closed || view.IsDisposed) {
                return;
            }
            // A request whose epoch no longer equals the window's current find epoch has been
            // overtaken and is dropped. The value is read with Interlocked, so the read is atomic.
            if (System.Threading.Interlocked.Read(in owner.findEpoch) != epoch) {
                return;
            }
            TabWebBrowser tabBrowser = view as TabWebBrowser;
            bool stale;
            if (tabBrowser == null) {
                // A plain browser has no navigation version. Its request goes ahead only if none
                // was recorded, so a null navigation passes and any value is treated as stale.
                stale = navigation.HasValue;
            }
            else {
                // For a tab browser, any navigation since the request was made changes
                // NativeNavigationVersion, and the request is dropped.
                stale = tabBrowser.NativeNavigationVersion != navigation;
            }
            if (stale) {
                return;
            }
            host = view.GetBrowser()?.GetHost();
            if (host == null || host.IsDisposed) {
                return;
            }
            if (reset) {
                // Ends the earlier find before a new search begins; false keeps the current
                // selection.
                host.StopFinding(false);
            }
            // The handler is told the epoch and navigation first, so results raised by the
            // following Find can be matched to this request.
            handler.BeginRequest(epoch, navigation);
            // Find's second argument means forward, so a request for the previous match searches
            // backward. next continues an existing search rather than starting over.
            host.Find(query, !previous, matchCase, next);
        }
    }

    /// <summary>
    /// The AI Hunting panel on one page, and the conversation kept for it.
    /// </summary>
    private sealed class HuntingRequest
    {
        public string pageId;
        public System.Collections.Generic.List<HuntingTurn> turns;
        public MainWindow owner;
        public BrowserTab tab;
        public MainWindow.HuntingView view;
        public bool IsSamePage(BrowserTab item)
        {
            // A tab counts as the same page only if its session id still matches and hunting is
            // still allowed on it.
            return item.Session.SessionId == pageId && MainWindow.CanHuntOn(item);
        }
    }

    /// <summary>
    /// Reads one agent's answer, forwarding it to the page that asked in pieces,
    /// at most one every 60 milliseconds.
    /// </summary>
    private sealed class HuntingAnswer
    {
        public System.Threading.CancellationTokenSource cancel;
        public string title;
        public string text;
        public System.Text.StringBuilder pending;
        public bool wrote;
        public long last;
        public MainWindow.HuntingRequest request;
        /// <summary>
        /// Pieces are appended to pending, and pending is sent whenever at least 60 ms have passed
        /// since last. Text that arrives after the final send stays in pending when the loop ends.
        /// wrote records whether anything arrived at all.
        /// </summary>
        public async System.Threading.Tasks.Task StreamAsync(string agent, string useModel)
        {
            await foreach (string piece in MainWindow.Hunting.AskAsync(agent, request.turns, title, text, cancel.Token, AiHunting.ChatInstructions, useModel)) {
                // If the tab or view is no longer the current hunting target, the ask is cancelled
                // and nothing more is sent.
                if (!request.owner.IsHuntingCurrent(request.tab, request.view)) {
                    cancel.Cancel();
                    return;
                }
                pending.Append(piece);
                wrote = true;
                // Example: with last at 1000, a piece at 1040 is only buffered, and a piece at
                // 1065 sends both pieces together and resets last to 1065.
                if (System.Environment.TickCount64 - last >= 60L) {
                    request.owner.SendHuntingAnswer(request.tab, request.view, pending.ToString(), false, null);
                    pending.Clear();
                    last = System.Environment.TickCount64;
                }
            }
        }
    }

    /// <summary>
    /// Answers one AI Hunting order from the page, in the background.
    /// </summary>
    private sealed partial class HuntingOrder
    {
        public async void Run()
        {
            // Orders are ignored unless they come from the tab's current browser, the tab is not
            // burning, and the browser is still on the hunting page.
            if (!owner.IsCurrentBrowser(tab, browser) || tab.IsBurning || !MainWindow.IsHuntingPage(browser.Address)) {
                return;
            }
            if (action == "get") {
                // A get starts a fresh view for the new document. Any answer still being asked for
                // the old view is cancelled.
                if (owner.huntingViews.Remove(tab, out MainWindow.HuntingView old)) {
                    old.Asking?.Cancel();
                }
                owner.huntingViews[tab] = new MainWindow.HuntingView(documentId);
            }
            // Every other order must come from the document that owns the current view. Orders
            // from a replaced page document are dropped here.
            if (!owner.huntingViews.TryGetValue(tab, out MainWindow.HuntingView view) || view.DocumentId != documentId) {
                return;
            }
            // Private tabs and windows that are clearing browsing data get a message and no
            // further handling.
            if (tab.IsPrivate || owner.clearingBrowsingData) {
                owner.SendHunting(tab, view, "Open AI Hunting in a normal window.", "");
                return;
            }
            if (ProfileRules.IsOff("hunting")) {
                owner.SendHunting(tab, view, "AI Hunting is off in this profile.", "");
                return;
            }
            string error = null;
            try {
                switch (action) {
                case "get":
                    // The page first receives a status without an error, then the agents are
                    // refreshed. The final status at the end reports the refreshed state.
                    owner.SendHunting(tab, view, null, "");
                    await MainWindow.Hunting.RefreshAsync(System.Threading.CancellationToken.None);
                    break;
                case "refresh":
                    await MainWindow.Hunting.RefreshAsync(System.Threading.CancellationToken.None);
                    break;
                case "enable":
                    // Turning hunting on fails with a message shown on the page while no agent is
                    // connected. Turning it off is always accepted.
                    if (value == "true" && !MainWindow.Hunting.AnyConnected) {
                        throw new System.InvalidOperationException("Connect an agent first.");
                    }
                    owner.settings.Update("aiHunting", value == "true");
                    // Turning hunting on also removes "hunting" from the hidden toolbar items, so
                    // its button reappears.
                    if (value == "true" && owner.settings.Current.ToolbarHiddenItems.Contains("hunting")) {
                        owner.settings.Update("toolbarHiddenItems", owner.settings.Current.ToolbarHiddenItems.Where((string item) => item != "hunting").ToArray());
                    }
                    break;
                case "use":
                    MainWindow.Hunting.SetUsed(provider, value == "true");
                    // Dropping an agent may leave none connected, so the feature is turned off
                    // where that applies.
                    owner.TurnOffIfNothingConnected();
                    break;
                case "key.add":
                    await MainWindow.Hunting.AddKeyAsync(provider, value, System.Threading.CancellationToken.None);
                    break;
                case "key.remove":
                    MainWindow.Hunting.RemoveKey(provider);
                    owner.TurnOffIfNothingConnected();
                    break;
                case "address":
                    await MainWindow.Hunting.SetAddressAsync(provider, address, System.Threading.CancellationToken.None);
                    break;
                case "custom.add":
                    await MainWindow.Hunting.ConnectCustomAsync(address, value, model, System.Threading.CancellationToken.None);
                    break;
                case "custom.remove":
                    MainWindow.Hunting.RemoveCustom();
                    owner.TurnOffIfNothingConnected();
                    break;
                case "job":
                    MainWindow.Hunting.SetJob(provider, value);
                    break;
                case "set.save":
                    MainWindow.Hunting.SaveSet(value);
                    break;
                case "set.use":
                    MainWindow.Hunting.UseSet(value);
                    break;
                case "set.remove":
                    MainWindow.Hunting.RemoveSet(value);
                    break;
                case "models":
                    await MainWindow.Hunting.EnsureModelsAsync(provider, System.Threading.CancellationToken.None);
                    break;
                case "default":
                    MainWindow.Hunting.SetDefault(provider, value);
                    break;
                case "level":
                    MainWindow.Hunting.SetLevel(value);
                    break;
                case "permission":
                    MainWindow.Hunting.SetPermission(provider, value);
                    break;
                case "confirm":
                    // Only the confirmation the view is waiting on, identified by page, is
                    // resolved. The order returns without sending a status.
                    if (view.ConfirmId == page) {
                        view.Confirm?.TrySetResult(value == "true");
                    }
                    return;
                case "test":
                    // A test is skipped while an answer is already in progress for this view.
                    if (view.Asking != null) {
                        return;
                    }
                    // The token cancels itself after 60 seconds. The resulting
                    // OperationCanceledException is reported as having no answer within a minute.
                    using (System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(60L))) {
                        view.Asking = cancel;
                        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                        try {
                            try {
                                System.Text.StringBuilder answer = new System.Text.StringBuilder();
                                await foreach (string piece in MainWindow.Hunting.AskAsync(MainWindow.Hunting.Default, [new HuntingTurn("user", "Reply with only the word: ready")], null, null, cancel.Token, AiHunting.ChatInstructions, null)) {
                                    // Pieces stop being kept once 200 characters have collected,
                                    // but the stream is still read to its end.
                                    if (answer.Length < 200) {
                                        answer.Append(piece);
                                    }
                                }
                                owner.SendHuntingPayload(tab, view, new { documentId = view.DocumentId, kind = "test", text = answer.ToString().Trim(), seconds = watch.Elapsed.TotalSeconds });
                            }
                            catch (System.Exception ex) {
                                owner.SendHuntingPayload(tab, view, new { documentId = view.DocumentId, kind = "test", error = ex is System.OperationCanceledException ? "No answer within a minute." : ex.Message });
                            }
                        }
                        finally {
                            // Clears the in-progress marker whether the test succeeded or failed,
                            // so later tests and asks are not blocked.
                            view.Asking = null;
                        }
                    }
                    return;
                case "keypage":
                    // Key pages open in a new tab. A provider with no key page opens nothing.
                    if (provider == "altare") {
                        owner.AddTab("https://altare.gg/", true, false, null, false, false, false, false, false, null);
                    }
                    else {
                        string keyPage = AiHunting.KeyPage(provider);
                        if (keyPage != null) {
                            owner.AddTab(keyPage, true, false, null, false, false, false, false, false, null);
                        }
                    }
                    return;
                case "chats":
                    owner.SendHuntingChats(tab, view);
                    return;
                case "chat.open": {
                    HuntingChat chat = MainWindow.Chats.Find(page);
                    if (chat != null) {
                        owner.SendHuntingPayload(tab, view, new { documentId = view.DocumentId, kind = "chat", id = chat.Id, title = chat.Title, turns = chat.Turns });
                    }
                    return;
                }
                case "chat.save": {
                    // A null deserialization result becomes an empty turn list before saving.
                    HuntingChatTurn[] chatTurns = JsonSerializer.Deserialize<HuntingChatTurn[]>(data, MainWindow.BridgeJson) ?? System.Array.Empty<HuntingChatTurn>();
                    HuntingChat chat = MainWindow.Chats.Save(page, chatTurns);
                    owner.ShowHuntingChatsEverywhere();
                    // An unnamed chat is sent off for naming once its second stored turn is a
                    // non-empty assistant reply. The naming call is not awaited.
                    if (!chat.Named) {
                        HuntingChatTurn[] storedTurns = chat.Turns;
                        if (storedTurns != null && storedTurns.Length >= 2) {
                            HuntingChatTurn reply = storedTurns[1];
                            if (reply != null && reply.Role == "assistant" && !string.IsNullOrEmpty(reply.Text)) {
                                owner.NameHuntingChatAsync(chat);
                            }
                        }
                    }
                    return;
                }
                case "chat.rename":
                    MainWindow.Chats.Rename(page, value);
                    owner.ShowHuntingChatsEverywhere();
                    return;
                case "chat.delete":
                    MainWindow.Chats.Delete(page);
                    owner.ShowHuntingChatsEverywhere();
                    return;
                case "chat.clear":
                    // Clearing every chat requires a Yes in a warning box. Any other answer leaves
                    // the chats untouched.
                    if (LorrolixMessageBox.Show(owner, "Delete all AI Hunting chats in this profile? This cannot be undone.", "AI Hunting", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
                        MainWindow.Chats.Clear();
                        owner.ShowHuntingChatsEverywhere();
                    }
                    return;
                case "off":
                    owner.settings.Update("aiHunting", false);
                    // Turning hunting off also hides its toolbar button if it is not already
                    // hidden.
                    if (!owner.settings.Current.ToolbarHiddenItems.Contains("hunting")) {
                        owner.settings.Update("toolbarHiddenItems", owner.settings.Current.ToolbarHiddenItems.Append("hunting").ToArray());
                    }
                    break;
                case "settings":
                    owner.OpenSettingsTab("hunting");
                    break;
                case "close":
                    // Closing goes back if this is the active tab and can go back. Otherwise it
                    // closes the tab when others remain, and otherwise sends the last tab to its
                    // start address.
                    if (tab == owner.activeTab && browser.CanGoBack) {
                        await owner.NavigateBackAsync();
                    }
                    else if (owner.tabs.Count > 1) {
                        owner.CloseTab(tab);
                    }
                    else {
                        owner.Navigate(tab, owner.StartAddressFor(tab));
                    }
                    return;
                case "stop":
                    // Stops the current answer and any YouTube playback. No status is sent
                    // afterward.
                    view.Asking?.Cancel();
                    owner.StopYoutube();
                    return;
                case "ask":
                    view.Provider = provider;
                    // The chosen provider is stored on the view before asking, and the ask reports
                    // its own results, so this returns without a status.
                    await owner.AskHuntingAsync(tab, view, turns, page, act);
                    return;
                default:
                    return;
                }
            }
            catch (System.Exception ex) {
                // A cancellation is not treated as an error, so the page gets a status with no
                // error message. Other failures pass their message through.
                error = ex is System.OperationCanceledException ? null : ex.Message;
            }
            // Reached only by actions that break out of the switch. The action name is echoed so
            // the page can match the status to its order.
            owner.SendHunting(tab, view, error, action);
        }
    }
}
