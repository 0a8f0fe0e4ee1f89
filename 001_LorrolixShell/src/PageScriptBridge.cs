/*
 * Routes messages posted by page script to the host through a DevTools protocol binding instead of
 * CefSharp's own message channel. Once the browser is initialized, Start obtains a DevToolsClient
 * on the browser's dispatcher and subscribes to frame and execution-context events. It then
 * enables Page, reads the frame tree, adds the binding and registers a script for every new
 * document that puts window.CefSharp.PostMessage on top of that binding. Context events keep a map
 * from context id to frame id and default-world flag, which BindingCalled and Deliver use to find
 * the sending frame before the parsed message reaches the received callback. All shared fields are
 * guarded by gate, and Dispose unhooks everything and stops further delivery.
 */
using System.Text.Json;
using CefSharp;
using CefSharp.DevTools;
using CefSharp.DevTools.Page;
using CefSharp.DevTools.Runtime;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

/// <summary>
///     Page.postMessage through the browser process: CDP Runtime.addBinding and bindingCalled.
/// </summary>
internal sealed class PageScriptBridge : IDisposable
{
    /// <summary>
    /// Name of the window function the binding creates; Shim calls window.__lorrolixPost and
    /// BindingCalled filters on this exact name, so the two must stay equal.
    /// </summary>
    internal const string BindingName = "__lorrolixPost";
    /// <summary>
    /// Does nothing if window.CefSharp.PostMessage already exists; otherwise PostMessage
    /// JSON-stringifies the message (undefined becomes null), queues it and flushes the queue into
    /// the binding, polling every 20 ms until the binding function appears.
    /// </summary>
    internal const string Shim = "(()=>{if(window.CefSharp&&window.CefSharp.PostMessage)return;const q=[];let t=0;const flush=()=>{const f=window.__lorrolixPost;if(typeof f!=='function')return false;while(q.length)f(q.shift());return true;};const post=m=>{q.push(JSON.stringify(m===undefined?null:m));if(!flush()&&!t)t=setInterval(()=>{if(flush()){clearInterval(t);t=0;}},20);};window.CefSharp=Object.assign(window.CefSharp||{},{PostMessage:post,postMessage:post});window.cefSharp=window.CefSharp;})();";
    /// <summary>
    /// PostPopupShim writes this same prefix literally into the targets it sets, so the two must
    /// agree.
    /// </summary>
    internal const string PostPopupPrefix = "lorrolix-post-";
    /// <summary>
    /// For a form whose effective method is post and whose target is _blank, seen on submit events
    /// and on direct form.submit() calls, swaps the target for the prefix plus a counter and random
    /// suffix and restores the old value on the next task. The submitter's formmethod and
    /// formtarget take precedence over the form's own attributes, and a flag on window keeps the
    /// script from installing twice.
    /// </summary>
    internal const string PostPopupShim = "(()=>{if(window.__lorrolixPostPopup)return;Object.defineProperty(window,'__lorrolixPostPopup',{value:1});let n=0;const mark=(f,b)=>{if(!(f instanceof HTMLFormElement))return;const el=b&&b.hasAttribute&&b.hasAttribute('formtarget')?b:f,attr=el===f?'target':'formtarget';const m=((b&&b.getAttribute&&b.getAttribute('formmethod'))||f.getAttribute('method')||'get').trim().toLowerCase();const t=(el.getAttribute(attr)||'').trim().toLowerCase();if(m!=='post'||t!=='_blank')return;const old=el.getAttribute(attr);el.setAttribute(attr,'lorrolix-post-'+(++n)+'-'+Math.random().toString(36).slice(2));setTimeout(()=>el.setAttribute(attr,old),0);};addEventListener('submit',e=>mark(e.target,e.submitter),true);const s=HTMLFormElement.prototype.submit;HTMLFormElement.prototype.submit=function(){mark(this,null);return s.call(this);};})();";

