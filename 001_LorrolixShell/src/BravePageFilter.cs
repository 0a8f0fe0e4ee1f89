/*
 * Filters pages in one Chromium browser through its DevTools session: every http or https document
 * request is paused, cosmetic rules for its URL are taken from the tracker protection engine, and
 * scripts that run on new documents are registered before the request is continued. Frames,
 * isolated-world execution contexts, per-URL documents and the navigation generation are shared
 * state under gate, while scriptGate serializes edits to the registered-script list. A binding in
 * a random isolated world sends class and id tokens back, which are matched against generic
 * selectors and pushed into the page through Runtime.evaluate. InitializeAsync must finish and set
 * ready before documents are filtered, and Dispose or a DevTools event error cancels lifetime and
 * tears the observer down once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.Json;
using CefSharp;
using CefSharp.DevTools;
using CefSharp.DevTools.Fetch;
using CefSharp.DevTools.Page;
using CefSharp.DevTools.Runtime;
using System.Threading;
using System.Threading.Tasks;
using CefSharp.Wpf.HwndHost;
using ResourceType = CefSharp.DevTools.Network.ResourceType;

namespace Lorrolix.Shell;

// Applies Brave cosmetic filters and scriptlets to tracker-protected
// documents. Scripts are registered per document and are retired on
// navigation.
internal sealed class BravePageFilter : IDisposable
{
    /// <summary>
    /// Caps the per-URL rule cache; at the limit ProcessDocumentAsync drops one entry before adding
    /// another.
    /// </summary>
    private const int MaximumDocuments = 64;
    /// <summary>
    /// Subframe documents are filtered only while paused holds at most this many requests, counting
    /// the one just added.
    /// </summary>
    private const int MaximumPendingDocuments = 32;
    /// <summary>
    /// Bounds both tracked frames and isolated-world contexts; the main frame is still recorded
    /// past the limit.
    /// </summary>
    private const int MaximumContexts = 256;
    /// <summary>
    /// A classes or ids array longer than this is rejected whole by ReadTokens, not truncated.
    /// </summary>
    private const int MaximumTokensPerMessage = 256;
    /// <summary>
    /// Upper size of each per-context seen set (classes and ids separately); tokens past it are
    /// ignored.
    /// </summary>
    private const int MaximumTokensPerDocument = 16384;
    /// <summary>
    /// Binding payloads longer than this many characters are dropped before any parsing.
    /// </summary>
    private const int MaximumPayloadLength = 98304;

    private readonly ChromiumWebBrowser browser;
    private readonly TrackerProtection protection;
    /// <summary>
    /// Passed to every GetSiteProtectionEnabled call so site exceptions are judged for this
    /// session.
    /// </summary>
    private readonly string privateSessionId;
    /// <summary>
    /// Guards frames, contexts, documents, mainFrameId, topUrl, coverage, generation and the ready
    /// and disposed flags.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Cancelled by Dispose, ObservationFailed and CleanupObserverAsync; every timeout here is
    /// linked to it so those paths abort pending waits.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Single-holder lock for the scripts list; initialization and observer cleanup also hold it so
    /// no document is processed during setup or while registrations are revoked.
    /// </summary>
    private readonly SemaphoreSlim scriptGate = new(1, 1);
    /// <summary>
    /// Keyed by Fetch request id so a duplicate pause event is ignored, and so Dispose can continue
    /// every request still held.
    /// </summary>
    private readonly ConcurrentDictionary<string, PausedDocument> paused =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Set once initialization subscribes; CleanupObserverAsync clears it only if it still refers
    /// to the observer being torn down.
    /// </summary>
    private DevToolsClient? client;
    /// <summary>
    /// Memoized so every InitializeAsync caller shares one setup task, including a failed one.
    /// </summary>
    private Task? initialization;
    private readonly Dictionary<string, FrameState> frames = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the numeric execution context id from CDP; only contexts of worldName are stored.
    /// </summary>
    private readonly Dictionary<int, ContextState> contexts = new();
    /// <summary>
    /// Keyed by fragment-less document URL and looked up through the URL recorded on the frame.
    /// </summary>
    private readonly Dictionary<string, DocumentState> documents = new(StringComparer.Ordinal);
    /// <summary>
    /// New-document scripts this instance registered, with the document URL each was registered
    /// for.
    /// </summary>
    private readonly List<RegisteredScript> scripts = new();
    /// <summary>
    /// The GUID in the names below differs for each filter instance, so ExecutionContextCreated and
    /// BindingCalled match only this instance's world and binding.
    /// </summary>
    private readonly string worldName =
        "lorrolix.brave.cosmetics." + Guid.NewGuid().ToString("N");
    private readonly string bindingName =
        "__lorrolixBraveTokens_" + Guid.NewGuid().ToString("N");
    private readonly string receiverName =
        "__lorrolixBraveStyles_" + Guid.NewGuid().ToString("N");
    private readonly string scriptletSentinel =
        "__lorrolixBraveScriptlets_" + Guid.NewGuid().ToString("N");
    private string mainFrameId = "";
    private string topUrl = "";
    /// <summary>
    /// Written with a null LoaderId once a main document's scripts are sent, then given the loader
    /// id by FrameNavigated; HasCurrentDocumentFilters needs that final form.
    /// </summary>
    private (string Url, long Generation, string FrameId, string? LoaderId)? mainDocumentCoverage;
    /// <summary>
    /// Raised for each new main navigation and on observation failure; any work stamped with an
    /// older value fails IsCurrent or TryGetDocument and is dropped.
    /// </summary>
    private long navigationGeneration;
    /// <summary>
    /// 0 until CleanupObserverAsync first runs, then 1; RequestPaused stops classifying documents
    /// once it is set.
    /// </summary>
    private int cleanupStarted;
    /// <summary>
    /// True from the start of a main navigation until FrameNavigated for the main frame; while set,
    /// subframe requests are not filtered.
    /// </summary>
    private bool mainNavigationPending;
    private bool disposed;
    private bool ready;

    public BravePageFilter(
        ChromiumWebBrowser browser,
        TrackerProtection protection,
        string privateSessionId)
    {
        this.browser = browser;
        this.protection = protection;
        this.privateSessionId = privateSessionId;
    }

    internal bool IsReady
    {
        get
        {
            lock (gate)
            {
                return ready && !disposed;
            }
        }
    }

    /// <summary>
    /// True only when the current main document had its scripts sent and committed: coverage must
    /// match topUrl, the generation and the main frame, and carry a loader id that the frame still
    /// has. For example, coverage (u, 5, F, null) reads false until FrameNavigated records loader
    /// L, and a later navigation that changes the frame's loader makes it false again.
    /// </summary>
    internal bool HasCurrentDocumentFilters
    {
        get
        {
            lock (gate)
            {
                return ready && !disposed && mainDocumentCoverage is { } coverage
                    && coverage.Url == topUrl
                    && coverage.Generation == navigationGeneration
                    && !string.IsNullOrEmpty(coverage.LoaderId)
                    && coverage.FrameId == mainFrameId
                    && frames.TryGetValue(coverage.FrameId, out var frame)
                    && frame.LoaderId == coverage.LoaderId;
            }
        }
    }

    /// <summary>
    /// The bench switch returns a completed task without starting setup, so ready stays false and
    /// documents pass through unfiltered.
    /// </summary>
    public Task InitializeAsync()
    {
        // Measurement can exclude the shield; site exceptions remain live.
        if (BenchSwitches.Off("shieldpage"))
        {
            return Task.CompletedTask;
        }

        lock (gate)
        {
            return initialization ??= InitializeCoreAsync();
        }
    }

    /// <summary>
    /// Prepares filters for a main-frame navigation before any request is paused, running
    /// ProcessDocumentAsync with intercepted false so no Fetch continue is sent. The tab's native
    /// navigation version is captured so every later check aborts if the tab has started another
    /// navigation meanwhile. The whole wait is bounded to two seconds.
    /// </summary>
    internal async Task PrepareMainDocumentAsync(string address)
    {
        var view = browser as TabWebBrowser;
        var navigationVersion = view?.NativeNavigationVersion;
        bool NavigationIsCurrent() => view is null || view.NativeNavigationVersion == navigationVersion;

        // Scope, not a host prefix: deceptive and non-DNS origins are
        // ignored before any document through which they could mutate
        // filter state.
        var url = DocumentUrl(address);
        if (!IsPublicWebAddress(url)
            || !protection.GetSiteProtectionEnabled(url, privateSessionId)
            || PageRescue.SkipsScripts(url))
        {
            return;
        }

        // Linked to lifetime so disposal ends the wait; the catch blocks below use that to tell
        // disposal from a timeout.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            // InitializeAsync runs on the browser's dispatcher thread; the outer wait yields the
            // initialization task, and a task still running means this document proceeds without
            // being held.
            var initializing = await ObservedTasks.WaitObservedAsync(browser.Dispatcher.InvokeAsync(InitializeAsync).Task, timeout.Token).ConfigureAwait(false);
            if (!initializing.IsCompleted)
            {
                StartupTrace.Mark("filter: first document not held");
                return;
            }
            await ObservedTasks.WaitObservedAsync(initializing, timeout.Token).ConfigureAwait(false);

            DevToolsClient? observer;
            PausedDocument pausedDocument;
            lock (gate)
            {
                // Needs a completed initialization and a known main frame; if the frame tree has
                // not been seen there is nothing to stamp.
                if (!ready || disposed || !NavigationIsCurrent() || string.IsNullOrEmpty(mainFrameId)
                    || !frames.TryGetValue(mainFrameId, out var frame))
                {
                    return;
                }

                // A pending main navigation to the same URL in this generation whose scripts were
                // already sent is not processed a second time.
                if (mainNavigationPending
                    && mainDocumentCoverage is { } pending
                    && pending.Url == url
                    && pending.Generation == navigationGeneration
                    && pending.FrameId == mainFrameId)
                {
                    return;
                }

                // Starts a new generation exactly as RequestPaused does for a main request: cached
                // documents and contexts belong to the previous page and are dropped.
                observer = client;
                topUrl = url;
                navigationGeneration++;
                mainNavigationPending = true;
                mainDocumentCoverage = null;
                documents.Clear();
                contexts.Clear();
                // Recording the URL on the main frame lets TryGetDocument find this document's
                // rules once the frame's contexts report in.
                frames[mainFrameId] = frame with { Url = url };
                pausedDocument = new PausedDocument(string.Empty, mainFrameId, url)
                {
                    Main = true,
                    Eligible = true,
                    TopUrl = url,
                    Generation = navigationGeneration,
                    NavigationIsCurrent = NavigationIsCurrent
                };
            }

            if (observer is not null)
            {
                await ProcessDocumentAsync(observer, pausedDocument, intercepted: false, timeout.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException)
        {
            Trace.TraceWarning(
                "Shield initial document preparation timed out; navigation continued.");
        }
    }

    /// <summary>
    /// Sets up observation in a fixed order: wait for the engine, take scriptGate so no document is
    /// processed half-initialized, create the client, subscribe handlers before enabling domains so
    /// no event is lost, enable Page, read the frame tree, enable Runtime, add the binding, then
    /// enable Fetch interception. ready becomes true only after every step succeeded within fifteen
    /// seconds.
    /// </summary>
    private async Task InitializeCoreAsync()
    {
        if (browser.IsDisposed || !browser.IsBrowserInitialized)
        {
            return;
        }

        DevToolsClient? observer = null;
        bool acquired = false;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            StartupTrace.Mark("filter: init core start");
            await protection.Engine.Initialization.WaitAsync(timeout.Token).ConfigureAwait(false);
            StartupTrace.Mark("filter: engine ready");
            if (!protection.Engine.IsReady || timeout.IsCancellationRequested)
            {
                return;
            }
            await scriptGate.WaitAsync(timeout.Token).ConfigureAwait(false);
            acquired = true;
            timeout.Token.ThrowIfCancellationRequested();
            observer = browser.GetDevToolsClient();
            lock (gate)
            {
                // Disposal raced setup: the new client is discarded and the finally block still
                // releases scriptGate.
                if (disposed)
                {
                    observer.Dispose();
                    return;
                }
                client = observer;
            }

            observer.Page.FrameAttached += FrameAttached;
            observer.Page.FrameDetached += FrameDetached;
            observer.Page.FrameNavigated += FrameNavigated;
            observer.Runtime.ExecutionContextCreated += ExecutionContextCreated;
            observer.Runtime.ExecutionContextDestroyed += ExecutionContextDestroyed;
            observer.Runtime.ExecutionContextsCleared += ExecutionContextsCleared;
            observer.Runtime.BindingCalled += BindingCalled;
            observer.Fetch.RequestPaused += RequestPaused;
            observer.DevToolsEventError += ObservationFailed;

            timeout.Token.ThrowIfCancellationRequested();
            var browserCore = browser.IsDisposed ? null : browser.GetBrowser();
            var pageEnabled = await DevToolsMessageIds.SendAsync(browserCore,
                () => ObservedTasks.WaitObservedAsync(observer.Page.EnableAsync(), timeout.Token)).ConfigureAwait(false);
            StartupTrace.Mark("filter: Page.enable done");
            if (!pageEnabled.Success)
            {
                throw new InvalidOperationException("CDP page observation unavailable.");
            }

            timeout.Token.ThrowIfCancellationRequested();
            // Seeds frames and mainFrameId from the current tree, since frames loaded before
            // Page.enable produce no attach events.
            GetFrameTreeResponse tree = await DevToolsMessageIds.SendAsync(browserCore,
                () => ObservedTasks.WaitObservedAsync(observer.Page.GetFrameTreeAsync(), timeout.Token)).ConfigureAwait(false);
            lock (gate)
            {
                ObserveFrameTree(tree.FrameTree);
            }

            timeout.Token.ThrowIfCancellationRequested();
            var runtimeEnabled = await DevToolsMessageIds.SendAsync(browserCore,
                () => ObservedTasks.WaitObservedAsync(observer.Runtime.EnableAsync(), timeout.Token)).ConfigureAwait(false);
            StartupTrace.Mark("filter: Runtime.enable done");
            if (!runtimeEnabled.Success)
            {
                throw new InvalidOperationException("CDP execution context observation unavailable.");
            }

            timeout.Token.ThrowIfCancellationRequested();
            // Exposes the binding only in execution contexts named worldName, including ones
            // created later, so page scripts in the main world cannot call it.
            var binding = await DevToolsMessageIds.SendAsync(browserCore,
                () => ObservedTasks.WaitObservedAsync(
                    observer.Runtime.AddBindingAsync(bindingName, null, worldName), timeout.Token)).ConfigureAwait(false);
            if (!binding.Success)
            {
                throw new InvalidOperationException("CDP selector binding unavailable.");
            }

            timeout.Token.ThrowIfCancellationRequested();
            // Pauses only document requests at the request stage for http and https; the false
            // argument leaves authentication requests unhandled.
            var interception = await DevToolsMessageIds.SendAsync(browserCore,
                () => ObservedTasks.WaitObservedAsync(observer.Fetch.EnableAsync([
                    new RequestPattern
                    {
                        UrlPattern = "http://*",
                        ResourceType = ResourceType.Document,
                        RequestStage = RequestStage.Request
                    },
                    new RequestPattern
                    {
                        UrlPattern = "https://*",
                        ResourceType = ResourceType.Document,
                        RequestStage = RequestStage.Request
                    }
                ], false), timeout.Token)).ConfigureAwait(false);
            if (!interception.Success)
            {
                throw new InvalidOperationException("CDP document interception unavailable.");
            }

            lock (gate)
            {
                ready = !disposed && !timeout.IsCancellationRequested;
            }
            StartupTrace.Mark("filter: ready");
        }
        catch (Exception exception)
        {
            Trace.TraceWarning(
                "Brave renderer filtering unavailable: {0}",
                exception.Message);
            lock (gate)
            {
                ready = false;
            }
            // Released before cleanup because CleanupObserverAsync waits on scriptGate; clearing
            // acquired keeps the finally block from releasing it twice.
            if (acquired)
            {
                scriptGate.Release();
                acquired = false;
            }
            if (observer is not null)
            {
                await CleanupObserverAsync(observer).ConfigureAwait(false);
            }
        }
        finally
        {
            if (acquired)
            {
                scriptGate.Release();
            }
        }
    }

    /// <summary>
    /// Depth-first walk so parents are recorded before their children.
    /// </summary>
    private void ObserveFrameTree(FrameTree tree)
    {
        ObserveFrame(tree.Frame);
        foreach (var child in tree.ChildFrames ?? [])
        {
            ObserveFrameTree(child);
        }
    }

    /// <summary>
    /// Creates or replaces a frame's record; an unknown subframe past the cap is skipped, while the
    /// main frame is always taken. A frame without a parent also sets mainFrameId and topUrl, so a
    /// main-frame navigation replaces topUrl with the committed, fragment-less URL.
    /// </summary>
    private void ObserveFrame(Frame frame)
    {
        if (!frames.ContainsKey(frame.Id) && frames.Count >= MaximumContexts
            && !string.IsNullOrEmpty(frame.ParentId))
        {
            // A compromised page cannot create unbounded metadata. An
            // unobserved frame cannot update the trusted main context.
            return;
        }

        frames[frame.Id] = new FrameState(
            frame.ParentId, DocumentUrl(frame.Url), frame.LoaderId);
        if (string.IsNullOrEmpty(frame.ParentId))
        {
            mainFrameId = frame.Id;
            topUrl = DocumentUrl(frame.Url);
        }
    }

    /// <summary>
    /// Adds a placeholder with empty URL and loader id; TryAdd keeps any existing record, and
    /// FrameNavigated fills in the real values.
    /// </summary>
    private void FrameAttached(object? sender, FrameAttachedEventArgs args)
    {
        lock (gate)
        {
            if (disposed || frames.Count >= MaximumContexts)
            {
                return;
            }
            frames.TryAdd(args.FrameId, new FrameState(
                args.ParentFrameId, "", ""));
        }
    }

    /// <summary>
    /// Contexts of the navigated frame belong to its old document and are dropped before the frame
    /// is updated. For the main frame, coverage survives only for a regular navigation that commits
    /// the pending URL in the same generation, and it gains the committed loader id. A redirect to
    /// another URL has already changed topUrl through ObserveFrame, so the URL check fails and
    /// coverage is cleared.
    /// </summary>
    private void FrameNavigated(object? sender, FrameNavigatedEventArgs args)
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            foreach (var context in contexts.Where(pair =>
                         pair.Value.FrameId == args.Frame.Id).Select(pair => pair.Key).ToArray())
            {
                contexts.Remove(context);
            }
            ObserveFrame(args.Frame);
            if (args.Frame.Id == mainFrameId)
            {
                if (args.Type == NavigationType.Navigation && mainNavigationPending
                    && mainDocumentCoverage is { } pending
                    && pending.FrameId == args.Frame.Id && pending.Url == topUrl
                    && pending.Generation == navigationGeneration)
                {
                    mainDocumentCoverage = pending with { LoaderId = args.Frame.LoaderId };
                }
                else
                {
                    mainDocumentCoverage = null;
                }
                mainNavigationPending = false;
            }
        }
    }

    /// <summary>
    /// Removes the detached frame and all its descendants. The loop repeats until a pass adds
    /// nothing, because dictionary order may list a grandchild before its parent: detaching A with
    /// B under A and C under B can take two passes before C is found.
    /// </summary>
    private void FrameDetached(object? sender, FrameDetachedEventArgs args)
    {
        lock (gate)
        {
            var removed = new HashSet<string>(StringComparer.Ordinal) { args.FrameId };
            var grew = true;
            while (grew)
            {
                grew = false;
                foreach (var frame in frames)
                {
                    if (frame.Value.ParentId is { } parent && removed.Contains(parent) && removed.Add(frame.Key))
                    {
                        grew = true;
                    }
                }
            }
            foreach (var frame in removed)
            {
                frames.Remove(frame);
            }
            foreach (var context in contexts.Where(pair => removed.Contains(pair.Value.FrameId))
                                               .Select(pair => pair.Key).ToArray())
            {
                contexts.Remove(context);
            }
        }
    }

    /// <summary>
    /// AuxData is untyped, so it is round-tripped through JSON to read frameId; a context is stored
    /// only when its frame is already known and the context cap is not reached.
    /// </summary>
    private void ExecutionContextCreated(object? sender, ExecutionContextCreatedEventArgs args)
    {
        // The preferred frame-scoped signal: exactly the frame named in
        // auxData, under Lorrolix's random isolated-world name.
        if (args.Context.Name != worldName || string.IsNullOrEmpty(args.Context.UniqueId))
        {
            return;
        }
        try
        {
            var data = JsonSerializer.SerializeToElement(args.Context.AuxData);
            if (!data.TryGetProperty("frameId", out var frameElement)
                || frameElement.ValueKind != JsonValueKind.String)
            {
                return;
            }
            var frameId = frameElement.GetString();
            if (string.IsNullOrEmpty(frameId))
            {
                return;
            }
            lock (gate)
            {
                if (disposed || contexts.Count >= MaximumContexts
                    || !frames.ContainsKey(frameId))
                {
                    return;
                }
                // The unique id is kept because ProcessTokensAsync targets the context by it
                // rather than by the numeric id.
                contexts[args.Context.Id] = new ContextState(
                    frameId, args.Context.UniqueId);
            }
        }
        catch (Exception)
        {
            // Unknown shape: no context is trusted.
        }
    }

    private void ExecutionContextDestroyed(object? sender,
        ExecutionContextDestroyedEventArgs args)
    {
        lock (gate)
        {
            contexts.Remove(args.ExecutionContextId);
        }
    }

    private void ExecutionContextsCleared(object? sender, EventArgs args)
    {
        lock (gate)
        {
            contexts.Clear();
        }
    }

    /// <summary>
    /// Runs for each paused document request. Under gate the request is classified: it is the main
    /// document only when it targets the main frame with no parent, and a subframe is filtered only
    /// when no main navigation is pending and the pause count is within its cap. A main request
    /// starts a new generation and clears cached documents and contexts. Requests that are not
    /// eligible, or whose frame is unknown, are still handed on so they get continued.
    /// </summary>
    private void RequestPaused(object? sender, RequestPausedEventArgs args)
    {
        // The paused request is continued once its document has been
        // processed.
        var observer = client;
        if (observer is null)
        {
            return;
        }
        var request = new PausedDocument(
            args.RequestId, args.FrameId, DocumentUrl(args.Request.Url));
        if (!paused.TryAdd(request.RequestId, request))
        {
            return;
        }
        lock (gate)
        {
            if (!disposed && Volatile.Read(in cleanupStarted) == 0
                && frames.TryGetValue(request.FrameId, out var frame))
            {
                request.Main = request.FrameId == mainFrameId && string.IsNullOrEmpty(frame.ParentId);
                request.Eligible = request.Main || (!mainNavigationPending
                    && paused.Count <= MaximumPendingDocuments);
                if (request.Eligible)
                {
                    if (request.Main)
                    {
                        topUrl = request.Url;
                        navigationGeneration++;
                        mainDocumentCoverage = null;
                        mainNavigationPending = true;
                        documents.Clear();
                        contexts.Clear();
                    }
                    request.TopUrl = topUrl;
                    request.Generation = navigationGeneration;
                    frames[request.FrameId] = frame with { Url = request.Url };
                    foreach (var context in contexts.Where(pair =>
                                 pair.Value.FrameId == request.FrameId).Select(pair => pair.Key).ToArray())
                    {
                        contexts.Remove(context);
                    }
                }
            }
        }
        // Processing runs on the thread pool so the event handler returns at once;
        // ProcessDocumentAsync always continues the request in its finally block.
        _ = Task.Run(() => ProcessDocumentAsync(observer, request));
    }

    /// <summary>
    /// Handles one document within four seconds, linked to lifetime and the caller's token. Under
    /// scriptGate it checks the generation, retires old scripts, re-checks scope against the top
    /// URL stamped on the request, computes rules, caches them, and sends scriptlet and cosmetic
    /// registrations. Whatever happens, scriptGate is released before the paused request is
    /// continued and removed from paused.
    /// </summary>
    private async Task ProcessDocumentAsync(
        DevToolsClient observer,
        PausedDocument request,
        bool intercepted = true,
        CancellationToken cancellation = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        bool acquired = false;
        var clock = Stopwatch.StartNew();
        void Step(string name)
        {
            ShieldTrace.Step(request.Url, name, clock);
        }
        try
        {
            if (request.Eligible)
            {
                var authorityTopUrl = request.TopUrl;
                var expectedGeneration = request.Generation;
                await scriptGate.WaitAsync(timeout.Token).ConfigureAwait(false);
                acquired = true;
                Step("gate");
                if (!IsCurrent(expectedGeneration, request.NavigationIsCurrent))
                {
                    return;
                }

                // A main document retires every registration; a subframe retires only those for
                // its own URL so the next load of that URL doesn't run stale scripts.
                await RetireScriptsAsync(
                        observer, request.Main ? null : request.Url, timeout.Token)
                    .ConfigureAwait(false);
                Step("retire");
                if (!IsPublicWebAddress(request.Url) || !IsPublicWebAddress(authorityTopUrl)
                    || !protection.GetSiteProtectionEnabled(authorityTopUrl, privateSessionId)
                    || PageRescue.SkipsScripts(authorityTopUrl)
                    || !IsCurrent(expectedGeneration, request.NavigationIsCurrent))
                {
                    return;
                }

                // Read before computing rules: if the engine updates while GetCosmetics runs, the
                // stored timestamp no longer matches and TryGetDocument treats the document as
                // stale.
                var documentUpdated = protection.Engine.LastUpdatedUtc;
                var rules = await ObservedTasks.WaitObservedAsync(Task.Run(() =>
                    protection.Engine.GetCosmetics(request.Url), timeout.Token), timeout.Token).ConfigureAwait(false);
                Step("rules");
                if (!IsCurrent(expectedGeneration, request.NavigationIsCurrent)
                    || !protection.GetSiteProtectionEnabled(authorityTopUrl, privateSessionId))
                {
                    return;
                }
                lock (gate)
                {
                    // At the cap one entry is removed, the first key the dictionary enumerates,
                    // before the new rules are stored.
                    if (documents.Count >= MaximumDocuments)
                    {
                        documents.Remove(documents.Keys.First());
                    }
                    documents[request.Url] = new DocumentState(
                        request.Url, authorityTopUrl, expectedGeneration,
                        documentUpdated, rules);
                }

                // Keeps at most 127 registrations before adding new ones by removing from the
                // front of the list, where the earliest registrations sit.
                while (scripts.Count >= 128)
                {
                    await RemoveScriptAsync(observer, scripts[0], timeout.Token).ConfigureAwait(false);
                }

                // Scriptlets pass no world name, so they run in the page's main world; cosmetics
                // below go into the isolated world that carries the binding.
                if (!string.IsNullOrWhiteSpace(rules.InjectedScript))
                {
                    SendScriptRegistration(observer, request.Url,
                        BraveRendererScripts.Scriptlets(request.Url, authorityTopUrl,
                            scriptletSentinel, rules.InjectedScript), null,
                        expectedGeneration, request.NavigationIsCurrent);
                }
                Step("scriptlets sent");

                SendScriptRegistration(observer, request.Url,
                    BraveRendererScripts.Cosmetics(request.Url, authorityTopUrl,
                        bindingName, receiverName, rules), worldName,
                    expectedGeneration, request.NavigationIsCurrent);
                Step("cosmetics sent");
                timeout.Token.ThrowIfCancellationRequested();
                lock (gate)
                {
                    // Only the main document of the current generation and tab navigation writes
                    // coverage, still without a loader id until FrameNavigated confirms the
                    // commit.
                    if (!disposed && request.Main && request.FrameId == mainFrameId
                        && expectedGeneration == navigationGeneration
                        && topUrl == request.Url
                        && (request.NavigationIsCurrent is null || request.NavigationIsCurrent()))
                    {
                        mainDocumentCoverage = (request.Url, expectedGeneration, request.FrameId, null);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A slow CDP page or exotic ruleset stays cancelled and
            // uninjected for this load. Keep its existing registrations.
            Step("TIMEOUT");
        }
        catch (Exception exception)
        {
            Step("failed: " + exception.Message);
            Trace.TraceWarning("Brave document filtering failed open: {0}", exception.Message);
        }
        finally
        {
            if (acquired)
            {
                scriptGate.Release();
            }
            // Only intercepted requests exist in Fetch; PrepareMainDocumentAsync passes false
            // because it has no request id to continue.
            if (intercepted)
            {
                await ContinueAsync(observer, request).ConfigureAwait(false);
                Step("continued");
                paused.TryRemove(request.RequestId, out _);
            }
        }
    }

    /// <summary>
    /// The navigation predicate is called while gate is held, so it must not take gate itself.
    /// </summary>
    private bool IsCurrent(
        long generation,
        Func<bool>? navigationIsCurrent = null)
    {
        lock (gate)
        {
            return !disposed && generation == navigationGeneration
                && (navigationIsCurrent is null || navigationIsCurrent());
        }
    }

    private async Task RegisterScriptAsync(
        DevToolsClient observer,
        string url,
        string source,
        string? world,
        long generation, CancellationToken cancellation,
        Func<bool>? navigationIsCurrent = null)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!IsCurrent(generation, navigationIsCurrent))
        {
            return;
        }

        var operation = observer.Page.AddScriptToEvaluateOnNewDocumentAsync(
            source, world, false, false);
        AddScriptToEvaluateOnNewDocumentResponse response;
        try
        {
            response = await operation.WaitAsync(cancellation).ConfigureAwait(false);
        }
        catch
        {
            _ = RemoveLateScriptAsync(observer, operation);
            throw;
        }
        if (string.IsNullOrEmpty(response.Identifier))
        {
            throw new InvalidOperationException("CDP returned no script identifier.");
        }
        var script = new RegisteredScript(response.Identifier, url);
        scripts.Add(script);
        if (cancellation.IsCancellationRequested || !IsCurrent(generation, navigationIsCurrent))
        {
            using var cleanupTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            await RemoveScriptAsync(observer, script, cleanupTimeout.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Starts the CDP call now but does not wait for its reply. The caller holds scriptGate, and
    /// FileRegistrationAsync needs scriptGate to record the identifier, so awaiting it here would
    /// block forever.
    /// </summary>
    private void SendScriptRegistration(
        DevToolsClient observer,
        string url,
        string source,
        string? world,
        long generation,
        Func<bool>? navigationIsCurrent)
    {
        var operation = observer.Page.AddScriptToEvaluateOnNewDocumentAsync(
            source, world, false, false);
        _ = FileRegistrationAsync(
            observer, operation, url, generation, navigationIsCurrent);
    }

    /// <summary>
    /// Waits up to thirty seconds or until lifetime ends for the identifier. On failure the
    /// still-pending call is handed to RemoveLateScriptAsync so a late identifier is revoked. Once
    /// recorded under scriptGate, a registration whose generation has moved on is removed at once.
    /// </summary>
    private async Task FileRegistrationAsync(
        DevToolsClient observer,
        Task<AddScriptToEvaluateOnNewDocumentResponse> operation,
        string url,
        long generation,
        Func<bool>? navigationIsCurrent)
    {
        AddScriptToEvaluateOnNewDocumentResponse response;
        try
        {
            response = await operation
                .WaitAsync(TimeSpan.FromSeconds(30), lifetime.Token)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            _ = RemoveLateScriptAsync(observer, operation);
            return;
        }
        if (string.IsNullOrEmpty(response.Identifier))
        {
            return;
        }
        var script = new RegisteredScript(response.Identifier, url);
        bool acquired = false;
        try
        {
            await scriptGate.WaitAsync(lifetime.Token).ConfigureAwait(false);
            acquired = true;
            scripts.Add(script);
            if (!IsCurrent(generation, navigationIsCurrent))
            {
                using var cleanupTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await RemoveScriptAsync(observer, script, cleanupTimeout.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            if (acquired)
            {
                scriptGate.Release();
            }
        }
    }

    /// <summary>
    /// Has no timeout of its own; it removes the script only if the CDP call eventually returns an
    /// identifier, and any error is ignored.
    /// </summary>
    private static async Task RemoveLateScriptAsync(
        DevToolsClient observer,
        Task<AddScriptToEvaluateOnNewDocumentResponse> operation)
    {
        try
        {
            var response = await operation.ConfigureAwait(false);
            if (!string.IsNullOrEmpty(response.Identifier))
            {
                await observer.Page.RemoveScriptToEvaluateOnNewDocumentAsync(response.Identifier).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task RetireScriptsAsync(
        DevToolsClient observer,
        string? url,
        CancellationToken cancellation)
    {
        // Snapshot first, because RemoveScriptAsync removes entries from scripts while this loop
        // runs.
        foreach (var script in scripts.Where(item => url is null || item.Url == url).ToArray())
        {
            await RemoveScriptAsync(observer, script, cancellation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops the script from the list synchronously and sends the CDP removal without waiting, so
    /// the returned task is already complete and callers never wait on the browser.
    /// </summary>
    private Task RemoveScriptAsync(
        DevToolsClient observer,
        RegisteredScript script,
        CancellationToken cancellation)
    {
        scripts.Remove(script);
        // Observing the removal's delivery never delays navigation or
        // browser teardown.
        _ = ObserveRemovalAsync(observer.Page.RemoveScriptToEvaluateOnNewDocumentAsync(script.Identifier));
        return Task.CompletedTask;
    }

    private static async Task ObserveRemovalAsync(Task removal)
    {
        try
        {
            // Waits at most thirty seconds and ignores any error, so an unanswered removal leaves
            // nothing unobserved.
            await removal.WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The Continued flag makes continuation happen at most once per request, whether it comes from
    /// ProcessDocumentAsync or from Dispose; the CDP call is bounded to two seconds and errors are
    /// ignored.
    /// </summary>
    private static async Task ContinueAsync(
        DevToolsClient observer, PausedDocument request)
    {
        if (Interlocked.Exchange(ref request.Continued, 1) != 0)
        {
            return;
        }
        try
        {
            await ObservedTasks.WaitObservedAsync(observer.Fetch.ContinueRequestAsync(request.RequestId), TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Accepts only this instance's binding in a context whose document is current. Busy allows one
    /// ProcessTokensAsync per context: a message that arrives while one is running is dropped, not
    /// queued. Documents marked Generichide get no generic selectors.
    /// </summary>
    private void BindingCalled(object? sender, BindingCalledEventArgs args)
    {
        if (args.Name != bindingName || args.Payload.Length > MaximumPayloadLength)
        {
            return;
        }

        ContextState? context;
        DocumentState? document;
        lock (gate)
        {
            if (!TryGetDocument(
                    args.ExecutionContextId, out context, out document)
                || document!.Rules.Generichide
                || Interlocked.CompareExchange(ref context!.Busy, 1, 0) != 0)
            {
                return;
            }
        }

        var payload = args.Payload;
        var contextId = args.ExecutionContextId;
        _ = Task.Run(() =>
            ProcessTokensAsync(contextId, context!, document!, payload));
    }

    /// <summary>
    /// Caller must hold gate. Follows context to frame to cached document by the frame's URL, and
    /// accepts the document only if it is from the current generation, was built with the engine's
    /// current rules, shares the current top URL and sits at a public address; site protection is
    /// checked last.
    /// </summary>
    private bool TryGetDocument(
        int contextId,
        out ContextState? context,
        out DocumentState? document)
    {
        context = null;
        document = null;
        if (!disposed
            && contexts.TryGetValue(contextId, out context)
            && frames.TryGetValue(context.FrameId, out var frame)
            && documents.TryGetValue(frame.Url, out document)
            && document.Generation == navigationGeneration
            && document.EngineUpdated == protection.Engine.LastUpdatedUtc
            && document.TopUrl == topUrl && IsPublicWebAddress(frame.Url))
        {
            return protection.GetSiteProtectionEnabled(
                document.TopUrl, privateSessionId);
        }
        return false;
    }

    /// <summary>
    /// Parses the payload with depth limited to 4 and requires a positive integer sequence above
    /// the context's last one: after 2, a message with 3 is accepted and a repeat of 2 is ignored.
    /// Tokens are read under gate, selectors are computed outside it, and the context and document
    /// are checked again before the result is sent. Busy is cleared in every case.
    /// </summary>
    private async Task ProcessTokensAsync(
        int contextId,
        ContextState context,
        DocumentState document,
        string payload)
    {
        try
        {
            using var message = JsonDocument.Parse(payload, new JsonDocumentOptions
            {
                MaxDepth = 4
            });
            var data = message.RootElement;
            if (data.ValueKind != JsonValueKind.Object
                || !data.TryGetProperty("sequence", out var sequenceElement)
                || !sequenceElement.TryGetInt64(out var sequence)
                || sequence <= 0)
            {
                return;
            }
            string[] classes;
            string[] ids;
            lock (gate)
            {
                // Reference checks reject work whose context or document was replaced by a newer
                // navigation while the message waited.
                if (!TryGetDocument(contextId, out var current, out var currentDocument)
                    || !ReferenceEquals(current, context)
                    || !ReferenceEquals(currentDocument, document)
                    || sequence <= context.LastSequence)
                {
                    return;
                }
                context.LastSequence = sequence;
                // The per-context seen sets make each class or id reach the engine once per
                // context; repeats come back empty.
                classes = ReadTokens(data, "classes", context.Classes);
                ids = ReadTokens(data, "ids", context.Ids);
            }

            var selectors = classes.Length == 0 && ids.Length == 0
                ? Array.Empty<string>()
                : protection.Engine.GetSelectors(
                    classes, ids, document.Rules.Exceptions);
            // Defensive: Engine already caps each list.
            selectors = BraveRendererScripts.BoundedSelectors(selectors);

            DevToolsClient? observer;
            lock (gate)
            {
                if (!TryGetDocument(contextId, out var current, out var currentDocument)
                    || !ReferenceEquals(current, context)
                    || !ReferenceEquals(currentDocument, document))
                {
                    return;
                }
                observer = client;
            }
            if (observer is null)
            {
                return;
            }
            // Both names and selectors are JSON-serialized, so each becomes a JavaScript string or
            // array literal, giving a call like accept(3, [...]) on the receiver; ?. skips the
            // call when no receiver exists.
            var script = "globalThis["
                + JsonSerializer.Serialize(receiverName)
                + "]?.accept("
                + sequence
                + ","
                + JsonSerializer.Serialize(selectors)
                + ");";
            // Runs in the isolated context addressed by its unique id, with a 1000 ms evaluation
            // limit and exceptions kept silent.
            await ObservedTasks.WaitObservedAsync(observer.Runtime.EvaluateAsync(
                script, silent: true,
                returnByValue: true,
                timeout: 1000, uniqueContextId: context.UniqueId), lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("Brave generic selectors failed open: {0}",
                exception.Message);
        }
        finally
        {
            Volatile.Write(ref context.Busy, 0);
        }
    }

    /// <summary>
    /// Returns only tokens not yet in seen and adds them to it. The whole array is ignored when too
    /// long or when the set is full; items that are not strings, are empty, longer than 256
    /// characters, or contain control or whitespace characters are skipped. For example ["a","a","b
    /// c"] yields ["a"] the first time and nothing the next.
    /// </summary>
    private static string[] ReadTokens(
        JsonElement data,
        string name,
        HashSet<string> seen)
    {
        if (!data.TryGetProperty(name, out var element)
            || element.ValueKind != JsonValueKind.Array
            || element.GetArrayLength() > MaximumTokensPerMessage
            || seen.Count >= MaximumTokensPerDocument)
        {
            return Array.Empty<string>();
        }

        var result = new List<string>();
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var token = item.GetString();
                if (!string.IsNullOrEmpty(token)
                    && token.Length <= 256
                    && !token.Any(char.IsControl) && !token.Any(char.IsWhiteSpace))
                {
                    if (seen.Count >= MaximumTokensPerDocument)
                    {
                        break;
                    }
                    if (seen.Add(token))
                    {
                        result.Add(token);
                    }
                }
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Drops everything from the first '#', so two URLs differing only in fragment share one
    /// document key; null or empty becomes "".
    /// </summary>
    private static string DocumentUrl(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        var fragment = value.IndexOf('#');
        return fragment < 0 ? value : value[..fragment];
    }

    /// <summary>
    /// Requires an absolute http or https URL with a DNS host name that is not loopback, then a
    /// site key with a dot that is not an IP address and not one of the local names or under them.
    /// For example a host ending in .lan is rejected, and a single-label name fails the dot check.
    /// </summary>
    private static bool IsPublicWebAddress(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var document)
            || (document.Scheme != Uri.UriSchemeHttp && document.Scheme != Uri.UriSchemeHttps)
            || document.HostNameType != UriHostNameType.Dns
            || document.IsLoopback)
        {
            return false;
        }

        var host = TrackerProtection.GetSiteKey(url);
        return host is not null
            && host.Contains('.')
            && !IPAddress.TryParse(host, out _)
            && !new[] { "localhost", "local", "internal", "lan", "home.arpa" }
                .Any(domain => host.Equals(domain, StringComparison.OrdinalIgnoreCase)
                    || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs once. State is cleared under gate, lifetime is cancelled to abort pending waits, every
    /// still-paused request is continued, and observer cleanup starts without being awaited; with
    /// no client, only the local state is cleared.
    /// </summary>
    public void Dispose()
    {
        DevToolsClient? observedClient;

        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            ready = false;
            observedClient = client;
            contexts.Clear();
            documents.Clear();
            frames.Clear();
        }

        // Abort late DevTools waits, then release paused documents and
        // clean up the DevTools observer.
        lifetime.Cancel();
        if (observedClient is null)
        {
            return;
        }
        foreach (var request in paused.Values)
        {
            _ = ContinueAsync(observedClient, request);
        }
        _ = CleanupObserverAsync(observedClient);
    }

    /// <summary>
    /// Raising the generation makes every in-flight document and token job fail its next currency
    /// check; cleanup runs on the thread pool, and cleanupStarted keeps it from running twice.
    /// </summary>
    private void ObservationFailed(object? sender, DevToolsErrorEventArgs args)
    {
        // A listener failure may have skipped a DOM, frame, or context
        // mutation. The session is not reused.
        DevToolsClient? observer;
        lock (gate)
        {
            ready = false;
            navigationGeneration++;
            observer = client;
        }
        lifetime.Cancel();
        if (observer is not null)
        {
            _ = Task.Run(() => CleanupObserverAsync(observer));
        }
    }

    /// <summary>
    /// Runs at most once per filter instance. It waits for scriptGate with no timeout so an
    /// in-flight registration finishes first, disables interception, unsubscribes every handler,
    /// revokes each script with a one-second bound, removes the binding, and finally releases
    /// scriptGate, detaches and disposes the client.
    /// </summary>
    private async Task CleanupObserverAsync(DevToolsClient observer)
    {
        if (Interlocked.Exchange(ref cleanupStarted, 1) != 0)
        {
            return;
        }

        lifetime.Cancel();
        // A registration still rolling back on cancellation cannot be
        // orphaned by the detached observer. Wait it out (bounded by
        // its 1-second cleanup timeout) before enumerating.
        await scriptGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Bound the release call so disposal or shutdown cannot wait on a
            // failed listener.
            await ObservedTasks.WaitObservedAsync(observer.Fetch.DisableAsync(), TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The DevTools session is being closed. Remove local observers
            // and still revoke script registrations.
        }
        // Handlers are removed after Fetch.disable so no new pause is classified while
        // interception shuts down.
        observer.Fetch.RequestPaused -= RequestPaused;
        observer.Page.FrameAttached -= FrameAttached;
        observer.Page.FrameDetached -= FrameDetached;
        observer.Page.FrameNavigated -= FrameNavigated;
        observer.Runtime.ExecutionContextCreated -= ExecutionContextCreated;
        observer.Runtime.ExecutionContextDestroyed -= ExecutionContextDestroyed;
        observer.Runtime.ExecutionContextsCleared -= ExecutionContextsCleared;
        observer.Runtime.BindingCalled -= BindingCalled;
        observer.DevToolsEventError -= ObservationFailed;
        try
        {
            foreach (var script in scripts.ToArray())
            {
                try
                {
                    await ObservedTasks.WaitObservedAsync(observer.Page.RemoveScriptToEvaluateOnNewDocumentAsync(script.Identifier), TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // The browser client may have closed first.
                }
            }
            scripts.Clear();
            await ObservedTasks.WaitObservedAsync(observer.Runtime.RemoveBindingAsync(bindingName), TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        finally
        {
            scriptGate.Release();
            lock (gate)
            {
                if (ReferenceEquals(client, observer))
                {
                    client = null;
                }
            }
            observer.Dispose();
        }
    }

    /// <summary>
    /// ParentId empty or null marks the main frame; Url is fragment-less; LoaderId is empty for a
    /// frame known only from an attach event.
    /// </summary>
    private sealed record FrameState(
        string? ParentId,
        string Url,
        string? LoaderId);

    /// <summary>
    /// Url is the document URL that RetireScriptsAsync matches against.
    /// </summary>
    private sealed record RegisteredScript(
        string Identifier,
        string Url);

    /// <summary>
    /// Generation, TopUrl and EngineUpdated let TryGetDocument reject rules cached for an older
    /// page or engine state.
    /// </summary>
    private sealed record DocumentState(
        string Url,
        string TopUrl,
        long Generation,
        DateTimeOffset? EngineUpdated,
        CosmeticRules Rules);

    /// <summary>
    /// Per isolated-world context: the seen class and id sets, the last accepted sequence, and
    /// Busy, which is 0 or 1 and set with Interlocked.
    /// </summary>
    private sealed class ContextState
    {
        public ContextState(string frameId, string uniqueId)
        {
            FrameId = frameId;
            UniqueId = uniqueId;
            Classes = new HashSet<string>(StringComparer.Ordinal);
            Ids = new HashSet<string>(StringComparer.Ordinal);
        }

        internal string FrameId { get; }
        internal string UniqueId { get; }
        internal HashSet<string> Classes { get; }
        internal HashSet<string> Ids { get; }
        internal long LastSequence;
        internal int Busy;
    }

    /// <summary>
    /// RequestId is empty for documents from PrepareMainDocumentAsync; TopUrl and Generation are
    /// stamped under gate when the request is classified, and Continued is 0 until its single
    /// continuation.
    /// </summary>
    private sealed class PausedDocument
    {
        public PausedDocument(string requestId, string frameId, string url)
        {
            RequestId = requestId;
            FrameId = frameId;
            Url = url;
            TopUrl = "";
        }

        internal string RequestId { get; }
        internal string FrameId { get; }
        internal string Url { get; }
        internal string TopUrl;
        internal long Generation;
        internal bool Main;
        internal bool Eligible;
        internal Func<bool>? NavigationIsCurrent;
        internal int Continued;
    }
}
