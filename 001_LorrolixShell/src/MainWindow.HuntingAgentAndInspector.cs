using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CefSharp;
using CefSharp.Wpf.HwndHost;
using MessageBox = Lorrolix.Shell.LorrolixMessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    /// <summary>The page-side refusal of a typing step into a password, card-number or code field, on the element e.</summary>
    const string HuntingTypeRefusal = "if (/^(password|file|hidden)$/i.test(e.type || '') || /cc-|password|one-time/i.test(e.autocomplete || '') || /card.?number|cvv|cvc|iban|passport|ssn|\\bpin\\b|otp/i.test((e.name || '') + ' ' + (e.id || ''))) return 'refused: Lorrolix never lets an agent fill passwords, card numbers or codes';";

    /// <summary>
    /// The hunting agent's browser-using loop: read the page, ask the model whether to follow,
    /// do what it answered, repeat, and finally give the answer.
    /// </summary>
    async Task RunHuntingAgentAsync(BrowserTab tab, HuntingView view, string goal, BrowserTab? source, CancellationTokenSource cancel, string provider = "")
    {
        var token = cancel.Token;
        // The page is shown beside the agent only when the agent's tab is active and no split is
        // already in use.
        if (source is not null && ReferenceEquals(tab, activeTab) && splitLeft is null && CanUseWorkspaceTab(source))
        {
            ShowHuntingBeside(tab, source);
        }
        var started = source is null ? "" : new Uri(source.Browser.Address).Host;
        var history = new List<string>();
        var asked = false;
        for (var step = 0; step < 15; step++)
        {
            token.ThrowIfCancellationRequested();
            // Stops quietly when another hunting view has replaced this one or the feature was
            // switched off. Cancelling lets other work tied to this source end too.
            if (!IsHuntingCurrent(tab, view) || !settings.Current.AiHunting)
            {
                cancel.Cancel();
                return;
            }
            // Items are reset on every step, so ids from an earlier page are never matched against
            // a later one. With no page open, every id finds nothing.
            var items = Array.Empty<HuntingItem>();
            var prompt = new StringBuilder("Goal from the person: ").AppendLine(goal).AppendLine();
            if (history.Count > 0)
            {
                prompt.AppendLine("Steps so far:");
                prompt.AppendLine(string.Join('\n', history));
                prompt.AppendLine();
            }
            // Steps are shown 1-based, e.g. "Step 15 of 15", and only the last one tells the model
            // to finish with done.
            prompt.AppendLine("Step " + (step + 1) + " of " + 15 + "." + (step == 15 - 1 ? " This is the last one: use done." : ""));
            if (source is null)
            {
                prompt.AppendLine("No page is open yet.");
            }
            else
            {
                // The page may still be loading.
                for (var wait = 0; wait < 40 && tabs.Contains(source) && !CanHuntOn(source); wait++)
                {
                    await Task.Delay(250, token);
                }
                if (!tabs.Contains(source) || !CanHuntOn(source))
                {
                    throw new InvalidOperationException("The page was closed.");
                }
                // Waits up to a further 20 × 250 ms = 5 s while loading, then reads the page even
                // if loading has not finished.
                for (var wait = 0; wait < 20 && source.IsLoading; wait++)
                {
                    await Task.Delay(250, token);
                }
                if (source.Browser is TabWebBrowser { IsFrozen: true } frozenSource) frozenSource.SetFrozen(false);
                if (Hunting.Permissions["read"] == "never") throw new InvalidOperationException("Reading pages is set to Never.");
                // With "ask", the person is asked only once per run, even after the agent moves on
                // to other pages.
                if (Hunting.Permissions["read"] == "ask" && !asked)
                {
                    asked = true;
                    if (!await AskHuntingConfirmationAsync(tab, view, "Read “" + source.DisplayTitle + "”?", token))
                    {
                        SendHuntingAnswer(tab, view, "Stopped: the page was not read.", true, "");
                        return;
                    }
                }
                var look = await NativeRenderer.LorrolixEvaluateAsync(source.Browser, HuntingLook, TimeSpan.FromSeconds(6));
                // The reading script must return a JSON string with "text" and "items". Any
                // missing property makes GetProperty throw, ending the run with an exception.
                if (!look.Success || look.Result is not string json) throw new InvalidOperationException("The page could not be read.");
                using var document = JsonDocument.Parse(json);
                items = document.RootElement.GetProperty("items").EnumerateArray()
                    .Select(item => new HuntingItem(item.GetProperty("id").GetInt32(),
                        item.GetProperty("tag").GetString() ?? "", item.GetProperty("type").GetString() ?? "",
                        item.GetProperty("label").GetString() ?? "", item.GetProperty("href").GetString() ?? "",
                        item.GetProperty("inForm").GetBoolean())).ToArray();
                prompt.Append("<page url=\"").Append(source.Browser.Address).AppendLine("\">");
                prompt.AppendLine(document.RootElement.GetProperty("text").GetString());
                prompt.AppendLine("Elements:");
                foreach (var item in items)
                {
                    prompt.Append('[').Append(item.Id).Append("] ").Append(item.Tag)
                        .Append(item.Type.Length > 0 ? "/" + item.Type : "").Append(' ').Append(item.Label)
                        .AppendLine(item.Href.Length > 0 ? " -> " + item.Href : "");
                }
                prompt.AppendLine("</page>");
            }
            var reply = new StringBuilder();
            await foreach (var token2 in Hunting.AskAsync(provider, [new HuntingTurn("user", prompt.ToString())], cancellationToken: token, instructions: HuntingAgentInstructions))
            {
                reply.Append(token2);
                // The reply is capped: reading stops after more than 30,000 characters have
                // arrived. Leaving the await foreach disposes the stream.
                if (reply.Length > 30_000) break;
            }
            // A null step means no valid object or an unknown action. The full reply text is then
            // shown as the final answer, and the loop ends.
            var wanted = ReadHuntingStep(reply.ToString());
            if (wanted is null)
            {
                // The model simply stopped talking, which is its answer.
                SendHuntingAnswer(tab, view, reply.ToString().Trim(), true, "");
                return;
            }
            if (wanted.Action == "done")
            {
                SendHuntingAnswer(tab, view, "\n\n" + (wanted.Text.Length > 0 ? wanted.Text : wanted.Say), true, "");
                return;
            }
            if (wanted.Say.Length > 0) SendHuntingStep(tab, view, wanted.Say);
            // The step is checked against the level first; a newtab step's address is its element's link.
            var (trace, followed) = await RunHuntingStep(source, items, wanted.Action == "newtab" ? wanted with { Url = items.FirstOrDefault(item => item.Id == wanted.Id)?.Href ?? "" } : wanted, token, started, tab, view);
            // A step that lands on another tab makes that tab the page for later steps. The
            // starting host is taken from it only if the run began without a page.
            if (followed is not null && !ReferenceEquals(followed, source))
            {
                source = followed;
                if (started.Length == 0 && Uri.TryCreate(source.Address, UriKind.Absolute, out var sourceUri)) started = sourceUri.Host;
                if (ReferenceEquals(tab, activeTab) && CanUseWorkspaceTab(source)) ShowHuntingBeside(tab, source);
            }
            // The label is looked up in this step's items. An unknown id leaves the label empty.
            // Example: "- type Email = me@host: typed into “Email”".
            history.Add("- " + wanted.Action + (wanted.Action is "click" or "type" or "submit" ? " " + items.FirstOrDefault(item => item.Id == wanted.Id)?.Label : "") + (wanted.Action == "type" ? " = " + wanted.Text : "") + ": " + trace);
            await Task.Delay(900, token);
        }
        // Reached only when all 15 steps ran without a done step or an early return.
        SendHuntingAnswer(tab, view, "\n\nStopped after " + 15 + " steps.", true, "");
    }

    /// <summary>Shows the hunted page beside the agent, keeping the hunting panel open.</summary>
    void ShowHuntingBeside(BrowserTab tab, BrowserTab source)
    {
        try
        {
            // A dormant tab is woken before it is placed in the split. A failure here is only
            // logged, and the hunt continues.
            if (source.IsDormant) WakeTab(source);
            splitLeft = source;
            splitRight = tab;
            SelectTab(tab);
            RefreshWorkspaceViews();
        }
        catch (InvalidOperationException exception)
        {
            CrashLog.Write("AI Hunting split view", exception);
        }
    }

    /// <summary>Finds the step object in the model's reply, even when it adds prose around it.</summary>
    static HuntingStep? ReadHuntingStep(string reply)
    {
        // The step object is taken from the first '{' to the last '}', so prose before or after it
        // is ignored. For example, "Sure: {"action":"done"} Thanks" parses. Braces inside the
        // object stay part of it.
        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try
        {
            using var json = JsonDocument.Parse(reply[start..(end + 1)]);
            var root = json.RootElement;
            // Non-string or missing fields read as "". Strings are cut to the given length: action
            // 12, say 300, text 12000, url 2048, direction 8 characters.
            string Text(string name, int limit)
                => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                   ? (value.GetString() ?? "")[..Math.Min(limit, (value.GetString() ?? "").Length)] : "";
            var action = Text("action", 12);
            // Any action outside this list makes the whole reply count as a plain answer in the
            // caller.
            if (action is not ("click" or "type" or "open" or "play" or "done" or "submit" or "newtab" or "search" or "scroll"))
            {
                return null;
            }
            // An id that is missing, not a number, or outside int range becomes -1.
            return new HuntingStep(action, Text("say", 300),
                root.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt32(out var number) ? number : -1,
                Text("text", 12000), Text("url", 2048), Text("direction", 8));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Carries out one structured step and returns a one-line trace for the model plus, when it changed the page, which tab.</summary>
    async Task<(string, BrowserTab?)> DoHuntingStepAsync(BrowserTab tab, HuntingView view, BrowserTab? source, HuntingStep step, HuntingItem[] items, string startedHost, CancellationToken token)
    {
        switch (step.Action)
        {
            case "scroll":
            {
                if (source is null) return ("no page is open", null);
                // Any direction other than "up" scrolls down. The distance is 0.8 × 480 = 384
                // pixels.
                var direction = step.Direction == "up" ? -1 : 1;
                await NativeRenderer.LorrolixEvaluateAsync(source.Browser,
                    "window.scrollBy({ top: " + direction * (int)(innerHeightGuard() * 0.8) + ", behavior: 'smooth' });", TimeSpan.FromSeconds(3));
                int innerHeightGuard() => 480;
                return ("scrolled " + (direction > 0 ? "down" : "up"), null);
            }
            case "type":
            {
                if (source is null) return ("no page is open", null);
                var item = items.FirstOrDefault(candidate => candidate.Id == step.Id);
                // These input types take no typed text, so they are refused before any script
                // runs.
                if (item is null || item.Type is "hidden" or "checkbox" or "radio" or "file" or "submit" or "button")
                {
                    return ("no such text field [" + step.Id + "]", null);
                }
                // The element is found again by its data-lorrolix-hunt attribute equal to the step
                // id. The text goes through JsonSerializer so quotes and newlines form a valid
                // JavaScript string. Input and change events bubble so page listeners see the new
                // value.
                var script = "const e = document.querySelector('[data-lorrolix-hunt=\"" + step.Id + "\"]'); if (!e) return 'gone'; " + HuntingTypeRefusal + " e.focus(); e.value = " + JsonSerializer.Serialize(step.Text) + "; e.dispatchEvent(new Event('input', { bubbles: true })); e.dispatchEvent(new Event('change', { bubbles: true })); return 'typed';";
                var typed = await NativeRenderer.LorrolixEvaluateAsync(source.Browser, script, TimeSpan.FromSeconds(6));
                // A password, card-number or code field refuses in the page, as RunHuntingStep's first copy did, and says so.
                if (typed is { Success: true, Result: string refused } && refused.StartsWith("refused", StringComparison.Ordinal)) return (refused, null);
                return typed.Success ? ("typed into “" + item.Label + "”", null) : ("could not type there", null);
            }
            case "submit":
            {
                if (source is null) return ("no page is open", null);
                // Only the control the step names is used: a button is clicked, any other field
                // submits the form it belongs to. If it was replaced since reading, nothing happens.
                var item = items.FirstOrDefault(candidate => candidate.Id == step.Id);
                if (item is null) return ("no such element [" + step.Id + "]", null);
                // A button is clicked; any other field submits its form. requestSubmit is
                // preferred because it runs validation and the submit event, unlike submit(). The
                // script's own result string becomes the trace.
                var script = "const e = document.querySelector('[data-lorrolix-hunt=\"" + step.Id + "\"]'); if (!e) return 'gone'; if (e.matches('button,input[type=submit],input[type=image]')) { e.click(); return 'clicked ' + (e.innerText || e.value || 'button'); } const form = e.form || e.closest('form'); if (form) { (form.requestSubmit ? form.requestSubmit() : form.submit()); return 'submitted'; } return 'nothing';";
                var sent = await NativeRenderer.LorrolixEvaluateAsync(source.Browser, script, TimeSpan.FromSeconds(6));
                return sent.Success ? (sent.Result?.ToString() ?? "submitted", null) : ("could not submit", null);
            }
            case "click":
            case "newtab":
            {
                var item = items.FirstOrDefault(candidate => candidate.Id == step.Id);
                if (item is null) return ("no such element [" + step.Id + "]", null);
                // Links are followed by address rather than clicked, and only http, https and file
                // addresses are allowed.
                if (item.Href.Length > 0)
                {
                    if (!Uri.TryCreate(item.Href, UriKind.Absolute, out var target) || (target.Scheme != "http" && target.Scheme != "https" && target.Scheme != "file"))
                    {
                        return ("that link cannot be followed here", null);
                    }
                    var scope = GetNavigationScope(source, target.AbsoluteUri);
                    if (scope == BrowsingScope.External)
                    {
                        return ("that link leaves the site the person gave you", null);
                    }
                    // A new tab is used when the step asks for one, or when the scope is private
                    // and the agent tab's address is not https.
                    if (step.Action == "newtab" || (Uri.TryCreate(tab.Address, UriKind.Absolute, out var current) && scope == BrowsingScope.Private && current.Scheme != "https"))
                    {
                        var opened = OpenManagedTab(target.AbsoluteUri, link: true);
                        var label = item.Label;
                        await WaitOrAskAsync(tab, view, opened, label, token);
                        return opened is null ? ("could not open “" + label + "” in a new tab", null) : ("opened “" + label + "” in a new tab", opened);
                    }
                    Navigate(source, target.AbsoluteUri);
                    await WaitOrAskAsync(tab, view, source, item.Label, token);
                    return ("opened “" + item.Label + "”", source);
                }
                if (source is null) return ("no page is open", null);
                // Elements without a link are clicked in the page. The source tab is reported as
                // changed because the click may navigate.
                var script = "const e = document.querySelector('[data-lorrolix-hunt=\"" + step.Id + "\"]'); if (!e) return 'gone'; e.click(); return 'clicked';";
                var clicked = await NativeRenderer.LorrolixEvaluateAsync(source.Browser, script, TimeSpan.FromSeconds(6));
                await WaitOrAskAsync(tab, view, source, item.Label, token);
                return clicked.Success ? ("clicked “" + item.Label + "”", source) : ("could not click there", null);
            }
            case "open":
            {
                // Only text starting with "http" is tried. Anything else is parsed as "" and
                // refused.
                if (!Uri.TryCreate(step.Url.StartsWith("http") ? step.Url : "", UriKind.Absolute, out var target) || (target.Scheme != "http" && target.Scheme != "https"))
                {
                    return ("that address cannot be opened", null);
                }
                var address = target.AbsoluteUri;
                // Without a page, the agent tab is used if it can serve as a workspace tab,
                // otherwise the active tab, otherwise the agent tab.
                var origin = source ?? (tabs.Contains(tab) ? CanUseWorkspaceTab(tab) ? tab : activeTab ?? tab : tab);
                var scope = GetNavigationScope(origin, address);
                if (scope == BrowsingScope.External)
                {
                    return ("that address belongs to another site", null);
                }
                // A private-scope address reached from a non-https page opens in a new tab instead
                // of replacing the current one.
                if (scope == BrowsingScope.Private && Uri.TryCreate(origin.Browser.Address, UriKind.Absolute, out var currentAddress) && currentAddress.Scheme != "https")
                {
                    if (OpenManagedTab(address) is not { } opened) return ("could not open the link in a new tab", null);
                    await WaitForPageAsync(opened, token);
                    return ("opened the link in a new tab", opened);
                }
                Navigate(origin, address);
                await WaitForPageAsync(origin, token);
                return ("opened " + address, origin);
            }
            case "search":
            {
                // Search through the user's own engine: load the results page so the agent then
                // reads it as an ordinary web page with everything on it.
                if (step.Text.Length == 0) return ("no search words given", null);
                // If a new tab cannot be opened, the search falls back to the agent tab.
                var destination = RequestNewWorkspaceTab ? OpenManagedTab("about:blank") ?? tab : tab;
                VisitSearch(destination, step.Text);
                await WaitForPageAsync(destination, token);
                return ("searched for “" + step.Text + "”", destination);
            }
            case "play":
            {
                if (!settings.Current.LorrolixTube) return ("YouTube is turned off", null);
                // The host must end in "youtube.com", compared without case.
                if (!Uri.TryCreate(step.Url, UriKind.Absolute, out var target)
                    || !target.Host.EndsWith("youtube.com", StringComparison.OrdinalIgnoreCase))
                {
                    return ("that video is not on YouTube", null);
                }
                // One video at a time: playing another cancels what was running.
                StopYoutube();
                youtubeCancel = new CancellationTokenSource();
                try
                {
                    hunterPlayer = new Player(settings.Current.VideoHistory, NotifyYoutubeChanged);
                    await hunterPlayer.PlayAsync(step.Url, youtubeCancel.Token);
                    // The playing notice is sent as an answer directly. No tab is returned, so the
                    // page being hunted stays the same.
                    SendHuntingAnswer(tab, view, $"\n\nNow playing “{hunterPlayer.Title}”{(hunterPlayer.ChannelName.Length > 0 ? " by " + hunterPlayer.ChannelName : "")}.", false, "");
                    return ("playing the video now", null);
                }
                catch (OperationCanceledException) { return ("playing was cancelled", null); }
                catch (Exception exception) { return ("could not play that video (" + exception.Message + ")", null); }
            }
        }
        // Reached only for an action without a case here. "done" never gets this far because the
        // caller handles it first.
        return ("unknown action", null);
    }

    /// <summary>Whether a host is the site the hunt started on, or one of its subdomains.</summary>
    static bool SameHuntingSite(string host, string started)
    {
        static string Trim(string value)
            => value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? value[4..] : value;
        host = Trim(host);
        started = Trim(started);
        return host.Equals(started, StringComparison.OrdinalIgnoreCase)
               || host.EndsWith("." + started, StringComparison.OrdinalIgnoreCase);
    }

    Task<bool> ConfirmHuntingAsync(BrowserTab tab, HuntingView view, string question, CancellationToken token)
    {
        // The 32-character id is sent before the question, separated by a newline, so the page's
        // reply can be matched in pendingHuntingConfirms.
        var id = Guid.NewGuid().ToString("N");
        var completion = new TaskCompletionSource<bool>();
        pendingHuntingConfirms[id] = completion;
        SendHuntingPayload(tab, view, new { documentId = view.DocumentId, kind = "confirm", text = id + "\n" + question });
        // Cancelling the token cancels the task, so the awaiting caller gets an
        // OperationCanceledException.
        token.Register(() => completion.TrySetCanceled(token));
        return completion.Task;
    }

    /// <summary>Says what it is doing now, as the visible step marker on the page.</summary>
    void SendHuntingStep(BrowserTab tab, HuntingView view, string text)
        => SendHuntingPayload(tab, view, new { documentId = view.DocumentId, kind = "step", text });

    void SendHuntingPayload(BrowserTab tab, HuntingView view, object payload)
    {
        // Payloads for a view that is no longer current are dropped. The ?. call avoids an error
        // on a page without the receiver.
        if (!IsHuntingCurrent(tab, view)) return;
        tab.Browser.ExecuteScriptAsync("window.lorrolixHunting?.receive(" + JsonSerializer.Serialize(payload, BridgeJson) + ");");
    }

    /// <summary>Creates the inspector's host panel and its close button.</summary>
    void InitializeInspector()
    {
        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition());
        // The close button is added first and docked right, so the label fills the remaining
        // width.
        var toolbar = new DockPanel { Margin = new Thickness(8, 5, 8, 5) };
        var close = ToolsButton("×", (_, _) => CloseInspector());
        close.ToolTip = "Close inspector";
        System.Windows.Automation.AutomationProperties.SetName(close, "Close inspector");
        DockPanel.SetDock(close, Dock.Right);
        toolbar.Children.Add(close);
        var label = new TextBlock { Text = "Chromium inspector", VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.ForegroundProperty, "ChromeText");
        toolbar.Children.Add(label);
        panel.Children.Add(toolbar);

        inspectorNativeHost = new InspectorNativeHost(RetireInspectorBrowser);
        inspectorNativeHost.Loaded += (_, _) => ShowEmbeddedDevTools();
        Grid.SetRow(inspectorNativeHost, 1);
        panel.Children.Add(inspectorNativeHost);
        inspectorSurface = new Border { Child = panel, BorderThickness = new Thickness(0, 0, 1, 0), Visibility = Visibility.Collapsed };
        inspectorSurface.SetResourceReference(Border.BackgroundProperty, "ChromePanel");
        inspectorSurface.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
        Grid.SetColumn(inspectorSurface, 0);
        BrowserToolsGrid.Children.Add(inspectorSurface);
    }

    /// <summary>Opens CefSharp's native DevTools in the left tool column for the selected tab.</summary>
    void OpenInspector(BrowserTab tab)
    {
        if (!Dispatcher.CheckAccess()) { QueueUi(() => OpenInspector(tab), System.Windows.Threading.DispatcherPriority.Normal); return; }
        if (closed || clearingBrowsingData || !CanUseWorkspaceTab(tab) || tab.IsDormant || !tab.Browser.IsBrowserInitialized) return;
        if (ReferenceEquals(inspectorTab, tab) && inspectorDevToolsRequested) return;
        if (isFullscreen) ChangeFullscreen(false);
        if (!ReserveSideToolSpace(inspector: true)) return;
        // CloseInspector clears the inspector fields, so it must run before the new tab and
        // browser are stored.
        CloseInspector();
        SelectTab(tab);
        inspectorTab = tab;
        inspectorBrowser = tab.Browser;
        if (inspectorSurface is null) return;
        inspectorSurface.Visibility = Visibility.Visible;
        // Column 0 is the inspector column; CloseInspector sets it back to 0 width.
        BrowserToolsGrid.ColumnDefinitions[0].Width = new GridLength(360);
        RefreshSideToolWidths();
        inspectorNativeHost?.UpdateLayout();
        ShowEmbeddedDevTools();
    }

    /// <summary>
    /// Embeds Chromium's own DevTools renderer in the inspector's native child window.
    /// </summary>
    void ShowEmbeddedDevTools()
    {
        if (inspectorDevToolsRequested) return;
        // Before the native host has loaded its handle is missing and this returns. The host's
        // Loaded handler calls this again.
        if (inspectorTab is not { } tab || inspectorBrowser is not { } browser
            || !ReferenceEquals(tab.Browser, browser)
            || inspectorNativeHost?.NativeHandle is not { } parentHandle || parentHandle == IntPtr.Zero
            || browser.IsDisposed || !browser.IsBrowserInitialized) return;
        try
        {
            using var windowInfo = new WindowInfo();
            var dpi = VisualTreeHelper.GetDpi(inspectorNativeHost!);
            // WPF sizes are in device-independent units, but the child window needs physical
            // pixels. For example, 360 × 1.5 = 540 px at 150 % scale. At least 1 px keeps the
            // window valid before layout.
            windowInfo.SetAsChild(parentHandle, 0, 0,
                Math.Max(1, (int)(inspectorNativeHost!.ActualWidth * dpi.DpiScaleX)),
                Math.Max(1, (int)(inspectorNativeHost.ActualHeight * dpi.DpiScaleY)));
            // The flag is set before ShowDevTools so a repeated call cannot embed a second
            // inspector. CloseInspector in the catch clears it again.
            inspectorDevToolsRequested = true;
            browser.ShowDevTools(windowInfo);
        }
        catch (Exception exception)
        {
            CloseInspector();
            LorrolixMessageBox.Show(this, "The inspector could not be opened. " + exception.Message, "Chromium inspector");
        }
    }

    void CloseInspectorForTab(BrowserTab? tab)
    {
        if (tab is not null && ReferenceEquals(inspectorTab, tab)) CloseInspector();
    }

    /// <summary>Closes and abandons the previous DevTools browser without touching disposed CEF state.</summary>
    void RetireInspectorBrowser()
    {
        var browser = inspectorBrowser;
        // Fields are cleared before CloseDevTools so an exception there cannot leave the inspector
        // looking open.
        inspectorBrowser = null;
        inspectorTab = null;
        inspectorDevToolsRequested = false;
        if (browser is not null && !browser.IsDisposed && browser.IsBrowserInitialized)
        {
            try
            {
                browser.CloseDevTools();
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.TraceWarning("Inspector closure skipped: {0}", exception.Message);
            }
        }
    }

    /// <summary>Closes the inspector and returns the web page to the full browser area.</summary>
    void CloseInspector()
    {
        RetireInspectorBrowser();
        if (inspectorSurface is not null) inspectorSurface.Visibility = Visibility.Collapsed;
        if (BrowserToolsGrid.ColumnDefinitions.Count > 0)
        {
            BrowserToolsGrid.ColumnDefinitions[0].Width = new GridLength(0);
        }
    }

    /// <summary>
    /// Handles browser shortcuts whose exact binding varies by user selection.
    /// </summary>
    bool HandleExtraShortcut(ShellShortcut shortcut)
    {
        switch (shortcut.Action)
        {
            case ShellAction.GoHome:
                if (activeTab is { } homeTab && !clearingBrowsingData && !homeTab.IsBurning)
                    Navigate(homeTab, startAddress);
                // Handled actions return true even when their guard did nothing, so the key press
                // is still consumed.
                return true;
            case ShellAction.OpenMenu:
                if (isFullscreen) ChangeFullscreen(false);
                CloseAllPopups();
                ShowAppMenu();
                return true;
            case ShellAction.FocusToolbar:
                FocusToolbar();
                return true;
            case ShellAction.FocusNextPane:
            case ShellAction.CycleFocus:
                CycleFocusRegion(true);
                return true;
            case ShellAction.FocusPreviousPane:
            case ShellAction.CycleFocusBack:
                CycleFocusRegion(false);
                return true;
            case ShellAction.Profiles:
                if (isFullscreen) ChangeFullscreen(false);
                OpenProfileSwitcher();
                return true;
            case ShellAction.SplitView:
                if (splitLeft is not null) EndSplitView();
                else if (activeTab is { } current) StartSplitView(current);
                return true;
            case ShellAction.BookmarkPage:
                if (isFullscreen) ChangeFullscreen(false);
                OpenBookmarkPopover();
                return true;
            case ShellAction.BookmarkAllTabs:
                BookmarkAllTabs();
                return true;
            case ShellAction.SystemMenu:
                // PointToScreen returns device pixels. They are divided by the scale because
                // ShowSystemMenu takes the point in device-independent units.
                var screenPoint = PointToScreen(new System.Windows.Point(8, ToolTileSize));
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                System.Windows.SystemCommands.ShowSystemMenu(this,
                    new System.Windows.Point(screenPoint.X / dpi.DpiScaleX, screenPoint.Y / dpi.DpiScaleY));
                return true;
        }
        return false;
    }

    /// <summary>Moves native keyboard focus to an ordinary WPF shell element.</summary>
    void FocusShellElement(System.Windows.UIElement element)
    {
        // Force the host window's keyboard focus out of the native Chromium HWND. Keyboard.Focus
        // alone sets logical focus without posting WM_SETFOCUS to the native WPF parent; the next
        // Tab key may then find no focused focusable element and silently do nothing.
        if (System.Windows.PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource source) SetNativeFocus(source.Handle);
        element.Focus();
        System.Windows.Input.Keyboard.Focus(element);
    }

    /// <summary>Puts keyboard focus on the most useful toolbar control.</summary>
    void FocusToolbar()
    {
        if (isFullscreen) ChangeFullscreen(false);
        CloseAllPopups();
        // Focus goes to Back, or Reload when Back is disabled, or else Menu.
        var target = BackButton.IsEnabled ? BackButton : ReloadButton.IsEnabled ? ReloadButton : MenuButton;
        FocusShellElement(target);
    }

    /// <summary>Cycles among address bar, toolbar, and the visible web page.</summary>
    void CycleFocusRegion(bool forward)
    {
        if (isFullscreen) ChangeFullscreen(false);
        var current = AddressBar.IsKeyboardFocusWithin ? 0
            : NavigationToolbar.IsKeyboardFocusWithin ? 1 : 2;
        // Regions are 0 address bar, 1 toolbar, 2 page. Adding 2 steps backward without a negative
        // result: from 0 it goes to 2.
        var next = forward ? (current + 1) % 3 : (current + 2) % 3;
        switch (next)
        {
            case 0:
                FocusAddressBar();
                break;
            case 1:
                FocusToolbar();
                break;
            default:
                // The page only takes focus when it is visible and not the start page; otherwise
                // the address bar does.
                if (activeTab?.Browser is { } page && page.IsVisible && !IsStartPage(activeTab.Address))
                {
                    keyboardFocusTarget = null;
                    page.Focus();
                }
                else FocusAddressBar();
                break;
        }
    }

    /// <summary>Saves every open web page as a bookmark in a new named folder.</summary>
    void BookmarkAllTabs()
    {
        if (closed || clearingBrowsingData) return;
        // Only http and https pages are kept. Burning tabs are skipped, and a repeated address
        // keeps its first tab.
        var pages = tabs
            .Where(tab => !tab.IsBurning)
            .Where(tab => Uri.TryCreate(tab.Address, UriKind.Absolute, out var uri)
                          && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            .Select(tab => (tab.Address, Title: string.IsNullOrWhiteSpace(tab.Title) ? tab.Address : tab.Title.Trim()))
            .DistinctBy(page => page.Address)
            .ToArray();
        if (pages.Length == 0)
        {
            MessageBox.Show(this, "There are no open web pages to bookmark.",
                "Bookmark all tabs", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var folders = GetBookmarkFolders();
        var baseName = "Tabs " + DateTime.Now.ToString("d MMM yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        var folderName = baseName;
        // Existing folder names are compared without case. Numbering starts at " (2)", then "
        // (3)", and so on.
        for (var suffix = 2; folders.Contains(folderName, StringComparer.OrdinalIgnoreCase); suffix++)
        {
            folderName = baseName + " (" + suffix + ")";
        }
        var next = bookmarks.ToList();
        var added = 0;
        // A page already bookmarked anywhere, by exact address, is neither added again nor moved.
        foreach (var page in pages.Where(page => !next.Any(item => item.Address == page.Address)))
        {
            next.Add(new BookmarkEntry(page.Title.Length > 180 ? page.Title[..180] : page.Title, page.Address, folderName));
            added++;
        }
        var already = pages.Length - added;
        // The new folder is created only if at least one page is added.
        if (added == 0)
        {
            MessageBox.Show(this, "All open pages are already bookmarked.",
                "Bookmark all tabs", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (SaveBookmarksAndFolders(next, folders.Append(folderName)))
        {
            UpdateBookmarkIndicator();
            MessageBox.Show(this, $"Saved {added} tab{(added == 1 ? "" : "s")} in the bookmark folder \"{folderName}\"." +
                                  (already > 0 ? $" {already} already bookmarked {(already == 1 ? "page stays" : "pages stay")} in {(already == 1 ? "its" : "their")} current place." : ""),
                "Bookmark all tabs", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>Closes a WPF tab header when its middle mouse button is released.</summary>
    void CloseTabOnMiddleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle
            && sender is System.Windows.FrameworkElement { DataContext: BrowserTab tab })
        {
            // The middle click is consumed even when the tab may not be closed right now.
            e.Handled = true;
            if (clearingBrowsingData || tab.IsBurning || tab.IsTransferring) return;
            CloseTab(tab);
        }
    }

    private static bool IsLorrolixPage(string address)
        => Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.IsFile
           && uri.LocalPath.StartsWith(LocalPagesFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Refreshes native-application strings and already-opened Lorrolix pages after a language choice.
    ///
    /// Public page content is not Lorrolix text and is deliberately left untouched.
    /// </summary>
    private void ApplyLanguagePreference()
    {
        UiText.InstallHooks();
        AccessibleNames.Install();
        // Hooks are installed before Set. When Set reports false, nothing is retranslated.
        if (!UiText.Set(settings.Current.UiLanguage)) return;
        foreach (var window in System.Windows.Application.Current.Windows)
        {
            UiText.TranslateTree((System.Windows.Window)window);
        }
        foreach (var tabToTranslate in tabs)
        {
            TranslateLorrolixPage(tabToTranslate.Browser);
        }
    }

    /// <summary>Applies the visible page text after a language change.</summary>
    private static void TranslateLorrolixPage(ChromiumWebBrowser browser)
    {
        // Only local Lorrolix pages are changed, and only after a language other than English has
        // been used.
        if (browser.IsDisposed || !browser.IsBrowserInitialized
            || !IsLorrolixPage(browser.Address) || !LanguageWasUsed) return;
        if (browser.GetBrowser()?.MainFrame is { IsValid: true } frame)
        {
            frame.ExecuteJavaScriptAsync(UiText.PageScript(), "about:blank");
        }
    }

    /// <summary>
    /// Once any language other than "en" has been seen, |= keeps this true for the rest of the
    /// session. Switching back to English therefore still rewrites open local pages back to
    /// English.
    /// </summary>
    private static bool LanguageWasUsed { get => languageUsed |= UiText.Language != "en"; }
}
