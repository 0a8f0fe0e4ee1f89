using CefSharp;
using CefSharp.ModelBinding;
using CefSharp.Wpf.HwndHost;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using static Lorrolix.Shell.NativeRenderer;
using Clipboard = System.Windows.Clipboard;

#nullable enable

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    /// <summary>
    /// Runs one agent step and returns the message for the agent with the tab the next step should
    /// use. The step is checked against the permission level and confirmed with the person if
    /// needed before anything touches the page.
    /// </summary>
    private async Task<(string message, BrowserTab? tab)> RunHuntingStep(BrowserTab? source, HuntingItem[] items, HuntingStep step, CancellationToken token, string startedHost, BrowserTab tab, HuntingView view)
    {
        if (source == null && step.Action is not ("open" or "newtab" or "search"))
            return ("no page is open yet: use open, newtab or search first", (BrowserTab?)null);
        var item = step.Action is "click" or "type" or "submit"
            ? items.FirstOrDefault(value => value.Id == step.Id) : null;
        if (step.Action is "click" or "type" or "submit" && item == null)
            return ("there is no element with that id", source);

        var host = source != null && Uri.TryCreate(source.Browser.Address, UriKind.Absolute, out var location) ? location.Host : "";
        var where = item is { Label.Length: > 0 } ? "“" + item.Label + "”" : "this control";
        // The permission kinds this step needs. Newtab and search count as open, and play counts
        // as click. Later checks add submit, risky and leave.
        var kinds = new List<string> { step.Action == "newtab" || step.Action == "search" ? "open"
            : step.Action == "play" ? "click" : step.Action };
        Uri? target = null;
        if (step.Action is "open" or "newtab")
        {
            // Addresses with a user name or password part are refused along with every scheme
            // other than http and https.
            if (!Uri.TryCreate(step.Url, UriKind.Absolute, out target) || target.Scheme is not ("https" or "http")
                || target.UserInfo.Length > 0)
                return ("only http and https addresses can be opened", source);
        }
        else if (step.Action == "search")
        {
            var words = step.Text.Trim();
            if (words.Length == 0 || words.Length > 400)
                return ("search needs the words in text", source);
            if (!Uri.TryCreate((settings.Current.SearchEndpoint ?? NavigationRouter.DefaultSearchTemplate)
                    .Replace("{query}", Uri.EscapeDataString(words), StringComparison.Ordinal),
                    UriKind.Absolute, out target))
                return ("the search engine address is not valid", source);
        }
        else if (item is { Tag: "a", Href.Length: > 0 } && step.Action == "click")
        {
            // A javascript: link is clicked like any control, with no target, so it is never
            // counted as leaving the site. Any other non-web scheme is refused.
            if (Uri.TryCreate(item.Href, UriKind.Absolute, out target) && target.Scheme is "https" or "http")
                kinds.Add("open");
            else if (!item.Href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                return ("that link cannot be opened", source);
            else target = null;
        }
        if (step.Action == "click" && (item?.Type is "submit" or "image") && item.InForm)
            kinds.Add("submit");
        if (item != null && step.Action != "type" && HuntingPermissions.LooksRisky(item.Label))
            kinds.Add("risky");
        // This is refused at every level, before any permission is looked up.
        if (step.Action == "type" && item?.Type is "password" or "file" or "hidden")
            return ("refused: Lorrolix never lets an agent fill passwords or files", source);
        // With no page open, the host where the hunt started stands in for the current site.
        var current = host.Length > 0 ? host : startedHost;
        // Search is never counted as leaving, even when the search engine is on another host.
        bool goesAway = target != null && step.Action != "search" && current.Length > 0
            && !SameHuntingSite(target.Host, current);
        if (goesAway) kinds.Add("leave");
        // Carrying query data to another site is confirmed at every level except trust, even when
        // leave itself is allowed.
        bool confirmForQueries = goesAway && target!.Query.Length > 0
            && Hunting.Level != "trust";
        bool mustAsk = kinds.Any(kind => Hunting.Permissions[kind] == "ask") || confirmForQueries;

        var decisions = kinds.Select(kind => Hunting.Permissions[kind]).ToArray();
        // A "never" outranks any "ask". Only the first blocked kind, in list order, is named to
        // the person.
        if (decisions.Contains("never"))
        {
            string blocked = kinds.First(kind => Hunting.Permissions[kind] == "never");
            string what = blocked switch { "open" => "Opening links", "type" => "Typing into fields",
                "scroll" => "Scrolling", "submit" => "Sending forms", "read" => "Reading the page",
                "click" => "Clicking", "leave" => "Opening other websites", _ => "Buying, sending, deleting or signing out" };
            string level = Hunting.Level switch { "navigate" => "Navigate", "assist" => "Assist",
                "delegate" => "Delegate", "trust" => "No asking", _ => "your own mix" };
            SendHuntingStep(tab, view, what + " is off at your level (" + level + "), so Lorrolix stopped here. Change it in Settings → AI Hunting → How much it can do.");
            return ("refused by Lorrolix, not by the site: " + what.ToLowerInvariant()
                + " is off at the person's AI Hunting level (" + level + "). Stop and tell them that plainly; they can allow it in Settings → AI Hunting → How much it can do.", source);
        }

        if (mustAsk)
        {
            string what = step.Action switch {
                "scroll" => "Scroll the page on " + host + "?",
                "type" => "Type “" + (step.Text.Length > 160 ? step.Text[..160] + "…" : step.Text) + "” into " + where + " on " + host + "?",
                "submit" => "Send the form with " + where + " on " + host + "?",
                "search" => "Search for “" + (step.Text.Length > 160 ? step.Text[..160] + "…" : step.Text) + "”?",
                "newtab" or "open" => "Open " + target!.GetLeftPart(UriPartial.Path) + (step.Action == "newtab" ? " in a new tab" : "")
                    + (target!.Query.Length > 0 ? " (with extra data in the address: " + (target.Query.Length > 120 ? target.Query[..120] + "…" : target.Query) + ")" : "") + "?",
                "play" => (step.Text == "pause" ? "Pause" : "Play") + " the video on " + host + "?",
                _ => "Click " + where + " on " + host + (goesAway ? ", which opens " + target!.Host : "") + "?" };
            if (!await AskHuntingConfirmationAsync(tab, view, what, token))
                return ("refused by the person", source);
            // Waiting for the person can take a while. If the tab closed or moved to another host
            // in the meantime, acting now would hit a different page.
            if (source != null && (!tabs.Contains(source) || !Uri.TryCreate(source.Browser.Address, UriKind.Absolute, out var now) || now.Host != host))
                return ("the page changed while waiting, look again", source);
        }
        // The live runner carries the allowed step out on the elements the page reading marked.
        return await DoHuntingStepAsync(tab, view, source, step, items, startedHost, token);
#if HUNTING_STEP_OWN_ACTIONS // acts on a window.__lorrolixHunt list that nothing fills; DoHuntingStepAsync (MainWindow.HuntingAgentAndInspector.cs) acts instead

        // Only open, newtab and search get this far without a page, and each of them set target.
        // Open with no page therefore becomes a new tab.
        if (step.Action == "newtab" || source == null)
        {
            var opened = AddTab(target!.AbsoluteUri, false, false, null, false, false, false, false, false, null);
            return opened == null ? ("the tab could not be opened", source) : ("opened in a new tab", opened);
        }
        else if (step.Action is "open" or "search")
        {
            Navigate(source, target!.AbsoluteUri);
            return ("opened", source);
        }
        else if (step.Action == "scroll")
        {
            // Scrolls 85% of the viewport height, so a 1000 px window moves 850 px and keeps some
            // overlap.
            await source.Browser.LorrolixEvaluateAsync(
                "scrollBy({ top: innerHeight * .85 * " + (step.Direction == "up" ? "-1" : "1") + ", behavior: 'smooth' })",
                TimeSpan.FromSeconds(4));
            return ("scrolled", source);
        }
        else if (step.Action == "play")
        {
            // Picks the largest video by on-screen area and falls back to the first audio element.
            var guide = "const m = [...document.querySelectorAll('video')].sort((a, b) => b.clientWidth * b.clientHeight - a.clientWidth * a.clientHeight)[0]"
                + " || document.querySelector('audio'); if (!m) return 'there is no video on this page; click its play button instead'; ";
            var playback = step.Text == "pause"
                ? "m.pause(); return 'paused';"
                : "m.scrollIntoView({ block: 'center' }); return m.play().then(() => 'playing', e => 'it did not start ("
                    + "' + e.name + '); click its play button instead');";
            var response = await LorrolixEvaluatePromiseAsync(source.Browser, guide + playback, TimeSpan.FromSeconds(6));
            return ((response is { Success: true } ? response.Result as string : null) ?? "it did not start; click its play button instead", source);
        }

        // The element at this id must still be connected and match the recorded tag, type and href
        // (first 300 characters). Otherwise the page was rebuilt and the id points elsewhere.
        string guard = "const e = (window.__lorrolixHunt || [])[" + step.Id + "]; if (!e || !e.isConnected || e.tagName.toLowerCase() !== "
            + JsonSerializer.Serialize(item!.Tag) + " || (e.type || '').toLowerCase() !== " + JsonSerializer.Serialize(item.Type)
            + (item.Href.Length > 0 ? " || e.href.slice(0, 300) !== " + JsonSerializer.Serialize(item.Href) : "")
            + ") return 'the page changed, look again'; if (e.disabled) return 'it is switched off'; e.scrollIntoView({ block: 'center' }); ";
        // A second refusal on the page side catches card, one-time-code and password fields that
        // the recorded type alone would miss. The value goes through the prototype's setter, and
        // then input and change fire so page scripts see the edit.
        string command = step.Action switch {
            "type" => HuntingTypeRefusal
                + " const v = " + JsonSerializer.Serialize(step.Text) + "; e.focus();"
                + " if (e.isContentEditable) { document.execCommand('selectAll'); document.execCommand('insertText', false, v); }"
                + " else if (e.tagName === 'SELECT') { const o = [...e.options].find(o => o.text.trim() === v || o.value === v); if (!o) return 'there is no such choice'; e.value = o.value; }"
                + " else if (e.type === 'checkbox' || e.type === 'radio') return 'click it instead';"
                + " else { const set = Object.getOwnPropertyDescriptor(Object.getPrototypeOf(e), 'value'); if (set && set.set) set.set.call(e, v); else e.value = v; }"
                + " e.dispatchEvent(new Event('input', { bubbles: true })); e.dispatchEvent(new Event('change', { bubbles: true })); return 'typed';",
            "submit" => "const f = e.form || e.closest('form'); if (!f) return 'it is not part of a form'; if (f.requestSubmit) f.requestSubmit(e.type === 'submit' ? e : undefined); else f.submit(); return 'sent';",
            _ => "e.click(); return 'clicked';" };
        // A click not classed as submit may not send a form through its submit button, which keeps
        // the submit permission from being bypassed.
        if (step.Action == "click" && !kinds.Contains("submit"))
            command = "if (e.tagName === 'BUTTON' && e.form && (e.type === 'submit')) return 'use submit for this'; " + command;

        var result = await source.Browser.LorrolixEvaluateAsync("(() => { " + guard + command + " })()", TimeSpan.FromSeconds(6));
        return ((result is { Success: true } ? result.Result as string : null) ?? "it did not work", source);
#endif
    }

    /// <summary>
    /// Puts idle background tabs to sleep, or recently used ones whose heap is over the limit. The
    /// running flag keeps sweeps from overlapping.
    /// </summary>
    private async Task EnforceMemoryLimitsAsync()
    {
        if (closed || sleepSweepRunning || clearingBrowsingData || !SleepSweepEnabled) return;
        sleepSweepRunning = true;
        try
        {
            // Awaits below let tabs change, so the sweep walks a copy.
            var snapshot = tabs.ToArray();
            for (int index = 0; index < snapshot.Length; index++)
            {
                var tab = snapshot[index];
                // SleepSweepEnabled is re-checked for every tab: a sweep that had started before
                // Local Sleep was turned off must not still put running tabs to sleep.
                if (closed || clearingBrowsingData || !SleepSweepEnabled) break;
                // The visible tab, either presented split half, and dormant, closing, burning,
                // transferring, pinned, kept-awake, floating or private tabs stay untouched.
                if (tab == activeTab || (IsSplitTab(tab) && IsTabPresented(tab))
                    || tab.IsDormant || tab.BrowserClosing || tab.IsBurning || tab.IsTransferring
                    || tab.BurnError != null || tab.IsPinned || tab.KeepAwake || tab.IsFloatingMedia
                    || tab.IsPrivate || tab.Activity == null || tab.Browser.IsDisposed
                    || !tab.Browser.IsBrowserInitialized) continue;
                // A recently activated tab gets a grace period before it can be put to sleep.
                if (DateTime.UtcNow - tab.LastActivatedUtc < MemoryLimitIdle) continue;
                var pressure = false;
                // A tab that is not idle long enough sleeps only under memory pressure. A limit of
                // zero or less turns that path off.
                if (!IdleLongEnough(tab.LastActivatedUtc))
                {
                    int limit = settings.Current.TabMemoryLimitMb;
                    if (limit <= 0) continue;
                    long? heap = await MeasureTabHeapAsync(tab);
                    // The long cast avoids int overflow. For example, 2048 MB is 2,147,483,648
                    // bytes, which is one past int.MaxValue.
                    if (heap == null || heap <= (long)limit * 1024 * 1024) continue;
                    pressure = true;
                }
                // State captured before the await. It is compared afterwards to spot a tab that
                // was used, moved or shown meanwhile.
                var browser = tab.Browser;
                var activity = tab.Activity!;
                var address = tab.Address;
                var seenAt = tab.LastActivatedUtc;
                var epoch = tab.ActivationEpoch;
                int? presentationVersion = (browser as TabWebBrowser)?.Presentation.Version;
                var probe = await activity.ProbeAsync();
                if (!probe.CanSleep || closed || clearingBrowsingData || !tabs.Contains(tab) || tab == activeTab
                    || (IsSplitTab(tab) && IsTabPresented(tab))
                    || tab.IsBurning || tab.IsTransferring || tab.IsDormant || tab.BrowserClosing || tab.BurnError != null
                    || tab.LastActivatedUtc != seenAt || tab.ActivationEpoch != epoch
                    || (browser as TabWebBrowser)?.Presentation.Version != presentationVersion
                    || !SleepSweepEnabled) continue;
                // Uses the time captured before the probe, which the check above proved unchanged.
                if (!pressure && !IdleLongEnough(seenAt)) continue;
                if (tab.IsPinned || tab.KeepAwake || tab.IsFloatingMedia
                    || tab.Browser != browser || tab.Address != address || tab.Activity != activity
                    || !activity.IsReady || browser.IsLoading || activity.HasActiveDownloads || activity.HasAudioOrMediaActivity) continue;
                // A failed release is logged for this tab only, and the sweep goes on.
                activity.TryCommitSleep(probe, () => { try { tab.ScrollX = probe.ScrollX; tab.ScrollY = probe.ScrollY; tab.RestoreScroll = true; tab.IsDormant = true; DisposeTabBrowser(tab); } catch (InvalidOperationException ex) { Trace.TraceWarning("Tab sleep was skipped before the page could be released: {0}", ex.Message); } });
            }
        }
        catch (Exception ex)
        {
            // Any other error ends the whole sweep. The remaining tabs wait for the next run.
            Trace.TraceWarning("Tab sleep sweep skipped: {0}", ex.Message);
        }
        finally { sleepSweepRunning = false; }
    }
}
