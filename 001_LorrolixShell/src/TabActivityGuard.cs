/*
 * Decides whether a browser tab can be put to sleep without losing anything, by watching it
 * through a DevTools client, a script injected into each page, and the tab's download callbacks.
 * InitializeAsync enables the Page, WebAudio and Media domains and registers two scripts for every
 * new document: the activity markers in the page's own world, and a flag in a private isolated
 * world that proves the document was watched from its start. Every DevTools event, download change
 * or transfer reservation increments activityRevision under downloadGate. ProbeAsync checks the
 * host-side state, runs ProbeScript and rechecks the revision and frame between its awaits.
 * TryCommitSleep then accepts the probe only if the revision has not moved.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.DevTools;
using CefSharp.DevTools.Page;
using CefSharp.Handler;
using CefSharp.Wpf.HwndHost;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Lorrolix.Shell;

/// <summary>
/// All mutable bookkeeping is shared between DevTools event threads, CEF download callbacks and
/// callers. Changes happen under downloadGate and bump activityRevision, so any probe result taken
/// before a change is rejected.
/// </summary>
sealed class TabActivityGuard : IDisposable
{
    /// <summary>
    /// Runs in the page's main world on every new document. It exposes a frozen, non-writable
    /// window property whose snapshot() reports flags. It wraps RTCPeerConnection constructors, the
    /// getUserMedia and getDisplayMedia capture calls, speechSynthesis.speak and attachShadow in
    /// proxies that set those flags, and it records editing through capture-phase listeners. If any
    /// replacement does not stick, it returns early, so hooksReady stays false and the probe
    /// reports 'watch'. The own-property check at the top makes a second run a no-op, which matters
    /// because CoverYoungDocumentAsync may inject it again.
    /// </summary>
    private const string ActivityMarkersScript = "(() => {\n" +
        "  if (Object.prototype.hasOwnProperty.call(window, '__lorrolixActivityGuard')) return;\n" +
        "  let peerSeen = false, captureSeen = false, speechSeen = false, closedShadowSeen = false, editingSeen = false, hooksReady = false;\n" +
        "  const state = Object.freeze({ snapshot: () => ({ peerSeen, captureSeen, speechSeen, closedShadowSeen, editingSeen, hooksReady }) });\n" +
        "  Object.defineProperty(window, '__lorrolixActivityGuard', { value: state, configurable: false, writable: false });\n" +
        "  // An editor may remove its field or move draft data into application\n" +
        "  // state after input. Remember editing without collecting any values.\n" +
        "  const rememberEditing = event => {\n" +
        "    if (event.composedPath().some(target => target instanceof Element &&\n" +
        "        (target.isContentEditable || target.matches('input,textarea,select')))) editingSeen = true;\n" +
        "  };\n" +
        "  for (const name of ['beforeinput', 'input', 'change', 'compositionstart'])\n" +
        "    document.addEventListener(name, rememberEditing, true);\n" +
        "  for (const name of ['RTCPeerConnection', 'webkitRTCPeerConnection']) {\n" +
        "    const original = window[name];\n" +
        "    if (typeof original !== 'function') continue;\n" +
        "    const replacement = new Proxy(original, { construct(target, args, newTarget) {\n" +
        "      const connection = Reflect.construct(target, args, newTarget);\n" +
        "      peerSeen = true;\n" +
        "      return connection;\n" +
        "    }});\n" +
        "    window[name] = replacement;\n" +
        "    if (window[name] !== replacement) return;\n" +
        "  }\n" +
        "  const observeCapture = (owner, name) => {\n" +
        "    const original = owner[name];\n" +
        "    if (typeof original !== 'function') return true;\n" +
        "    const replacement = new Proxy(original, { apply(target, receiver, args) {\n" +
        "      // Protect the pending permission request as well as successful\n" +
        "      // recording. Permission denials may over-exempt; never discard.\n" +
        "      captureSeen = true;\n" +
        "      return Reflect.apply(target, receiver, args);\n" +
        "    }});\n" +
        "    owner[name] = replacement;\n" +
        "    return owner[name] === replacement;\n" +
        "  };\n" +
        "  if (navigator.mediaDevices) {\n" +
        "    for (const name of ['getUserMedia', 'getDisplayMedia']) {\n" +
        "      if (!observeCapture(navigator.mediaDevices, name)) return;\n" +
        "    }\n" +
        "  }\n" +
        "  for (const name of ['getUserMedia', 'webkitGetUserMedia', 'mozGetUserMedia']) {\n" +
        "    if (!observeCapture(navigator, name)) return;\n" +
        "  }\n" +
        "  const synthesizer = window.speechSynthesis;\n" +
        "  if (synthesizer && typeof synthesizer.speak === 'function') {\n" +
        "    const originalSpeak = synthesizer.speak;\n" +
        "    const replacement = new Proxy(originalSpeak, { apply(target, receiver, args) {\n" +
        "      speechSeen = true;\n" +
        "      return Reflect.apply(target, receiver, args);\n" +
        "    }});\n" +
        "    synthesizer.speak = replacement;\n" +
        "    if (synthesizer.speak !== replacement) return;\n" +
        "  }\n" +
        "  const originalAttachShadow = Element.prototype.attachShadow;\n" +
        "  if (typeof originalAttachShadow === 'function') {\n" +
        "    const replacement = new Proxy(originalAttachShadow, { apply(target, receiver, args) {\n" +
        "      const root = Reflect.apply(target, receiver, args);\n" +
        "      if (root.mode === 'closed') closedShadowSeen = true;\n" +
        "      return root;\n" +
        "    }});\n" +
        "    Element.prototype.attachShadow = replacement;\n" +
        "    if (Element.prototype.attachShadow !== replacement) return;\n" +
        "  }\n" +
        "  hooksReady = true;\n" +
        "})();";

    /// <summary>
    /// Returns null when no marker exists. Otherwise the reason is chosen in priority order:
    /// 'watch' if the hooks are incomplete, then 'call', 'hidden', 'form', then 'leave' for an
    /// onbeforeunload handler. block() only fills an empty reason, so the earliest reason wins. For
    /// example, with the hooks ready, editing seen and a playing video, the result stays 'form'.
    /// The DOM walk recurses into open shadow roots, and the script returns a JSON string with the
    /// scroll offsets.
    /// </summary>
    private const string ProbeScript = "(() => {\n" +
        "  const marker = window.__lorrolixActivityGuard;\n" +
        "  if (!marker || typeof marker.snapshot !== 'function') return null;\n" +
        "  const flags = marker.snapshot();\n" +
        "  let why = !flags.hooksReady ? 'watch' : flags.peerSeen || flags.captureSeen || flags.speechSeen ? 'call' :\n" +
        "      flags.closedShadowSeen ? 'hidden' : flags.editingSeen ? 'form' : typeof window.onbeforeunload === 'function' ? 'leave' : '';\n" +
        "  const block = reason => { if (!why) why = reason; };\n" +
        "  const synthesizer = window.speechSynthesis;\n" +
        "  if (synthesizer && (synthesizer.speaking || synthesizer.pending)) block('call');\n" +
        "  const inspect = root => {\n" +
        "    const focus = root.activeElement;\n" +
        "    if (focus && (focus.isContentEditable || focus.matches('input,textarea,select'))) block('cursor');\n" +
        "    for (const element of root.querySelectorAll('*')) {\n" +
        "      if (element.shadowRoot) inspect(element.shadowRoot);\n" +
        "      if (element.isContentEditable) block('form');\n" +
        "      if (element.tagName === 'CANVAS' || element.matches('iframe,frame,object,embed')) block('part');\n" +
        "      if (element.matches('audio,video') && !element.paused && !element.ended) block('media');\n" +
        "      if (element.tagName === 'TEXTAREA' && (element.value || element.value !== element.defaultValue)) block('form');\n" +
        "      if (element.tagName === 'SELECT' && Array.from(element.options).some(option => option.selected !== option.defaultSelected)) block('form');\n" +
        "      if (element.tagName === 'INPUT') {\n" +
        "        if (element.type === 'checkbox' || element.type === 'radio') {\n" +
        "          if (element.checked !== element.defaultChecked) block('form');\n" +
        "        } else if (element.type === 'file') {\n" +
        "          if (element.files && element.files.length) block('form');\n" +
        "        } else if (!['hidden','button','submit','reset','image'].includes(element.type) && (element.value || element.value !== element.defaultValue)) {\n" +
        "          block('form');\n" +
        "        }\n" +
        "      }\n" +
        "    }\n" +
        "  };\n" +
        "  inspect(document);\n" +
        "  return JSON.stringify({ canSleep: !why, why, scrollX: window.scrollX, scrollY: window.scrollY });\n" +
        "})();";

    /// <summary>
    /// Cap on tracked realtime audio contexts. A new context beyond it fails observation for good
    /// instead of being dropped.
    /// </summary>
    private const int MaximumObservedContexts = 256;
    /// <summary>
    /// Cap on tracked media players. At the cap, TryGetPlayerState evicts a paused entry or refuses
    /// the new player.
    /// </summary>
    private const int MaximumObservedPlayers = 256;
    private readonly ChromiumWebBrowser browser;
    private readonly DownloadService? downloadService;
    private readonly bool isPrivate;
    private readonly string privateScope;
    /// <summary>
    /// Ids of realtime audio contexts seen and not yet destroyed, running or not. Any entry makes
    /// HasAudioOrMediaActivity true. It is read outside the lock by that property, hence the
    /// concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> realtimeContexts = new(StringComparer.Ordinal);
    /// <summary>
    /// Unfinished downloads keyed by CEF browser id and download id. Any entry blocks sleep and
    /// transfers.
    /// </summary>
    private readonly ConcurrentDictionary<(int Browser, int Id), byte> downloads = new();
    /// <summary>
    /// Identifies this tab's downloads to DownloadService, and is closed there on Dispose.
    /// </summary>
    private readonly Guid downloadSource = Guid.NewGuid();
    /// <summary>
    /// A per-guard isolated world name, so the start-of-document flag set there is invisible to the
    /// page and to other guards.
    /// </summary>
    private readonly string coverageWorld = "lorrolix.activity.coverage." + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Realtime contexts currently in the running state. It is only touched under downloadGate and
    /// feeds PublishAudioState.
    /// </summary>
    private readonly HashSet<string> runningAudioContexts = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-player play and audio-track state, read and written only under downloadGate. Tuples are
    /// copies, so handlers must store the updated state back.
    /// </summary>
    private readonly Dictionary<string, (bool IsPlaying, bool HasAudio)> players = new(StringComparer.Ordinal);
    private readonly object downloadGate = new();
    private DevToolsClient? client;
    private Task? initialization;
    private const int MaximumTimeoutRetries = 2;
    /// <summary>
    /// Age limit, measured by performance.now(), for instrumenting a document that was already
    /// loaded when observation began.
    /// </summary>
    private const double YoungDocumentMs = 2_000;
    private volatile bool ready;
    private volatile bool initializationTimedOut;
    /// <summary>
    /// Count of timed-out initializations that have been restarted, checked against
    /// MaximumTimeoutRetries.
    /// </summary>
    private int timeoutRetries;
    /// <summary>
    /// Set by a DevTools error or an audio-context overflow. It is never cleared here, so the guard
    /// stays not ready for good.
    /// </summary>
    private volatile bool observationFailed;
    private volatile bool disposed;
    /// <summary>
    /// Becomes true on the first media player event and is never reset, so any tab that ever had a
    /// player refuses to sleep.
    /// </summary>
    private volatile bool mediaPlayerSeen;
    /// <summary>
    /// Set when CEF reports an invalid download item. It is never cleared here, so the download
    /// state stays unknown and the tab never sleeps.
    /// </summary>
    private volatile bool unknownDownload;
    /// <summary>
    /// Set once any subframe attaches. It is never cleared, because an embedded frame's state can't
    /// be probed.
    /// </summary>
    private volatile bool observedChildFrame;
    private volatile bool transferReserved;
    /// <summary>
    /// Monotonic change counter. ProbeAsync captures it, and TryCommitSleep accepts a probe only
    /// when it is unchanged.
    /// </summary>
    private long activityRevision;
    /// <summary>
    /// Whether this instance currently contributes one to mediaPlayingTabs. It is flipped only on
    /// transitions, so the shared count stays balanced.
    /// </summary>
    private bool currentMediaPlaying;
    /// <summary>
    /// Number of guards across the process whose media is playing, read through AnyMediaPlaying.
    /// </summary>
    private static int mediaPlayingTabs;

    public TabActivityGuard(
        ChromiumWebBrowser browser,
        DownloadService? downloads = null,
        bool isPrivate = false,
        string privateScope = "")
    {
        this.browser = browser;
        downloadService = downloads;
        this.isPrivate = isPrivate;
        this.privateScope = privateScope;
        // The handler keeps a back-reference so CEF download callbacks update this guard's state
        // under its lock.
        DownloadHandler = new GuardDownloadHandler(this);
    }

    public IDownloadHandler DownloadHandler { get; }
    internal Guid DownloadSource => downloadSource;
    /// <summary>
    /// unknownDownload is sticky, so after one invalid item this stays true even when the
    /// dictionary empties.
    /// </summary>
    public bool HasActiveDownloads => unknownDownload || !downloads.IsEmpty;

    /// <summary>
    /// Reserves the tab for a move. The reservation fails while another one is held, while
    /// downloads exist or after disposal. While it is held, new downloads are declined and pending
    /// routed downloads are not continued. The bump invalidates any probe taken earlier.
    /// </summary>
    public bool TryBeginTransfer()
    {
        lock (downloadGate)
        {
            if (disposed || transferReserved || HasActiveDownloads)
                return false;
            transferReserved = true;
            Interlocked.Increment(ref activityRevision);
            return true;
        }
    }

    /// <summary>
    /// Clears the reservation unconditionally, and bumps the revision so probes taken during the
    /// move are rejected.
    /// </summary>
    public void EndTransfer()
    {
        lock (downloadGate)
        {
            transferReserved = false;
            Interlocked.Increment(ref activityRevision);
        }
    }
    /// <summary>
    /// True only after a full successful initialization, and only until a timeout, an observation
    /// failure or disposal.
    /// </summary>
    public bool IsReady => ready && !initializationTimedOut && !observationFailed && !disposed;

    /// <summary>
    /// A live realtime context counts even when suspended, and any player ever seen counts for
    /// good.
    /// </summary>
    public bool HasAudioOrMediaActivity => mediaPlayerSeen || !realtimeContexts.IsEmpty;

    public bool IsAudioPlaying => currentAudioPlaying;
    private volatile bool currentAudioPlaying;
    /// <summary>
    /// Raised from PublishAudioState while downloadGate is held, on whatever thread delivered the
    /// DevTools event or called Dispose, and only when the audible state flips.
    /// </summary>
    public event Action<bool>? CurrentAudioChanged;

    /// <summary>
    /// The probe must say CanSleep and carry the current revision, and no native activity may
    /// exist. For example, a probe taken at revision 7 is refused if a player event has since made
    /// it 8. On success, disposed is set under the lock, so later events, downloads and transfers
    /// are ignored. retire runs after the lock is released.
    /// </summary>
    public bool TryCommitSleep(TabSleepProbe probe, Action retire)
    {
        lock (downloadGate)
        {
            if (!probe.CanSleep ||
                probe.ActivityRevision != Volatile.Read(ref activityRevision) ||
                HasNativeActivity)
            {
                return false;
            }

            disposed = true;
            ready = false;
            Interlocked.Increment(ref activityRevision);
        }
        retire();
        return true;
    }

    /// <summary>
    /// Starts initialization at most once and shares the task between callers. When the bench
    /// switch turns it off, nothing starts, IsReady stays false and every probe refuses.
    /// </summary>
    public Task InitializeAsync()
    {
        if (BenchSwitches.Off("activity")) return Task.CompletedTask;
        return initialization ??= InitializeCoreAsync();
    }

    /// <summary>
    /// Allowed only after a completed attempt that timed out, with the browser still alive, and at
    /// most twice. For example, timeoutRetries goes 0 to 1 to 2, and the third call returns false.
    /// The old client is unhooked and disposed before a fresh attempt replaces the cached task.
    /// </summary>
    public bool TryRetryAfterTimeout()
    {
        if (disposed || observationFailed || !initializationTimedOut ||
            timeoutRetries >= MaximumTimeoutRetries ||
            initialization?.IsCompleted != true ||
            browser.IsDisposed || !browser.IsBrowserInitialized)
            return false;

        timeoutRetries++;
        var oldClient = client;
        client = null;
        DetachClient(oldClient);
        ready = false;
        initializationTimedOut = false;
        initialization = InitializeCoreAsync();
        return true;
    }

    /// <summary>
    /// One 8-second deadline covers every step. Its registration sets initializationTimedOut even
    /// while an await is pending. Each step must succeed before the next, otherwise the method
    /// returns with ready still false.
    /// </summary>
    private async Task InitializeCoreAsync()
    {
        if (disposed || browser.IsDisposed || !browser.IsBrowserInitialized)
            return;

        using var startupDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        using var registration = startupDeadline.Token.Register(() =>
        {
            initializationTimedOut = true;
            ready = false;
        });

        try
        {
            var observer = browser.GetDevToolsClient();
            client = observer;
            // Handlers are attached before the matching Enable call, so events sent as a domain
            // turns on reach them.
            observer.DevToolsEventError += ObservationFailed;
            observer.Page.FrameAttached += ChildFrameAttached;
            var pageEnabled = await ObservedTasks.WaitObservedAsync(
                observer.Page.EnableAsync(), startupDeadline.Token);
            if (disposed || startupDeadline.IsCancellationRequested || !pageEnabled.Success)
                return;

            observer.WebAudio.ContextCreated += ContextCreated;
            observer.WebAudio.ContextChanged += ContextChanged;
            observer.WebAudio.ContextWillBeDestroyed += ContextDestroyed;
            observer.Media.PlayerCreated += PlayerCreated;
            observer.Media.PlayerEventsAdded += PlayerEventsAdded;
            observer.Media.PlayerPropertiesChanged += PlayerPropertiesChanged;

            var audioEnabled = await ObservedTasks.WaitObservedAsync(
                observer.WebAudio.EnableAsync(), startupDeadline.Token);
            if (disposed || startupDeadline.IsCancellationRequested || !audioEnabled.Success)
                return;

            var mediaEnabled = await ObservedTasks.WaitObservedAsync(
                observer.Media.EnableAsync(), startupDeadline.Token);
            if (disposed || startupDeadline.IsCancellationRequested || !mediaEnabled.Success)
                return;

            // runImmediately is false, so this affects only documents created later. The current
            // document is handled by CoverYoungDocumentAsync.
            var markers = await ObservedTasks.WaitObservedAsync(
                observer.Page.AddScriptToEvaluateOnNewDocumentAsync(ActivityMarkersScript,
                    runImmediately: false),
                startupDeadline.Token);
            if (disposed || startupDeadline.IsCancellationRequested ||
                string.IsNullOrEmpty(markers.Identifier))
                return;
            // Close the in-page observer's start gap without exposing
            // an isolated property on the site's shared `window`.
            var observerMarker = await ObservedTasks.WaitObservedAsync(
                observer.Page.AddScriptToEvaluateOnNewDocumentAsync(
                    "Object.defineProperty(globalThis, '__lorrolixObservedFromStart', { value: true });",
                    worldName: coverageWorld, runImmediately: false),
                startupDeadline.Token);
            if (disposed || startupDeadline.IsCancellationRequested ||
                string.IsNullOrEmpty(observerMarker.Identifier))
                return;

            // The guard is ready before covering the current document. Covering failures are
            // swallowed and only leave that document unflagged.
            ready = true;
            await CoverYoungDocumentAsync(observer);
        }
        catch (Exception)
        {
            // An exception leaves the guard not ready. The task still completes normally.
            ready = false;
        }
    }

    /// <summary>
    /// Tries to bring an already loaded main document under observation. It is skipped if the
    /// document has subframes or is already flagged. The marker script is run in the main world
    /// only while the page is younger than YoungDocumentMs. The private flag is set only if the
    /// frame id and loader id still match, proving the same document received the hooks.
    /// </summary>
    private async Task CoverYoungDocumentAsync(DevToolsClient observer)
    {
        try
        {
            var frames = await ObservedTasks.WaitObservedAsync(
                observer.Page.GetFrameTreeAsync(), TimeSpan.FromSeconds(2));
            if (disposed || (frames.FrameTree.ChildFrames is { Count: > 0 }))
                return;
            var frame = frames.FrameTree.Frame;
            var world = await ObservedTasks.WaitObservedAsync(observer.Page.CreateIsolatedWorldAsync(
                    frame.Id, coverageWorld, false),
                TimeSpan.FromSeconds(2));
            var existing = await ObservedTasks.WaitObservedAsync(observer.Runtime.EvaluateAsync(
                    "globalThis.__lorrolixObservedFromStart === true",
                    silent: true, contextId: world.ExecutionContextId, returnByValue: true, timeout: 1000),
                TimeSpan.FromSeconds(2));
            // A true flag means the document was already covered from its start, so nothing is
            // injected.
            if (disposed || existing.ExceptionDetails is not null ||
                JsonSerializer.SerializeToElement(existing.Result.Value).ValueKind == JsonValueKind.True)
                return;
            // No contextId is given, so this runs in the page's default context, where the markers
            // must live. For example, with performance.now() at 1500 it installs the hooks; at
            // 2500 it returns false and the document stays unflagged.
            var markers = await ObservedTasks.WaitObservedAsync(observer.Runtime.EvaluateAsync(
                    "(() => { if (performance.now() > " +
                    YoungDocumentMs.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " || Object.prototype.hasOwnProperty.call(window, '__lorrolixActivityGuard')) return false; " +
                    ActivityMarkersScript + " return !!(" +
                    "window.__lorrolixActivityGuard && window.__lorrolixActivityGuard.snapshot().hooksReady); })()",
                    silent: true, returnByValue: true, timeout: 1000),
                TimeSpan.FromSeconds(2));
            if (disposed || markers.ExceptionDetails is not null ||
                JsonSerializer.SerializeToElement(markers.Result.Value).ValueKind != JsonValueKind.True)
                return;
            var before = await ObservedTasks.WaitObservedAsync(
                observer.Page.GetFrameTreeAsync(), TimeSpan.FromSeconds(2));
            // A changed loader id means a navigation happened, so the hooks went into an earlier
            // document and the flag must not be set.
            if (disposed || before.FrameTree.Frame.Id != frame.Id ||
                before.FrameTree.Frame.LoaderId != frame.LoaderId)
                return;
            await ObservedTasks.WaitObservedAsync(
                observer.Runtime.EvaluateAsync(
                    "Object.defineProperty(globalThis, '__lorrolixObservedFromStart', { value: true });",
                    silent: true, contextId: world.ExecutionContextId, returnByValue: true, timeout: 1000),
                TimeSpan.FromSeconds(2));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Only frames with a parent are subframes. Their attachment sets a sticky flag and invalidates
    /// pending probes.
    /// </summary>
    private void ChildFrameAttached(object? sender, FrameAttachedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.ParentFrameId)) return;
        lock (downloadGate)
        {
            if (disposed) return;
            observedChildFrame = true;
            Interlocked.Increment(ref activityRevision);
        }
    }

    private void ContextCreated(object? sender, CefSharp.DevTools.WebAudio.ContextCreatedEventArgs e) =>
        ObserveContext(e.Context);

    private void ContextChanged(object? sender, CefSharp.DevTools.WebAudio.ContextChangedEventArgs e) =>
        ObserveContext(e.Context);

    /// <summary>
    /// The cap is checked only for new ids. For example, with 256 contexts tracked, a 257th new id
    /// fails observation, so IsReady turns false and the tab never sleeps. Known ids just update. A
    /// context is counted as running only if it is realtime and running, and any other state
    /// removes it.
    /// </summary>
    private void ObserveContext(CefSharp.DevTools.WebAudio.BaseAudioContext context)
    {
        lock (downloadGate)
        {
            if (disposed) return;
            Interlocked.Increment(ref activityRevision);
            if (context.ContextType == CefSharp.DevTools.WebAudio.ContextType.Realtime)
            {
                if (!realtimeContexts.ContainsKey(context.ContextId) &&
                    realtimeContexts.Count >= MaximumObservedContexts)
                {
                    observationFailed = true;
                    ready = false;
                    return;
                }
                realtimeContexts[context.ContextId] = 0;
            }
            if (context.ContextType == CefSharp.DevTools.WebAudio.ContextType.Realtime &&
                context.ContextState == CefSharp.DevTools.WebAudio.ContextState.Running)
            {
                runningAudioContexts.Add(context.ContextId);
            }
            else
            {
                runningAudioContexts.Remove(context.ContextId);
            }
            PublishAudioState();
        }
    }

    /// <summary>
    /// Destroyed contexts leave both sets, which can clear HasAudioOrMediaActivity if no player was
    /// ever seen.
    /// </summary>
    private void ContextDestroyed(object? sender, CefSharp.DevTools.WebAudio.ContextWillBeDestroyedEventArgs e)
    {
        lock (downloadGate)
        {
            if (disposed) return;
            Interlocked.Increment(ref activityRevision);
            realtimeContexts.TryRemove(e.ContextId, out _);
            runningAudioContexts.Remove(e.ContextId);
            PublishAudioState();
        }
    }

    /// <summary>
    /// Any player event marks the tab as having media for good, even if the player's state can't be
    /// stored.
    /// </summary>
    private void ObservePlayer()
    {
        lock (downloadGate)
        {
            if (disposed) return;
            Interlocked.Increment(ref activityRevision);
            mediaPlayerSeen = true;
        }
    }

    private void PlayerCreated(object? sender, CefSharp.DevTools.Media.PlayerCreatedEventArgs e) =>
        ObservePlayer();

    /// <summary>
    /// Each event value is parsed as JSON, and its "event" property drives play state. Oversized or
    /// unparsable values are skipped. A destroyed event removes the player and returns at once,
    /// ignoring the rest of that batch. If the player table is full of playing entries, the batch
    /// is dropped.
    /// </summary>
    private void PlayerEventsAdded(object? sender, CefSharp.DevTools.Media.PlayerEventsAddedEventArgs e)
    {
        ObservePlayer();
        lock (downloadGate)
        {
            if (disposed || !TryGetPlayerState(e.PlayerId, out var state)) return;
            foreach (var playerEvent in e.Events)
            {
                if (playerEvent.Value.Length > 64 * 1024) continue;
                try
                {
                    using var json = JsonDocument.Parse(playerEvent.Value);
                    if (json.RootElement.TryGetProperty("event", out var kind) &&
                        kind.ValueKind == JsonValueKind.String)
                    {
                        switch (kind.GetString())
                        {
                            case "kPlay":
                                state.IsPlaying = true;
                                break;
                            case "kPause":
                            case "kEnded":
                            case "kSuspended":
                                state.IsPlaying = false;
                                break;
                            case "kWebMediaPlayerDestroyed":
                                players.Remove(e.PlayerId);
                                PublishAudioState();
                                return;
                        }
                    }
                }
                catch (JsonException) { }
            }
            // The tuple was copied out, so the updated state must be written back.
            players[e.PlayerId] = state;
            PublishAudioState();
        }
    }

    /// <summary>
    /// Only kAudioTracks is read. A non-empty JSON array means the player has audio: "[]" gives
    /// false, while an array with one track gives true. Other properties and bad JSON leave the
    /// previous value.
    /// </summary>
    private void PlayerPropertiesChanged(object? sender, CefSharp.DevTools.Media.PlayerPropertiesChangedEventArgs e)
    {
        ObservePlayer();
        lock (downloadGate)
        {
            if (disposed || !TryGetPlayerState(e.PlayerId, out var state)) return;
            foreach (var property in e.Properties)
            {
                if (property.Name != "kAudioTracks" || property.Value.Length > 64 * 1024) continue;
                try
                {
                    using var json = JsonDocument.Parse(property.Value);
                    state.HasAudio = json.RootElement.ValueKind == JsonValueKind.Array &&
                        json.RootElement.GetArrayLength() > 0;
                }
                catch (JsonException) { }
            }
            players[e.PlayerId] = state;
            PublishAudioState();
        }
    }

    /// <summary>
    /// Returns the stored state, or a default of not playing and no audio when there is room. At
    /// the cap it evicts the first paused entry in dictionary order. It returns false only when all
    /// 256 entries are playing.
    /// </summary>
    private bool TryGetPlayerState(string playerId, out (bool IsPlaying, bool HasAudio
        ) state)
    {
        if (players.TryGetValue(playerId, out state) || players.Count < MaximumObservedPlayers)
            return true;
        // Evict only a paused entry to admit this player. A capacity
        // flood must not replace active entries.
        var removable = players.FirstOrDefault(pair => !pair.Value.IsPlaying);
        if (removable.Key is not null)
        {
            players.Remove(removable.Key);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reflects media playing in any guard in the process.
    /// </summary>
    internal static bool AnyMediaPlaying => Volatile.Read(ref mediaPlayingTabs) > 0;
    /// <summary>
    /// Must run under downloadGate. Media counts any playing player, while sound also needs audio
    /// tracks: a playing player with no tracks gives media true and sound false. Once disposed,
    /// both become false, which returns this guard's share of mediaPlayingTabs.
    /// </summary>
    private void PublishAudioState()
    {
        var media = !disposed && (runningAudioContexts.Count > 0 ||
            players.Values.Any(player => player.IsPlaying));
        if (media != currentMediaPlaying)
        {
            currentMediaPlaying = media;
            Interlocked.Add(ref mediaPlayingTabs, media ? 1 : -1);
        }
        var sound = !disposed && (runningAudioContexts.Count > 0 ||
            players.Values.Any(player => player.IsPlaying && player.HasAudio));
        if (currentAudioPlaying == sound) return;
        currentAudioPlaying = sound;
        CurrentAudioChanged?.Invoke(sound);
    }

    /// <summary>
    /// Any DevTools event error fails the guard for good, which also blocks TryRetryAfterTimeout,
    /// and clears the playing state.
    /// </summary>
    private void ObservationFailed(object? sender, DevToolsErrorEventArgs e)
    {
        lock (downloadGate)
        {
            observationFailed = true;
            ready = false;
            Interlocked.Increment(ref activityRevision);
            runningAudioContexts.Clear();
            players.Clear();
            PublishAudioState();
        }
    }

    /// <summary>
    /// Host-side reasons to refuse. They are re-evaluated between every await in ProbeAsync.
    /// </summary>
    private bool HasNativeActivity => !IsReady || observedChildFrame || transferReserved || HasActiveDownloads ||
        HasAudioOrMediaActivity ||
        browser.IsDisposed || !browser.IsBrowserInitialized || browser.IsLoading ||
        browser is TabWebBrowser { Presentation.IsWaiting: true };

    /// <summary>
    /// Chooses one message in fixed priority. Downloads win over media, then embedded frames,
    /// transfer, loading, and not ready. BusyReason is left for the remaining case, a TabWebBrowser
    /// presentation that is waiting.
    /// </summary>
    private TabSleepProbe NativeRefusal() =>
        new(false, 0, 0, 0,
            HasActiveDownloads ? "It has a download that is running or was cut off." :
            HasAudioOrMediaActivity ? "It has played sound or video." :
            observedChildFrame ? "Something is embedded in it (an ad, a video or a sign-in) that could be busy." :
            transferReserved ? "It is being moved." :
            browser.IsDisposed || !browser.IsBrowserInitialized || browser.IsLoading ? "It is still loading." :
            !IsReady ? UnwatchedReason : BusyReason);

    private const string BusyReason = "The page changed while Lorrolix was checking it. Try again.";
    private const string UnwatchedReason = "Lorrolix hasn't watched this page since it opened. Reload it, then try again.";

    /// <summary>
    /// 'watch', null and unknown codes all map to the unwatched message.
    /// </summary>
    private static string PageReason(string? code) => code switch
    {
        "call" => "It has used a call, the microphone, the camera or speech.",
        "hidden" => "Part of the page is closed to Lorrolix, so it could be busy.",
        "form" => "Something was typed or chosen on it that would be lost.",
        "cursor" => "The cursor is in a text box on it.",
        "leave" => "The page asks before it is closed.",
        "part" => "It has a drawing, game or embedded part that can't be brought back as it was.",
        "media" => "It is playing sound or video.",
        _ => UnwatchedReason,
    };

    /// <summary>
    /// Captures the revision, then refuses on subframes or a missing start-of-document flag, and
    /// runs ProbeScript. It returns the default probe whenever the revision, address, main frame or
    /// loader changes during its awaits, or when any step throws. A successful probe carries the
    /// scroll offsets and the captured revision for TryCommitSleep.
    /// </summary>
    public async Task<TabSleepProbe> ProbeAsync()
    {
        if (HasNativeActivity) return NativeRefusal();
        var revision = Volatile.Read(ref activityRevision);

        try
        {
            var observer = client;
            if (observer is null)
                return new TabSleepProbe(false, 0, 0, 0, UnwatchedReason);
            var frames = await ObservedTasks.WaitObservedAsync(observer.Page.GetFrameTreeAsync(),
                TimeSpan.FromSeconds(2));
            if (HasNativeActivity) return NativeRefusal();
            if (frames.FrameTree.ChildFrames is { Count: > 0 })
                return new TabSleepProbe(false, 0, 0, 0, PageReason("part"));
            var observedFrame = frames.FrameTree.Frame;
            var world = await ObservedTasks.WaitObservedAsync(
                observer.Page.CreateIsolatedWorldAsync(observedFrame.Id, coverageWorld, false),
                TimeSpan.FromSeconds(2));
            var existingMarker = await ObservedTasks.WaitObservedAsync(observer.Runtime.EvaluateAsync(
                "globalThis.__lorrolixObservedFromStart === true",
                silent: true, contextId: world.ExecutionContextId, returnByValue: true, timeout: 1000),
                TimeSpan.FromSeconds(2));
            if (disposed || HasNativeActivity || existingMarker.ExceptionDetails is not null ||
                JsonSerializer.SerializeToElement(existingMarker.Result.Value).ValueKind != JsonValueKind.True)
                return new TabSleepProbe(false, 0, 0, 0, "Lorrolix hasn't watched this page since it opened. Reload it, then try again.");
            // Captured before the script runs, so a navigation during evaluation is caught at the
            // later check.
            var address = browser.Address;
            var result = await ObservedTasks.WaitObservedAsync(observer.Runtime.EvaluateAsync(
                ProbeScript, silent: true, returnByValue: true, timeout: 1000),
                TimeSpan.FromSeconds(2));
            if (HasNativeActivity || Volatile.Read(ref activityRevision) != revision || result.ExceptionDetails is not null)
                return default;
            var value = JsonSerializer.SerializeToElement(result.Result.Value);
            // A null result from ProbeScript, meaning no marker exists, is not a string and gives
            // the default probe.
            if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } json)
                return default;

            using var document = JsonDocument.Parse(json);
            var canSleep = document.RootElement.GetProperty("canSleep").GetBoolean();
            if (!canSleep)
                return new TabSleepProbe(false, 0, 0, 0, PageReason(
                    document.RootElement.GetProperty("why").GetString()));
            var scrollX = document.RootElement.GetProperty("scrollX").GetDouble();
            var scrollY = document.RootElement.GetProperty("scrollY").GetDouble();
            if (HasNativeActivity || Volatile.Read(ref activityRevision) != revision ||
                browser.Address != address ||
                !double.IsFinite(scrollX) || !double.IsFinite(scrollY))
                return default;
            // Re-reading the tree confirms the same document, with no subframe, produced the
            // result.
            var before = await ObservedTasks.WaitObservedAsync(observer.Page.GetFrameTreeAsync(), TimeSpan.FromSeconds(2));
            if (HasNativeActivity || Volatile.Read(ref activityRevision) != revision ||
                before.FrameTree.Frame.Id != observedFrame.Id ||
                before.FrameTree.Frame.LoaderId != observedFrame.LoaderId ||
                before.FrameTree.ChildFrames is { Count: > 0 })
                return default;
            return new TabSleepProbe(true, scrollX, scrollY, revision, null);
        }
        catch (Exception)
        {
            return default;
        }
    }

    /// <summary>
    /// Returns false after disposal or for an invalid item. An invalid item also sets the sticky
    /// unknownDownload flag. Complete or cancelled items leave the set. Beginning, in-progress,
    /// paused or interrupted items stay or are added, so an interrupted download still blocks
    /// sleep.
    /// </summary>
    private bool ObserveDownload(int browserId, DownloadItem item, bool beginning)
    {
        lock (downloadGate)
        {
            if (disposed) return false;
            Interlocked.Increment(ref activityRevision);
            if (!item.IsValid)
            {
                unknownDownload = true;
                return false;
            }
            var key = (browserId, item.Id);
            if (item.IsComplete || item.IsCancelled)
                downloads.TryRemove(key, out _);
            else if (beginning || item.IsInProgress || item.IsPaused || item.IsInterrupted)
                downloads[key] = 0;
            return true;
        }
    }

    /// <summary>
    /// Under the lock it marks the guard disposed, closes the download source and publishes a
    /// stopped audio state, which releases its share of mediaPlayingTabs. The client is detached
    /// after the lock is released.
    /// </summary>
    public void Dispose()
    {
        lock (downloadGate)
        {
            disposed = true;
            Interlocked.Increment(ref activityRevision);
            downloadService?.CloseSource(downloadSource);
            runningAudioContexts.Clear();
            players.Clear();
            PublishAudioState();
        }
        ready = false;
        var oldClient = client;
        client = null;
        DetachClient(oldClient);
    }

    /// <summary>
    /// Removes every handler attached in InitializeCoreAsync before disposing the client, so the
    /// old client cannot drive this guard.
    /// </summary>
    private void DetachClient(DevToolsClient? observer)
    {
        if (observer is null) return;
        observer.DevToolsEventError -= ObservationFailed;
        observer.Page.FrameAttached -= ChildFrameAttached;
        observer.WebAudio.ContextCreated -= ContextCreated;
        observer.WebAudio.ContextChanged -= ContextChanged;
        observer.WebAudio.ContextWillBeDestroyed -= ContextDestroyed;
        observer.Media.PlayerCreated -= PlayerCreated;
        observer.Media.PlayerEventsAdded -= PlayerEventsAdded;
        observer.Media.PlayerPropertiesChanged -= PlayerPropertiesChanged;
        observer.Dispose();
    }

    /// <summary>
    /// Routes CEF download callbacks through the guard's lock, so download state and transfer
    /// reservations stay consistent.
    /// </summary>
    private sealed class GuardDownloadHandler : DownloadHandler
    {
        private readonly TabActivityGuard guard;
        public GuardDownloadHandler(TabActivityGuard guard) => this.guard = guard;

        /// <summary>
        /// Declined downloads are refused by disposing the callback without calling Continue.
        /// Accepted ones are recorded under the lock before routing starts, so the tab can neither
        /// sleep nor transfer while the save location is being resolved.
        /// </summary>
        protected override bool OnBeforeDownload(
            IWebBrowser chromiumWebBrowser,
            IBrowser browser,
            DownloadItem downloadItem,
            IBeforeDownloadCallback callback)
        {
            if (ProfileRules.Refuses("downloads"))
            {
                callback.Dispose();
                return true;
            }
            lock (guard.downloadGate)
            {
                if (guard.disposed || guard.transferReserved)
                {
                    callback.Dispose();
                    return true;
                }
                guard.ObserveDownload(browser.Identifier, downloadItem, true);
                guard.downloadService?.Observe(guard.downloadSource, browser.Identifier, downloadItem,
                    true, guard.isPrivate, guard.privateScope);
            }
            var identity = new DownloadIdentity(guard.downloadSource, browser.Identifier, downloadItem.Id);
            var rules = guard.downloadService?.Rules;
            var initiator = rules?.TakeInitiator(browser.Identifier, downloadItem.Url, downloadItem.OriginalUrl);
            var candidate = new DownloadCandidate(initiator, downloadItem.MimeType, downloadItem.SuggestedFileName,
                ProfilePaths.CurrentDisplayName, guard.isPrivate);
            // Routing runs without being awaited, and the callback is kept until RouteAsync
            // finishes with it.
            _ = RouteAsync();
            return true;

            // Rules are resolved off the UI thread, falling back to the default destination. On
            // the CEF UI thread the callback is continued only if the guard is still alive and not
            // reserved. A null path continues with an empty path and the dialog shown. The using
            // disposes the callback either way.
            async Task RouteAsync()
            {
                DownloadRoutingResult result = new(null, "Choose a save location.");
                bool continued = false;
                try
                {
                    if (rules is not null) result = await Task.Run(() => rules.Resolve(candidate));
                    if (result.Path is null)
                    {
                        var destination = await Task.Run(() =>
                            DownloadRuleStore.DefaultDestination(candidate.SuggestedName));
                        if (destination is not null) result = new(destination, "Saved to Downloads.");
                    }
                    await CefSharp.Cef.UIThreadTaskFactory.StartNew(() =>
                    {
                        using var owned = callback;
                        lock (guard.downloadGate)
                        {
                            if (!guard.disposed && !guard.transferReserved && !callback.IsDisposed)
                            {
                                callback.Continue(result.Path ?? string.Empty, result.Path is null);
                                continued = true;
                            }
                        }
                    });
                    // Feedback is sent after the UI step whether or not the download was
                    // continued.
                    guard.downloadService?.RoutingFeedback(identity, result.Message);
                }
                catch (Exception exception)
                {
                    callback.Dispose();
                    CrashLog.Write("Download routing failed", exception);
                }
                finally
                {
                    // Hands the resolved path back to DownloadRuleStore whenever the download was
                    // not continued, including after failures.
                    if (!continued) DownloadRuleStore.ReleaseReservation(result.Path);
                }
            }
        }

        /// <summary>
        /// A valid update is forwarded to the download service together with the callback, which is
        /// then not disposed here. When there is no service, or the item is invalid or the guard
        /// disposed, the callback is disposed.
        /// </summary>
        protected override void OnDownloadUpdated(
            IWebBrowser chromiumWebBrowser,
            IBrowser browser,
            DownloadItem downloadItem,
            IDownloadItemCallback callback)
        {
            lock (guard.downloadGate)
            {
                if (guard.ObserveDownload(browser.Identifier, downloadItem, false) &&
                    guard.downloadService is { } service)
                {
                    service.Observe(guard.downloadSource, browser.Identifier,
                        downloadItem, false, guard.isPrivate, guard.privateScope, callback);
                    return;
                }
                callback.Dispose();
            }
        }
    }
}
