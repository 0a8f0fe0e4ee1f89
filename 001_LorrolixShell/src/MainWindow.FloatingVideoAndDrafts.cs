/*
 * Mirrors media from browser tabs into floating video windows, builds the shell's toolbar flyout
 * popups, and runs opt-in saving of textarea drafts. Each FloatingVideoSource is kept in
 * floatingVideos under its lease. PollFloatingVideo reads playback state and CaptureFloatingVideo
 * fetches a JPEG frame, both through the page's media runtime script. CloseFloatingVideo retires a
 * source and, once no source uses that browser, clears any device-metrics override while holding
 * the browser's SemaphoreSlim from videoCaptureGates, the same gate that serializes frame
 * captures. For form rescue, a script injected into the page posts textarea text back,
 * ReceiveDraftMessage checks its token and saves it, and OpenFormDrafts lists, copies, restores or
 * deletes the saved drafts.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using CefSharp;
using CefSharp.DevTools.Input;
using CefSharp.DevTools.Page;
using CefSharp.Internals;
using CefSharp.JavascriptBinding;
using CefSharp.Wpf.HwndHost;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.UI.Notifications;
using Lorrolix.Internal.Runtimes;
using Lorrolix.Shell.Translation;
using ContextMenu = System.Windows.Controls.ContextMenu;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
namespace Lorrolix.Shell;
public partial class MainWindow : Window, IPageNotesController
{
    private void RefreshFloatingVideoVisibility()
    {
        // Walks a ToArray snapshot because CloseFloatingVideo removes entries from floatingVideos,
        // and changing a Dictionary while enumerating its Values throws.
        foreach (var source in floatingVideos.Values.ToArray())
        {
            // A source that is no longer owned is closed for good. One that simply cannot capture
            // right now only has its timers stopped, so it can resume later.
            if (!OwnsFloatingVideo(source)) { CloseFloatingVideo(source); continue; }
            if (CanCaptureFloatingVideo(source)) { source.PollTimer.Start(); source.FrameTimer.Start(); }
            else { source.PollTimer.Stop(); source.FrameTimer.Stop(); }
        }
    }
    /// <summary>
    /// This is async void, so every failure is caught inside. PollRunning stops overlapping polls:
    /// a call that arrives while a poll is awaiting returns at once.
    /// </summary>
    private async void PollFloatingVideo(FloatingVideoSource source)
    {
        if (!OwnsFloatingVideo(source)) { CloseFloatingVideo(source); return; }
        if (source.PollRunning || !CanCaptureFloatingVideo(source)) return;
        source.PollRunning = true;
        try
        {
            // Once the source tab is shown again, any device-metrics override that was added while
            // it was hidden is removed, so the visible page returns to its real size.
            if (IsTabPresented(source.Tab) && floatingViewportOverrides.Contains(source.Browser))
                await ClearFloatingViewportAsync(source.Browser);
            var state = await MediaRuntimeAsync(source.Browser,
                MusicPlaybackScripts.Poll(source.Lease));
            // The source may have been closed during the await. Re-checking stops a stale result
            // from updating a closed window.
            if (!OwnsFloatingVideo(source)) return;
            // "exists" false means the script no longer finds the media behind this lease, so the
            // floating window is closed.
            if (!state.GetProperty("exists").GetBoolean()) { CloseFloatingVideo(source); return; }
            var info = MusicPlaybackState.Read(state);
            // CaptureFloatingVideo reads Paused to skip new frames once a paused video already has
            // one.
            source.Paused = info.Paused;
            source.Window.Update(info);
        }
        catch
        {
            // Any failure, such as a script error or a missing "exists" property, closes the
            // source instead of leaving a frozen window open.
            if (OwnsFloatingVideo(source)) CloseFloatingVideo(source);
        }
        finally { source.PollRunning = false; }
    }
    private async void ControlFloatingVideo(FloatingVideoSource source,
        MusicPlaybackAction action, double? volume)
    {
        if (!OwnsFloatingVideo(source)) return;
        // Commands are coalesced. Only the latest one is kept, and a call made while a command is
        // running just overwrites PendingCommand. For example, three volume changes made during
        // one script call send only the third value on the next loop pass.
        source.PendingCommand = (action, volume);
        if (source.CommandRunning) return;
        source.CommandRunning = true;
        try
        {
            // The loop runs until no newer command is waiting or the source is closed.
            while (source.PendingCommand is { } command && OwnsFloatingVideo(source))
            {
                source.PendingCommand = null;
                // Each command is sent to the media runtime flagged as a user gesture.
                var result = await MediaRuntimeAsync(source.Browser,
                    MusicPlaybackScripts.Command(source.Lease, command.Action, command.Arg),
                    userGesture: true);
                if (!OwnsFloatingVideo(source)) return;
                // A missing "applied" property counts as success. Only an explicit false shows the
                // error.
                if (result.TryGetProperty("applied", out var applied) && !applied.GetBoolean())
                    source.Window.ShowPlaybackError(
                        "This website does not expose that playback control.");
            }
            // Polls right after the commands so the window shows the new state without waiting for
            // the poll timer.
            PollFloatingVideo(source);
        }
        catch (Exception error)
        {
            if (OwnsFloatingVideo(source))
                source.Window.ShowPlaybackError(error.Message);
        }
        finally { source.CommandRunning = false; }
    }
    private async void CaptureFloatingVideo(FloatingVideoSource source)
    {
        // A paused video still needs one first frame. After that, capture is skipped until
        // playback resumes.
        if (source.FrameRunning || !CanCaptureFloatingVideo(source) ||
            (source.Paused && source.Window.HasFrame)) return;
        source.FrameRunning = true;
        SemaphoreSlim? gate = null;
        var acquired = false;
        try
        {
            // WaitAsync(0) only tries the gate and never waits. If another capture or
            // RetireFloatingViewportAsync holds it, this tick is skipped. If there is no gate, the
            // browser has been retired. acquired records whether the finally block owes a Release.
            if (!videoCaptureGates.TryGetValue(source.Browser, out gate) ||
                !(acquired = await gate.WaitAsync(0))) return;
            // Uses the same override cleanup as polling, so a tab that has become visible drops
            // its emulated size before the next frame is taken.
            if (IsTabPresented(source.Tab) && floatingViewportOverrides.Contains(source.Browser))
                await ClearFloatingViewportAsync(source.Browser);
            var response = await MediaRuntimeAsync(source.Browser,
                MusicPlaybackScripts.Frame(source.Lease));
            if (!CanCaptureFloatingVideo(source)) return;
            if (!response.GetProperty("exists").GetBoolean())
            {
                CloseFloatingVideo(source);
                return;
            }
            if (response.TryGetProperty("unsupported", out var unsupported))
            {
                source.Window.ShowCaptureError(unsupported.GetString());
                return;
            }
            // "needsViewport" means the page cannot give the frame at its current size. For a
            // hidden tab with no override yet, the page is emulated at the reported width and
            // height, each kept between 1 and 8192. The browser is recorded in
            // floatingViewportOverrides so later calls can clear the override, and then the frame
            // is asked for again.
            if (response.TryGetProperty("needsViewport", out _) &&
                !IsTabPresented(source.Tab) && !floatingViewportOverrides.Contains(source.Browser))
            {
                var width = response.GetProperty("width").GetDouble();
                var height = response.GetProperty("height").GetDouble();
                if (double.IsFinite(width) && double.IsFinite(height) &&
                    width >= 1 && height >= 1 && width <= 8192 && height <= 8192)
                {
                    using var devTools = source.Browser.GetDevToolsClient();
                    // Per the DevTools protocol, a device scale factor of 0 leaves the scale
                    // unchanged, and false turns off mobile emulation.
                    await devTools.Emulation.SetDeviceMetricsOverrideAsync(
                        (int)Math.Round(width), (int)Math.Round(height),
                        0, false, null, null, null, null, null, null, null, null, null, null)
                        .WaitObservedAsync(TimeSpan.FromSeconds(2));
                    // The browser is recorded right after the override call so the cleanup paths
                    // find it even if the following frame request fails.
                    floatingViewportOverrides.Add(source.Browser);
                    if (!CanCaptureFloatingVideo(source)) return;
                    response = await MediaRuntimeAsync(source.Browser,
                        MusicPlaybackScripts.Frame(source.Lease));
                    if (!CanCaptureFloatingVideo(source)) return;
                }
            }
            // If the page still needs a viewport, the tab is visible, an override was already in
            // place, or the reported size was out of range. None of these can be fixed here, so an
            // error is shown.
            if (response.TryGetProperty("needsViewport", out _))
            {
                source.Window.ShowCaptureError(
                    "The source video is hidden by its website. Use its original tab.");
                return;
            }
            byte[]? decoded = null;
            // Only a base64 JPEG data URL of at most 1,572,864 characters is decoded. Base64
            // decodes to three quarters of its length, so that is about 1,179,648 bytes, and the
            // 1,048,576-byte check further down still applies.
            if (response.TryGetProperty("data", out var image))
            {
                var url = image.GetString() ?? "";
                if (url.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal) &&
                    url.Length <= 1_572_864)
                    decoded = Convert.FromBase64String(url["data:image/jpeg;base64,".Length..]);
            }
            else if (response.TryGetProperty("surface", out var surface) &&
                surface.GetBoolean())
            {
                var width = response.GetProperty("width").GetDouble();
                var height = response.GetProperty("height").GetDouble();
                // A negative or NaN width or height makes scale negative or NaN, which ends the
                // capture here. For example, a width of -100 gives 960 / -100 = -9.6.
                var scale = Math.Min(1, Math.Min(960 / width, 540 / height));
                if (!double.IsFinite(scale) || scale <= 0 || !CanCaptureFloatingVideo(source))
                    return;
                using var devTools = source.Browser.GetDevToolsClient();
                // Takes a JPEG at quality 70 of exactly the reported rectangle, at a scale of 1.
                var result = await devTools.Page.CaptureScreenshotAsync(
                    CaptureScreenshotFormat.Jpeg, 70,
                    new Viewport
                    {
                        X = response.GetProperty("x").GetDouble(),
                        Y = response.GetProperty("y").GetDouble(),
                        Width = width,
                        Height = height,
                        Scale = 1
                    }, true, false, true)
                    .WaitObservedAsync(TimeSpan.FromSeconds(2));
                decoded = result.Data;
            }
            // The response had neither image data nor a surface to screenshot, so there is nothing
            // to show this tick.
            if (decoded == null) return;
            try
            {
                // Frames that are empty or larger than 1 MiB are dropped. The finally block clears
                // the byte buffer in every case once decoding is done.
                if (decoded.Length == 0 || decoded.Length > 1_048_576 ||
                    !CanCaptureFloatingVideo(source)) return;
                var bytes = decoded;
                // Decoding runs off the UI thread. DecodeFloatingFrame returns a frozen bitmap, so
                // the UI thread can use it.
                var frame = await Task.Run(() => DecodeFloatingFrame(bytes));
                if (CanCaptureFloatingVideo(source))
                    source.Window.SetFrame(frame);
            }
            finally { Array.Clear(decoded); }
        }
        catch (Exception error)
        {
            // The full exception goes to the trace log, while the window shows only a general
            // message.
            Trace.TraceWarning("Floating source capture failed: {0}", error);
            if (CanCaptureFloatingVideo(source))
                source.Window.ShowCaptureError(
                    "Video capture is unavailable for this website. Use its source tab.");
        }
        finally
        {
            // Releases the gate only if this call took it. A skipped tick never took the gate.
            if (acquired) gate!.Release();
            source.FrameRunning = false;
        }
    }
    /// <summary>
    /// Decodes twice. The first pass uses DelayCreation to read only the pixel size, then the
    /// stream is rewound and decoded at a size that fits 960x540. For example, 1920x1080 gives
    /// scale 0.5 and a 960x540 bitmap, and 1280x1024 gives about 0.527 and 675x540. OnLoad reads
    /// the whole stream before the using block disposes it, and Freeze lets the bitmap be used from
    /// another thread.
    /// </summary>
    private static BitmapSource DecodeFloatingFrame(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.None);
        var frame = decoder.Frames[0];
        if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 || frame.PixelWidth > 16384 ||
            frame.PixelHeight > 16384)
            throw new InvalidDataException("Invalid source video frame dimensions.");
        var scale = Math.Min(1, Math.Min(960.0 / frame.PixelWidth, 540.0 / frame.PixelHeight));
        stream.Position = 0;
        var bitmap = new BitmapImage {
            CacheOption = BitmapCacheOption.OnLoad,
            DecodePixelWidth = Math.Max(1, (int)Math.Round(frame.PixelWidth * scale)),
            DecodePixelHeight = Math.Max(1, (int)Math.Round(frame.PixelHeight * scale)) };
        bitmap.BeginInit(); bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
        return bitmap;
    }
    /// <summary>
    /// The tab is marked as a floating media source while it is the floating media tab or while any
    /// floating video still comes from it.
    /// </summary>
    private void UpdateFloatingSourceFlag(BrowserTab tab) =>
        tab.IsFloatingMedia = ReferenceEquals(floatingMediaTab, tab) ||
            floatingVideos.Values.Any(source => source.Tab == tab);
    private void CloseFloatingVideo(FloatingVideoSource source)
    {
        // Retired makes this method idempotent, so a second call from a poll, a capture or the
        // refresh loop does nothing.
        if (source.Retired) return;
        source.Retired = true;
        source.PendingCommand = null;
        source.PollTimer.Stop();
        source.FrameTimer.Stop();
        // The entry is removed before the Any check, so the check sees only the other sources and
        // retires the viewport once this was the last source for the browser.
        floatingVideos.Remove(source.Lease);
        if (!floatingVideos.Values.Any(item => item.Browser == source.Browser))
            _ = RetireFloatingViewportAsync(source.Browser);
        source.Window.Close();
        UpdateFloatingSourceFlag(source.Tab);
        RetireMediaSourceAsync(source.Tab, source.Browser, source.Lease);
    }
    /// <summary>
    /// Unlike capture, this waits for the gate, so it never clears the override while a frame
    /// request is in flight. It then checks again, because a source for the same browser may have
    /// been added during the wait. Only after clearing does it remove the gate, so later captures
    /// for this browser find no gate and return.
    /// </summary>
    private async Task RetireFloatingViewportAsync(ChromiumWebBrowser browser)
    {
        if (!videoCaptureGates.TryGetValue(browser, out var gate)) return;
        await gate.WaitAsync();
        try
        {
            if (floatingVideos.Values.Any(source => source.Browser == browser)) return;
            await ClearFloatingViewportAsync(browser);
            videoCaptureGates.Remove(browser);
        }
        finally { gate.Release(); }
    }
    private async Task ClearFloatingViewportAsync(ChromiumWebBrowser browser)
    {
        // Removing the browser from the set first means only a browser that was really given an
        // override is cleared, and only once. Errors are swallowed so closing can carry on.
        if (!floatingViewportOverrides.Remove(browser)) return;
        try
        {
            using var devTools = browser.GetDevToolsClient();
            await devTools.Emulation.ClearDeviceMetricsOverrideAsync()
                .WaitObservedAsync(TimeSpan.FromSeconds(2));
        }
        catch { }
    }

    private Popup CreateShellFlyout(FrameworkElement anchor, UIElement content, double width)
    {
        // Copies the window's Resources so the flyout's styles and theme brushes resolve inside
        // the popup's separate visual tree.
        var surface = new Border { Child = content, Width = width,
            Resources = Resources, Style = (Style)FindResource("FlyoutSurfaceStyle") };
        // Tab key focus cycles inside the flyout instead of leaving it. StaysOpen = false closes
        // the popup on a click outside.
        KeyboardNavigation.SetTabNavigation(surface, KeyboardNavigationMode.Cycle);
        var popup = new Popup { Child = surface, PlacementTarget = anchor,
            Placement = PlacementMode.Custom, CustomPopupPlacementCallback =
            FlyoutInsideWindow(anchor, surface.Margin), VerticalOffset = 2,
            StaysOpen = false, AllowsTransparency = true, Resources = Resources };
        popup.Opened += ToolbarPopupOpened;
        popup.Closed += ToolbarPopupClosed;
        popup.PreviewKeyDown += ToolbarPopupKeyDown;
        return popup;
    }
    /// <summary>
    /// The callback receives sizes in device pixels. scale converts the anchor's WPF width into
    /// them; for example, a 100-wide anchor at 150% DPI has target.Width 150, so scale is 1.5.
    /// </summary>
    private CustomPopupPlacementCallback FlyoutInsideWindow(
        FrameworkElement anchor, Thickness margin = default) =>
        (popup, target, offset) =>
        {
            var scale = anchor.ActualWidth > 0 ? target.Width / anchor.ActualWidth : 1.0;
            // Moves the popup left by the surface margin so the visible border lines up with the
            // anchor.
            var x = offset.X - margin.Left * scale;
            // Only when the anchor sits in this window is the popup clamped, so its right edge
            // stays 6 units inside the window's right edge.
            if (anchor.ActualWidth > 0 && IsAncestorOf(anchor))
            {
                var right = (ActualWidth - anchor.TranslatePoint(new(), this).X - 6) * scale;
                x = Math.Min(x, right - popup.Width - margin.Right * scale);
            }
            // WPF tries the first placement, below the anchor, and falls back to the second, above
            // it, if the first does not fit on screen.
            return
            [
                new CustomPopupPlacement(new Point(x, target.Height - margin.Top * scale), PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(x, -popup.Height), PopupPrimaryAxis.Horizontal)
            ];
        };
    private TextBlock FlyoutText(string text, bool heading = false)
    {
        var block = new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap,
            FontSize = heading ? 17 : 12, FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(0, 0, 0, heading ? 8 : 10)
        };
        if (heading) block.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
        // A resource reference, unlike a fixed brush, keeps the text colour in step when the theme
        // resources change.
        block.SetResourceReference(TextBlock.ForegroundProperty, heading ? "ChromeText" : "ChromeSecondaryText");
        return block;
    }
    private Button FlyoutButton(string text, Action action)
    {
        Button? button = null; button = new Button { Content = text,
            Style = (Style)FindResource("FlyoutRowButton"),
            Width = double.NaN, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        // Gives screen readers the same name as the visible label.
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// Works as a toggle. If the tab already has a capture, that capture is turned off. Otherwise
    /// the user is asked before one is turned on. Private tabs, non-HTTPS pages and addresses that
    /// PageAnnotationStore.TryAddress rejects are ignored.
    /// </summary>
    private async void EnableSelectedFormRescue(BrowserTab tab)
    {
        try
        {
            if (CurrentPage(tab.Session.SessionId) is not { } page || tab.IsPrivate ||
                !page.Address.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                !PageAnnotationStore.TryAddress(page.Address, out _)) return;
            if (draftCaptures.Remove(tab, out var previous))
            {
                // Marks the old capture as retired with an atomic write, which the save guard
                // reads with Volatile.Read, so a save already queued for it fails its check.
                Interlocked.Exchange(ref previous.Retired, 1);
                tab.Browser.ExecuteScriptAsync("window.__lorrolixDraftStop?.();");
                var deleted = await Task.Run(services.FormDrafts.List);
                // deleted holds the full draft list. Only drafts for the same page address and
                // field are deleted.
                foreach (var item in deleted.Where(item => item.Key.PageAddress == previous.Key.PageAddress &&
                    item.Key.FieldIdentifier == previous.Key.FieldIdentifier))
                    await Task.Run(() => services.FormDrafts.Delete(item.Id, services.FormDrafts.Generation));
                return;
            }
            if (LorrolixMessageBox.Show(this, "Save text only from this selected HTTPS textarea, encrypted locally for seven days? Do not enable this for passwords, payment data or sensitive personal prose. Lorrolix cannot recognize every sensitive sentence.",
                "Enable form rescue", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var browser = tab.Browser;
            // The navigation version is taken before the await, so a navigation during evaluation
            // can be detected below.
            var version = ((TabWebBrowser)browser).NativeNavigationVersion;
            var token = Guid.NewGuid().ToString("N");
            // The script returns the focused textarea's id, or its name if there is no id. It
            // returns null if the textarea is hidden, disabled, read-only, has autocomplete off,
            // has an id, name or autocomplete value that matches words like password or card, has
            // an id that is not unique among textareas, or sits in a page with more than 200
            // textareas.
            var response = await NativeRenderer.LorrolixEvaluateAsync(browser,
                "(() => { const e=document.activeElement; if(!(e instanceof HTMLTextAreaElement)||!e.isConnected||!e.getClientRects().length||e.disabled||e.readOnly||e.autocomplete==='off'||/password|card|credit|cvv|otp|token|secret|ssn/i.test(e.name+' '+e.id+' '+e.autocomplete)) return null; const id=(e.id||e.name); if(!id||id.length>160||[...document.querySelectorAll('textarea')].filter(x=>(x.id||x.name)===id).length!==1||document.querySelectorAll('textarea').length>200) return null; return id; })();");
            // The page, the browser and the navigation version must all be unchanged, and the
            // script must have returned a string field id.
            if (!IsCurrent(page) || !IsCurrentBrowser(tab, browser) || version != ((TabWebBrowser)browser).NativeNavigationVersion ||
                response.Result is not string field) return;
            var capture = new DraftCapture(page, new DraftFieldKey(page.Address, field), token,
                services.FormDrafts.Generation, version);
            // The capture is stored before the script is injected, so the first posted message
            // already finds a matching token.
            draftCaptures[tab] = capture;
            // The injected script checks everything again, plus form-level autocomplete and the
            // expected field id, then stops any earlier capture. Input is debounced by one second,
            // and text is posted only if it is 30 to 20,000 characters long and the URL has not
            // changed. The element is marked and titled, its old title comes back on stop or
            // pagehide, and calling input() once sends any text already present after one second.
            browser.ExecuteScriptAsync(
                "(() => { const e=document.activeElement; const field=" + JsonSerializer.Serialize(field) +
                ", token=" + JsonSerializer.Serialize(token) + "; if(!(e instanceof HTMLTextAreaElement && e.isConnected && e.getClientRects().length>0 && !e.disabled && !e.readOnly && e.autocomplete!=='off' && e.form?.autocomplete!=='off' && !/password|card|credit|cvv|otp|token|secret|ssn/i.test(e.name+' '+e.id+' '+e.autocomplete) && document.querySelectorAll('textarea').length<=200 && [...document.querySelectorAll('textarea')].filter(x=>(x.id||x.name)===(e.id||e.name)).length===1)||(e.id||e.name)!==field)return; window.__lorrolixDraftStop?.(); let timer; const address=location.href, oldTitle=e.getAttribute('title'); const send=()=>{if(!(e instanceof HTMLTextAreaElement && e.isConnected && e.getClientRects().length>0 && !e.disabled && !e.readOnly && e.autocomplete!=='off' && e.form?.autocomplete!=='off' && !/password|card|credit|cvv|otp|token|secret|ssn/i.test(e.name+' '+e.id+' '+e.autocomplete) && document.querySelectorAll('textarea').length<=200 && [...document.querySelectorAll('textarea')].filter(x=>(x.id||x.name)===(e.id||e.name)).length===1)||(e.id||e.name)!==field||location.href!==address||e.value.length<30||e.value.length>20000)return; CefSharp.PostMessage({type:'lorrolix.draft.capture',token,text:e.value});}; const input=()=>{clearTimeout(timer);timer=setTimeout(send,1000);}; e.addEventListener('input',input); e.setAttribute('data-lorrolix-draft','saving');e.setAttribute('title','Lorrolix form rescue enabled. Use the page menu to stop saving this field.'); window.__lorrolixDraftStop=()=>{clearTimeout(timer);e.removeEventListener('input',input);e.removeAttribute('data-lorrolix-draft');if(oldTitle===null)e.removeAttribute('title');else e.setAttribute('title',oldTitle);}; addEventListener('pagehide',window.__lorrolixDraftStop,{once:true});input(); })();");
        }
        catch (Exception error)
        {
            CrashLog.Write("Form rescue", error);
            // The dialog is skipped if the window has already closed. The log entry is written
            // either way.
            if (!closed) LorrolixMessageBox.Show(this, error.Message, "Form rescue");
        }
    }
    private void ReceiveDraftMessage(BrowserTab tab, ChromiumWebBrowser browser,
        IDictionary<string, object?> message)
    {
        var token = message.TryGetValue("token", out var t) ? t as string : null;
        var text = message.TryGetValue("text", out var value) ? value as string : null;
        // Applies the same 30 to 20,000 character bounds as the page script before any work is
        // queued to the UI thread.
        if (text is not { Length: >= 30 } || text.Length > 20_000) return;
        QueueUi(async () =>
        {
            // The token must match the tab's current capture, which rejects messages from a
            // stopped or replaced script.
            if (tab.IsPrivate || !draftCaptures.TryGetValue(tab, out var capture) || capture.Token != token || !IsCurrent(capture.Page) ||
                !IsCurrentBrowser(tab, browser)) return;
            var documentBrowser = (TabWebBrowser)browser;
            try
            {
                // Saves on a worker thread, passing the capture generation and a predicate. The
                // predicate is true only while the capture is not retired and the document and
                // navigation version still match the capture.
                await Task.Run(() => services.FormDrafts.Save(new CapturedDraft(
                    Guid.NewGuid().ToString("N"), capture.Key, text, DateTimeOffset.UtcNow),
                    capture.Generation, () => Volatile.Read(ref capture.Retired) == 0 &&
                    services.Documents.IsCurrent(capture.Page, capture.Version) &&
                    documentBrowser.NativeNavigationVersion == capture.Version));
            }
            catch (Exception saveError)
            {
                // A failed save is reported through settingsPageNotice instead of a dialog.
                if (!closed && IsCurrent(capture.Page))
                    settingsPageNotice = "Form draft save failed: " + saveError.Message;
            }
        }, DispatcherPriority.Normal);
    }
    private async void OpenFormDrafts()
    {
        if (IsPrivateWindow || activeTab?.IsPrivate == true) return;
        var view = new StudyToolWindow(this, "Form rescue", "Off until you enable a selected HTTPS textarea in its right-click menu. Drafts are encrypted for this Windows user, expire after seven days and are never uploaded.");
        view.Show();
        try
        {
            // Generation and RemovalRevision are read before listing. If the generation changes
            // during the list, for example after clear-all, the result is dropped.
            var generation = services.FormDrafts.Generation;
            var removal = services.FormDrafts.RemovalRevision;
            var drafts = await Task.Run(services.FormDrafts.List, view.Lifetime.Token);
            if (view.Retired || generation != services.FormDrafts.Generation) return;
            view.Guard(() => removal == services.FormDrafts.RemovalRevision);
            foreach (var draft in drafts)
            {
                // IdnHost shows internationalized host names in Unicode.
                view.Body.Children.Add(view.Label($"{new Uri(draft.Key.PageAddress).IdnHost} · {draft.Key.FieldIdentifier} · {draft.SavedAt.ToLocalTime():g}", 13));
                var text = view.Input("Saved draft", draft.Text, 20000, true); text.IsReadOnly = true;
                // Copy opens the vault again with skipCache and decrypts the draft off the UI
                // thread before it reaches the clipboard.
                view.Body.Children.Add(view.Button("Copy draft", async () => Clipboard.SetText(await Task.Run(async () => { using var uncached = await DraftVaultRuntime.OpenAsync(services.Paths.FormDraftKey, skipCache: true); return uncached.ReadText(draft); }))));
                view.Body.Children.Add(view.Button("Restore into selected matching field…", async () =>
                {
                    // Restore works only when the active tab shows exactly the draft's page
                    // address, compared ordinally.
                    if (activeTab?.Browser is not { } browser || activeTab.IsPrivate || CurrentPage(activeTab.Session.SessionId) is not { } page ||
                        !page.Address.Equals(draft.Key.PageAddress, StringComparison.Ordinal)) return;
                    SavedDraftRestoreState? checkpoint;
                    string restored;
                    try
                    {
                        // BeginFieldRestore returns null when the restore cannot start, and that
                        // ends the click without a message.
                        checkpoint = await Task.Run(() => services.FormDrafts.BeginFieldRestore(draft.Id, draft.Key, services.Documents, page, ((TabWebBrowser)browser).NativeNavigationVersion));
                        if (checkpoint is null) return;
                        using var uncached = await DraftVaultRuntime.OpenAsync(services.Paths.FormDraftKey, skipCache: true);
                        restored = uncached.ReadText(checkpoint.Draft);
                    }
                    catch (Exception error) { view.Status.Text = error.Message; return; }
                    // Writes the text only into the focused eligible textarea whose id matches the
                    // draft's field. It then raises a bubbling input event so listeners on the
                    // page see the change.
                    var result = await NativeRenderer.LorrolixEvaluateAsync(browser,
                        "(field,text)=>{const e=document.activeElement;if(e instanceof " +
                        "HTMLTextAreaElement && e.isConnected && e.getClientRects().length>0 " +
                        "&& !e.disabled && !e.readOnly && e.autocomplete!=='off' && " +
                        "e.form?.autocomplete!=='off' && [...document.querySelectorAll(" +
                        "'textarea')].filter(x=>(x.id||x.name)===(e.id||e.name)).length===1 " +
                        "&& (e.id||e.name)===field){e.value=text;e.dispatchEvent(new " +
                        "Event('input',{bubbles:true}));}}",
                        new object?[] { draft.Key.FieldIdentifier, restored });
                    // If the page has moved on, the checkpoint is marked retired before it is
                    // finished.
                    if (!IsCurrent(page)) Interlocked.Exchange(ref checkpoint.Retired, 1);
                    // The store is told whether the script ran, whichever way it went, so it can
                    // close the restore.
                    try { await Task.Run(() => services.FormDrafts.FinishFieldRestore(checkpoint, execution: result.Success ? DraftDeliveryExecution.Executed : DraftDeliveryExecution.Failed, result: result.Success ? DraftDeliveryResult.Confirmed : DraftDeliveryResult.Failed)); }
                    catch (Exception error) { view.Status.Text = error.Message; return; }
                    if (!result.Success || !IsCurrent(page)) view.Status.Text = "This page moved before the draft could be filled.";
                    else view.Close();
                }));
                // Deletes using the generation captured when the list was read.
                view.Body.Children.Add(view.Button("Delete draft", async () => { services.FormDrafts.Delete(draft.Id, generation); view.Status.Text = "Form draft deleted."; view.Close(); }));
            }
            // Retires every active capture so pending saves fail their predicate after all drafts
            // are removed.
            view.Body.Children.Add(view.Button("Stop captures and clear all drafts…", async () => { services.FormDrafts.DeleteAll(); foreach (var capture in draftCaptures.Values) Interlocked.Exchange(ref capture.Retired, 1); view.Status.Text = "Form rescue was stopped and all drafts were removed."; view.Close(); }));
            view.Status.Text = drafts.Length > 0 ? $"{drafts.Length} saved drafts." : "No saved drafts.";
        }
        catch (Exception error) { if (!view.Retired) view.Status.Text = error.Message; }
    }
}
