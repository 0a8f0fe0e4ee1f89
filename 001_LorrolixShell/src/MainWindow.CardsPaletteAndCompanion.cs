/*
 * Fills saved payment cards into the current page, drives the command palette and library windows,
 * places the cave companion, and plans freezing of covered pages. A card payment passes through
 * several checks, a vault unlock, a card picker and then a fill script, first on the main page and
 * then, after the user agrees, in matching payment frames. The tab, its permission and its origin
 * are checked again after each dialog. One companion is shared by all windows through companion
 * and companionHome, and only the window named in companionHome places or closes it. Covered-page
 * checks come from a repeating timer, a one-shot follow-up timer, and window events from
 * InputWatch, which are merged into a single queued check.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Media;
using CefSharp;
using CefSharp.Wpf.HwndHost;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// Reads the stored origins as a JSON array. A missing file, a read error or bad JSON gives an
    /// empty array, and so does a file that holds JSON null, through the ?? fallback.
    /// </summary>
    private static string[] NeverOffers()
    {
        try
        {
            return File.Exists(NeverFile)
                ? System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(NeverFile)) ?? []
                : [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                                      System.Text.Json.JsonException) { return []; }
    }
    /// <summary>
    /// Reads the list again, adds the origin and writes it back. Distinct keeps an origin that was
    /// already stored at its old place, so it is not moved to the end. TakeLast(200) drops the
    /// oldest entries, so a full list of 200 plus a new origin loses its first entry. A failed
    /// write is ignored.
    /// </summary>
    private static void KeepNever(string origin)
    {
        try
        {
            File.WriteAllText(NeverFile, System.Text.Json.JsonSerializer.Serialize(
                NeverOffers().Append(origin).Distinct().TakeLast(200).ToArray()));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private async void PayWithCard(BrowserTab tab)
    {
        var browser = tab.Browser;
        // cardWindowOpen stops a second payment flow from starting while the unlock or picker
        // dialog is still up.
        if (cardWindowOpen || activeTab != tab || !CanUseCards(tab, browser)) return;
        CloseAllPopups();
        if (!Cards.Exists) { OpenSettingsTab("payments"); return; }
        // The origin is taken before the modal unlock dialog, so the code can later tell whether
        // the page navigated while the user was typing.
        var origin = CardOrigin(browser!.Address);
        cardWindowOpen = true;
        // The finally clears cardWindowOpen on every path, including early returns. Exceptions of
        // other types still escape this async void method.
        try
        {
            using var open = VaultUnlockWindow.Open(this, Cards, "To pay on " + new Uri(origin).Host + ".");
            // The vault can open after the user has switched tabs or navigated. In that case the
            // card is not used.
            if (open is null || !CanUseCards(tab, browser) || activeTab != tab ||
                CardOrigin(browser!.Address) != origin) return;
            if (open.Cards.Count == 0)
            {
                ShowPlayerNotice("Payment cards", "There are no cards in the vault yet.");
                return;
            }
            var picker = new CardPickWindow(this, open.Cards, new Uri(origin).Host);
            // A cancelled picker, or one that closes without a chosen card, ends the flow quietly.
            if (picker.ShowDialog() != true || picker.Picked is not { } card) return;
            await FillCardAsync(tab, browser, origin, card);
        }
        catch (Exception problem) when (problem is IOException or InvalidOperationException
            or UnauthorizedAccessException)
        {
            ShowPlayerNotice("Payment cards", problem.Message);
        }
        finally { cardWindowOpen = false; }
    }

    private async Task FillCardAsync(BrowserTab tab, ChromiumWebBrowser browser,
        string origin, SavedCard card)
    {
        // This is checked again because awaiting the caller's dialogs lets the page change.
        if (!CanUseCards(tab, browser) || CardOrigin(browser.Address) != origin) return;

        // Same page: fill right here.
        var fill = CardPageScripts.Fill(origin, card);
        // The script is given two seconds. Only a reply that converts to a positive integer counts
        // as filled. A failure, a null result or zero falls through to the search for payment
        // frames.
        var reply = await NativeRenderer.LorrolixEvaluateAsync(
            browser, fill, TimeSpan.FromSeconds(2));
        if (reply.Success && reply.Result is not null &&
            Convert.ToInt32(reply.Result) > 0)
        {
            browser.Focus();
            return;
        }

        // Nothing on this page: the fields may be in a payment frame. Asking is
        // the right gate, this being a card.
        var frames = new List<IFrame>();
        var wanted = browser.GetBrowser();
        // A frame is kept only if it is valid, not the main frame, served over https, and its host
        // equals a paymentFrames entry or ends with "." plus that entry. So pay.checkout.example
        // matches checkout.example, but mycheckout.example does not. Rejected frames are disposed
        // of at once, and kept ones in the finally below.
        foreach (var frameId in wanted.GetFrameIdentifiers())
        {
            var frame = wanted.GetFrameByIdentifier(frameId);
            if (frame is not null && frame.IsValid && !frame.IsMain &&
                Uri.TryCreate(frame.Url, UriKind.Absolute, out var u) &&
                u.Scheme == Uri.UriSchemeHttps &&
                paymentFrames.Any(host => u.IdnHost == host || u.IdnHost.EndsWith("." + host, StringComparison.Ordinal)))
                frames.Add(frame);
            else frame?.Dispose();
        }
        try
        {
            if (frames.Count == 0)
            {
                ShowPlayerNotice("Payment cards", "No card fields were found on this page.");
                return;
            }
            var where = string.Join(", ", frames.Select(frame => new Uri(frame.Url).Host).Distinct());
            if (LorrolixMessageBox.Show(this,
                "The card fields belong to " + where + ", inside " + new Uri(origin).Host +
                ".\n\nFill your card in there?", "Payment cards",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The confirmation box is modal, so the page is checked again before any frame gets
            // the card.
            if (!CanUseCards(tab, browser) || CardOrigin(browser.Address) != origin) return;
            foreach (var frame in frames)
            {
                // Each frame is filled with its own origin (scheme, host and port from
                // GetLeftPart), not the top page's. ExecuteJavaScriptAsync returns no count, so
                // success is not checked here.
                if (frame.IsValid &&
                    Uri.TryCreate(frame.Url, UriKind.Absolute, out var at))
                    frame.ExecuteJavaScriptAsync(CardPageScripts.Fill(
                        at.GetLeftPart(UriPartial.Authority), card), "about:blank");
            }
            browser.Focus();
        }
        finally
        {
            foreach (var frame in frames) frame.Dispose();
        }
    }

    /// <summary>
    /// Palette and library tools are off once the window is closed or while browsing data is being
    /// cleared, in this window or in the application.
    /// </summary>
    private bool CanUseFinishingTools =>
        !closed && !clearingBrowsingData && !application.IsClearingBrowsingData;
    /// <summary>
    /// Searching the profile's library also needs a window that is not private and an active tab
    /// that is not private.
    /// </summary>
    private bool CanSearchProfileLibrary =>
        CanUseFinishingTools && !IsPrivateWindow && activeTab?.IsPrivate != true;

    internal void OpenCommandPalette()
    {
        if (!CanUseFinishingTools) return;
        // A palette that is already visible is brought forward instead of a second one being
        // built.
        if (commandPaletteWindow is { IsVisible: true })
        {
            commandPaletteWindow.Activate();
            return;
        }
        CloseAllPopups();
        MakeCommandPalette().Show();
    }

    /// <summary>
    /// Text counts as a question if it ends in '?', or if it has at least two words and the first,
    /// in any case, is one of the listed words. So "summarize this page" counts, but a lone "how"
    /// does not.
    /// </summary>
    private static bool PaletteQuestion(string text)
    {
        if (text.EndsWith('?')) return true;
        var first = text.Split(' ', 2)[0].ToLowerInvariant();
        return text.Contains(' ') && first is "who" or "why" or "how" or "can" or "are" or
            "what" or "when" or "does" or "where" or "which" or "write" or "is" or "should" or
            "explain" or "summarise" or "summarize";
    }

    /// <summary>
    /// Unknown ids fall back to MenuGlyph. The result is null if the resource is missing or is not
    /// a Geometry.
    /// </summary>
    private Geometry? PaletteGlyph(string id) => TryFindResource(id switch
    {
        "new" => "PlusGlyph", "reload" => "ReloadGlyph", "back" => "BackGlyph",
        "forward" => "ForwardGlyph", "downloads" => "DownloadGlyph",
        "reader" => "ReaderGlyph", "find" or "address" => "ZoomGlyph",
        "tabs" => "VerticalTabsGlyph",
        "settings" or "setup" or "automaticupdates" or "performance" => "SettingsGlyph",
        "hunting" => "HuntingGlyph", "calculator" => "CalculatorGlyph",
        "reopen" or "history" => "HistoryGlyph", "bookmarks" => "StarGlyph",
        "sitecontrols" => "KeyGlyph", "backup" or "library" or "reading" or
            "research" or "study" or "savearticle" or "workspaces" => "FolderGlyph",
        "notes" => "DockGlyph",
        _ => "MenuGlyph"
    }) as Geometry;

    /// <summary>
    /// The palette is always closed so that it reopens under the new privacy state. Library windows
    /// and note previews close only when library search is no longer allowed.
    /// </summary>
    internal void RefreshPalettePrivacy()
    {
        commandPaletteWindow?.Close();
        if (!CanSearchProfileLibrary)
        {
            unifiedLibraryWindow?.CloseForOwnerChange();
            // ToArray copies the list first, because closing a preview may remove it from
            // libraryNotePreviews.
            foreach (var note in libraryNotePreviews.ToArray()) note.Close();
        }
    }

    internal void DisposePaletteAndLibrary()
    {
        commandPaletteWindow?.CloseForOwnerChange();
        unifiedLibraryWindow?.CloseForOwnerChange();
        commandPaletteWindow = null;
        unifiedLibraryWindow = null;
        foreach (var note in libraryNotePreviews.ToArray()) note.Close();
        libraryNotePreviews.Clear();
    }

    internal bool CompanionVoice => settings.Current.CompanionVoice;
    /// <summary>
    /// The companion offers an agent only when AI hunting is on in settings, a hunting service is
    /// connected, and the profile does not turn hunting off.
    /// </summary>
    internal bool CompanionHasAgent =>
        settings.Current.AiHunting && Hunting.AnyConnected && !ProfileRules.IsOff("hunting");

    // Updated whenever the cave might have opened or closed: a window gained or
    // lost focus, was shown, minimised or restored, or the window moved away.
    private void UpdateCompanion()
    {
        // The handlers are attached once per window. Later calls only work out the placement.
        if (!companionWatched)
        {
            companionWatched = true;
            Activated += (_, _) => UpdateCompanion();
            StateChanged += (_, _) => Dispatcher.BeginInvoke(UpdateCompanion); // after IsVisible catches up
            LocationChanged += (_, _) => SettleCompanion();
            SizeChanged += (_, _) => { SettleCompanion(); Dispatcher.BeginInvoke(UpdateCompanion); };
            // If this window closes without handing the cave over, take it down.
            Closed += (_, _) =>
            {
                if (ReferenceEquals(companionHome, this)) { companion = null; companionHome = null; }
            };
        }

        var show = settings.Current.Companion && !IsPrivateWindow && !closed &&
                   IsVisible && !isFullscreen && pageFullscreenTab is null &&
                   WindowState != WindowState.Minimized;
        // The size and fur settings are joined into one key, so a change to either one rebuilds
        // the companion.
        var look = settings.Current.CompanionSize + settings.Current.CompanionFurs;
        if (ReferenceEquals(companionHome, this) && (!show || companionLook != look))
        {
            // The shared fields are cleared before Close, so anything run while closing no longer
            // sees this window as host.
            var gone = companion; companion = null; companionHome = null; gone?.Close();
        }
        // This window keeps a companion it already hosts, and another window that hosts the
        // companion and is active keeps it. In every other case the companion moves here.
        if (!show || ReferenceEquals(companionHome, this) || (companionHome?.IsActive ?? false))
            return;

        // The companion is taken from the window that hosted it before and recreated here with the
        // current look.
        companion?.Close();
        companionHome = this;
        companionLook = look;
        companion = new CaveCompanion(this, settings.Current.CompanionSize,
            int.TryParse(settings.Current.CompanionFurs, out var furs) ? furs : 0);
        companion.Show();
    }

    private void SettleCompanion()
    {
        // Only the hosting window moves the companion when it moves or resizes, so other windows'
        // events are ignored.
        if (ReferenceEquals(companionHome, this)) companion?.Settle();
    }

    // Whether any window's agent is being asked something, and whether one
    // waits on a confirmation.
    internal static (bool ambient, bool occupied) HuntingState()
    {
        // Every open main window is scanned. ambient is true if any hunting view has a question in
        // progress. occupied is true if any view's confirmation task has not finished.
        var ambient = false; var occupied = false;
        foreach (var window in System.Windows.Application.Current.Windows.OfType<MainWindow>())
            foreach (var view in window.huntingViews.Values)
            {
                ambient |= view.Asking is not null;
                occupied |= view.Confirm?.Task is { IsCompleted: false };
            }
        return (ambient, occupied);
    }

    // The cave shows the agent caught at work: the first Hunting tab, in any
    // window, where it is being asked something, otherwise a fresh one.
    internal void ShowWorkingHunt()
    {
        foreach (var window in System.Windows.Application.Current.Windows.OfType<MainWindow>())
            foreach (var (tab, view) in window.huntingViews)
                if (view.Asking is not null && window.tabs.Contains(tab))
                {
                    window.SelectTab(tab, false); window.Activate(); return;
                }
        OpenAiHunting();
    }

    internal void OpenCompanionSettings()
    {
        OpenSettingsTab("companion");
    }

    internal void SendCompanionHome()
    {
        // A failed save is logged, not shown, so the companion stays on.
        try { settings.Update("companion", false); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            CrashLog.Write("The companion could not be turned off", error);
        }
    }

    internal void OpenCompanionTask(CaveCompanion from)
    {
        if (closed || clearingBrowsingData) return;
        // With no agent available, the hunting page opens at its connect section instead of asking
        // for a task.
        if (!CompanionHasAgent) { OpenAiHunting("#connect"); return; }
        var dialog = new CompanionTaskWindow(this, AiHunting.NameOf(Hunting.Default));
        if (dialog.ShowDialog() != true || dialog.Task.Length == 0) return;
        from.TaskGiven();
        // The task is escaped into the fragment so spaces and symbols reach the hunting page
        // intact.
        OpenAiHunting("#ask=" + Uri.EscapeDataString(dialog.Task));
    }

    /// <summary>
    /// The file URI is rebuilt from the application's base folder on each read.
    /// </summary>
    private static string FactCheckPageAddress => new Uri(
        Path.Combine(AppContext.BaseDirectory, "Pages", "factcheck.html")).AbsoluteUri;
    private static string EnginesPageAddress => new Uri(
        Path.Combine(AppContext.BaseDirectory, "Pages", "engines.html")).AbsoluteUri;
    /// <summary>
    /// Returns whether the text reached the clipboard, so callers can react to a refusal.
    /// </summary>
    private bool CopyBrowserToolText(string text)
    {
        // Windows can refuse the clipboard for a moment; say so rather than threaten.
        try { System.Windows.Clipboard.SetText(text); ShowNotice("Copied", NoticeCopyGlyph); return true; }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            LorrolixMessageBox.Show(this, "The clipboard is busy. Try copying again.", "Lorrolix",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
    }

    // Pages hidden behind other windows are frozen once they have stayed
    // covered for a while; checks run every thirty seconds and whenever the
    // windows on screen change.
    private void StartCoveredFreeze()
    {
        // Does nothing when the feature is off or the timers already exist, so each window is
        // hooked up once.
        if (!CoveredFreezeEnabled || coveredTimer is not null) return;
        coveredTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        coveredTimer.Tick += (_, _) => CheckCoveredAndPlan();
        coveredTimer.Start();
        // One extra pass once the freeze delay has run out; CheckCoveredAndPlan
        // sets when. Queued checks coalesce.
        coveredFollowUp = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, Dispatcher);
        coveredFollowUp.Tick += (_, _) =>
        {
            coveredFollowUp.Stop();
            CheckCoveredAndPlan();
        };
        // The flag makes any burst of window events queue a single background check. It is cleared
        // just before the check runs, so an event during the check queues another one.
        void changed()
        {
            if (System.Threading.Interlocked.Exchange(ref coveredCheckQueued, 1) != 0) return;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                System.Threading.Interlocked.Exchange(ref coveredCheckQueued, 0);
                CheckCoveredAndPlan();
            });
        }
        // ForegroundChanged passes a window handle, which is ignored here.
        void foreground(nint _) => changed();
        InputWatch.WindowsChanged += changed;
        InputWatch.ForegroundChanged += foreground;
        InputWatch.Start();
        // Activating a window can uncover the right page without moving anything.
        Activated += (_, _) => ThawCovered();
        // A change of window state is checked again straight away.
        StateChanged += (_, _) => CheckCoveredAndPlan();
        // InputWatch events are unhooked on close, so its handlers stop calling into a closed
        // window.
        Closed += (_, _) =>
        {
            coveredTimer?.Stop();
            coveredFollowUp?.Stop();
            InputWatch.WindowsChanged -= changed;
            InputWatch.ForegroundChanged -= foreground;
        };
    }

    private void CheckCoveredAndPlan()
    {
        CheckCovered();
        if (closed || coveredFollowUp is null) return;
        var at = coveredSince;
        // When pages have been covered and none is frozen yet, the follow-up fires once the freeze
        // delay has passed, plus 200 ms. For example, a two-minute delay with pages covered for 90
        // seconds gives 30.2 seconds. If the delay has already passed, it retries in five seconds.
        // In every other case the follow-up is stopped.
        if (at is not null && coveredFrozen.Count == 0)
        {
            var wait = CoveredFreezeAfter - (DateTime.UtcNow - at.Value);
            coveredFollowUp.Interval = wait > TimeSpan.Zero
                ? wait + TimeSpan.FromMilliseconds(200) : TimeSpan.FromSeconds(5);
            coveredFollowUp.Stop();
            coveredFollowUp.Start();
        }
        else coveredFollowUp.Stop();
    }
}