    private readonly ChromiumWebBrowser browser;
    /// <summary>
    /// Called with the frame URL, whether the frame is the main frame, and the message; the URL is
    /// empty for any other frame.
    /// </summary>
    private readonly Action<string, bool, object?> received;
    private readonly object gate = new();
    /// <summary>
    /// Execution context id to frame id and whether it is that frame's default world; holds at most
    /// 512 entries.
    /// </summary>
    private readonly Dictionary<int, (string FrameId, bool Default)> contexts = new();
    /// <summary>
    /// Binding payloads whose context is not yet known; holds at most 256, and later ones are
    /// dropped.
    /// </summary>
    private readonly Queue<(int ContextId, string Payload)> waitingForContext = new();
    /// <summary>
    /// True while one ResolveContextsAsync run owns the queue; while set, new calls queue too, so
    /// delivery keeps arrival order.
    /// </summary>
    private bool resolving;
    private DevToolsClient? client;
    private string? mainFrameId;
    private string mainUrl = string.Empty;
    private bool disposed;
    private bool started;

    internal PageScriptBridge(
        ChromiumWebBrowser browser,
        Action<string, bool, object?> received)
    {
        this.browser = browser;
        this.received = received;
        // With the native renderer off nothing is hooked and client stays null, so TryHandle never
        // claims a message.
        if (!NativeRenderer.Enabled)
        {
            return;
        }
        // Subscribing before the check means an initialization finishing in between is not missed;
        // the started flag makes a second Start harmless.
        browser.IsBrowserInitializedChanged += Initialized;
        if (browser.IsBrowserInitialized)
        {
            Start();
        }
    }

    private void Initialized(object? sender, EventArgs e)
    {
        if (browser.IsBrowserInitialized)
        {
            Start();
        }
    }

    private void Start()
    {
        lock (gate)
        {
            if (started || disposed)
            {
                return;
            }
            started = true;
        }
        // The task is discarded, so failures surface only through CrashLog.
        _ = browser.Dispatcher.InvokeAsync(async () =>
        {
            DevToolsClient? devTools = null;
            try
            {
                if (browser.IsDisposed || !browser.IsBrowserInitialized)
                {
                    return;
                }
                devTools = browser.GetDevToolsClient();
                lock (gate)
                {
                    // Dispose may have run while this was queued on the dispatcher; the new client
                    // is then disposed instead of stored.
                    if (disposed)
                    {
                        devTools.Dispose();
                        return;
                    }
                    client = devTools;
                }
                // Handlers are attached before Runtime.enable, which reports the contexts that
                // already exist, so those are captured too.
                devTools.Page.FrameNavigated += FrameNavigated;
                devTools.Runtime.ExecutionContextCreated += ContextCreated;
                devTools.Runtime.ExecutionContextDestroyed += ContextDestroyed;
                devTools.Runtime.ExecutionContextsCleared += ContextsCleared;
                devTools.Runtime.BindingCalled += BindingCalled;
            }
            catch (Exception ex)
            {
                CrashLog.Write("Page script bridge unavailable", ex);
                return;
            }

            var timeout = TimeSpan.FromSeconds(10);
            // Each flag marks a finished step, so a retry resumes after the last success instead
            // of adding the binding or the script a second time.
            var enabled = false;
            var frame = false;
            var binding = false;
            var shim = false;
            var operation = string.Empty;
            // The exception filter allows attempts 0 to 4; a failure after that reaches the second
            // catch, which logs and stops.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    if (!enabled)
                    {
                        operation = "Page.enable";
                        await ObservedTasks.WaitObservedAsync(devTools.Page.EnableAsync(), timeout);
                        enabled = true;
                    }
                    if (!frame)
                    {
                        operation = "Page.getFrameTree";
                        var tree = await ObservedTasks.WaitObservedAsync(
                            devTools.Page.GetFrameTreeAsync(), timeout);
                        lock (gate)
                        {
                            // ??= keeps a main frame id that FrameNavigated may already have set.
                            mainFrameId ??= tree.FrameTree.Frame.Id;
                            if (mainUrl.Length == 0)
                            {
                                mainUrl = tree.FrameTree.Frame.Url ?? string.Empty;
                            }
                        }
                        frame = true;
                    }
                    if (!binding)
                    {
                        operation = "Runtime.addBinding";
                        _ = await ObservedTasks.WaitObservedAsync(
                            devTools.Runtime.AddBindingAsync(BindingName), timeout);
                        binding = true;
                    }
                    if (!shim)
                    {
                        operation = "Page.addScriptToEvaluateOnNewDocument";
                        // runImmediately also runs the script in the document already loaded, not
                        // only in later ones.
                        _ = await ObservedTasks.WaitObservedAsync(
                            devTools.Page.AddScriptToEvaluateOnNewDocumentAsync(Shim + PostPopupShim, runImmediately: true),
                            timeout);
                        shim = true;
                    }
                    operation = "Runtime.enable";
                    // Runtime.enable has no flag because its success ends the loop.
                    _ = await ObservedTasks.WaitObservedAsync(devTools.Runtime.EnableAsync(), timeout);
                    break;
                }
                catch (Exception ex) when (attempt < 4 && !browser.IsDisposed)
                {
                    // Disposal during a retry ends the loop.
                    lock (gate)
                    {
                        if (disposed)
                        {
                            break;
                        }
                    }
                    // On a message id mismatch the step in flight is marked done and the loop
                    // continues with no delay; Runtime.enable ends it, and Page.getFrameTree has
                    // no branch so it is retried.
                    if (DevToolsMessageIds.IsMismatch(ex))
                    {
                        DevToolsMessageIds.TryHeal(browser.GetBrowser(), ex);
                        if (operation == "Page.enable")
                        {
                            enabled = true;
                        }
                        else if (operation == "Runtime.addBinding")
                        {
                            binding = true;
                        }
                        else if (operation == "Page.addScriptToEvaluateOnNewDocument")
                        {
                            shim = true;
                        }
                        else if (operation == "Runtime.enable")
                        {
                            break;
                        }
                        continue;
                    }
                    // Backoff is 150 ms shifted left by attempt: 150, 300, 600 and 1200 ms for
                    // attempts 0 to 3.
                    await Task.Delay(150 << attempt);
                }
                catch (Exception ex)
                {
                    CrashLog.Write($"Page script bridge unavailable at {operation}", ex);
                    break;
                }
            }
        }).Task.Unwrap();
    }

    private void FrameNavigated(object? sender, FrameNavigatedEventArgs e)
    {
        // Only a top-level frame, one with no parent id, replaces the main frame id and URL.
        if (!string.IsNullOrEmpty(e.Frame.ParentId))
        {
            return;
        }
        lock (gate)
        {
            mainFrameId = e.Frame.Id;
            mainUrl = e.Frame.Url ?? string.Empty;
        }
    }

    private void ContextCreated(object? sender, ExecutionContextCreatedEventArgs e)
    {
        try
        {
            // AuxData is serialized to JSON to read frameId and isDefault; a context without a
            // string frameId is ignored, and any exception is swallowed.
            var aux = JsonSerializer.SerializeToElement(e.Context.AuxData);
            if (!aux.TryGetProperty("frameId", out var frame) ||
                frame.ValueKind != JsonValueKind.String)
            {
                return;
            }
            var isDefault = aux.TryGetProperty("isDefault", out var value) &&
                            value.ValueKind == JsonValueKind.True;
            lock (gate)
            {
                // Past 512 entries new contexts go unrecorded, so their binding calls go to the
                // queue.
                if (contexts.Count < 512)
                {
                    contexts[e.Context.Id] = (frame.GetString()!, isDefault);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private void ContextDestroyed(object? sender, ExecutionContextDestroyedEventArgs e)
    {
        lock (gate)
        {
            contexts.Remove(e.ExecutionContextId);
        }
    }

    private void ContextsCleared(object? sender, EventArgs e)
    {
        lock (gate)
        {
            contexts.Clear();
        }
    }

    private void BindingCalled(object? sender, BindingCalledEventArgs e)
    {
        // Accepts only this bridge's binding with a payload of at most 4,194,304 characters.
        if (e.Name != BindingName || e.Payload is null || e.Payload.Length > 4_194_304)
        {
            return;
        }
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            // An unknown context, or a resolution already running, queues the payload; only the
            // first such call starts a resolver task.
            if (resolving || !contexts.ContainsKey(e.ExecutionContextId))
            {
                if (waitingForContext.Count < 256)
                {
                    waitingForContext.Enqueue((e.ExecutionContextId, e.Payload));
                }
                if (!resolving)
                {
                    resolving = true;
                    _ = Task.Run(ResolveContextsAsync);
                }
                return;
            }
        }
        // Runs outside the lock so the received callback does not hold gate.
        Deliver(e.ExecutionContextId, e.Payload);
    }

    /// <summary>
    /// While the bridge carries the page's messages, one that still arrives through CefSharp's
    /// channel is delivered the same way and claimed, so every message takes one path. Before the
    /// bridge has started, or after it is disposed, nothing is claimed.
    /// </summary>
    internal bool TryHandle(JavascriptMessageReceivedEventArgs e)
    {
        lock (gate)
        {
            if (disposed || client is null)
            {
                return false;
            }
        }
        // Same URL rule as Deliver: only the main frame passes its URL. Exceptions from received
        // reach the caller here.
        received(e.Frame.IsMain ? e.Frame.Url : string.Empty, e.Frame.IsMain, e.Message);
        return true;
    }

    private void Deliver(int contextId, string payload)
    {
        string url;
        bool main;
        lock (gate)
        {
            // Only default-world contexts deliver; placeholder entries (empty frame id, not
            // default) from ResolveContextsAsync are dropped here.
            if (disposed || !contexts.TryGetValue(contextId, out var info) || !info.Default)
            {
                return;
            }
            // Main is decided by comparing frame ids, so the URL is the one last recorded for the
            // main frame.
            main = info.FrameId == mainFrameId;
            url = main ? mainUrl : string.Empty;
        }
        object? message;
        try
        {
            // Payloads are JSON text produced by Shim; text that fails to parse is dropped
            // silently.
            using var document = JsonDocument.Parse(payload);
            message = NativeRenderer.ToNet(document.RootElement);
        }
        catch (JsonException)
        {
            return;
        }
        // Callback failures are logged instead of thrown into the DevTools event.
        try
        {
            received(url, main, message);
        }
        catch (Exception ex)
        {
            CrashLog.Write("Page message failed", ex);
        }
    }

    private async Task ResolveContextsAsync()
    {
        try
        {
            DevToolsClient? current;
            string? frame;
            lock (gate)
            {
                current = client;
                frame = mainFrameId;
            }
            if (current is not null && frame is not null)
            {
                // Evaluating a throw with no context id makes the exception details name the
                // context the protocol used; that id is stored as the main frame's default
                // context.
                var evaluated = await ObservedTasks.WaitObservedAsync(
                    current.Runtime.EvaluateAsync("throw 0", silent: true),
                    TimeSpan.FromSeconds(3));
                if (evaluated.ExceptionDetails?.ExecutionContextId is int contextId)
                {
                    lock (gate)
                    {
                        if (!disposed && contexts.Count < 512)
                        {
                            contexts.TryAdd(contextId, (frame, true));
                        }
                        // Each queued id still unknown gets a non-default placeholder, so Deliver
                        // drops it and later calls from it skip the queue; TryAdd leaves existing
                        // entries unchanged.
                        foreach (var (waitingId, _) in waitingForContext)
                        {
                            if (contexts.Count < 512)
                            {
                                contexts.TryAdd(waitingId, (string.Empty, false));
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failed lookup still falls through to draining the queue.
            if (!DevToolsMessageIds.TryHeal(
                browser.IsDisposed ? null : browser.GetBrowser(), ex))
            {
                CrashLog.Write("Page context lookup failed", ex);
            }
        }
        // resolving is cleared under the same lock as the empty check, so a payload queued
        // meanwhile is still delivered by this loop; after disposal the rest is discarded.
        while (true)
        {
            (int ContextId, string Payload) item;
            lock (gate)
            {
                if (disposed || waitingForContext.Count == 0)
                {
                    waitingForContext.Clear();
                    resolving = false;
                    return;
                }
                item = waitingForContext.Dequeue();
            }
            Deliver(item.ContextId, item.Payload);
        }
    }

    public void Dispose()
    {
        DevToolsClient? devTools;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            // Setting disposed first under the lock stops the callbacks and the Start continuation
            // from using the client.
            disposed = true;
            devTools = client;
            client = null;
        }
        browser.IsBrowserInitializedChanged -= Initialized;
        // No client exists if Start never obtained one.
        if (devTools is null)
        {
            return;
        }
        devTools.Page.FrameNavigated -= FrameNavigated;
        devTools.Runtime.ExecutionContextCreated -= ContextCreated;
        devTools.Runtime.ExecutionContextDestroyed -= ContextDestroyed;
        devTools.Runtime.ExecutionContextsCleared -= ContextsCleared;
        devTools.Runtime.BindingCalled -= BindingCalled;
        try
        {
            devTools.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
