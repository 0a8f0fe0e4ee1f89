/*
 * Tracks CefSharp downloads per source tab and browser, keyed by identity, and turns each progress
 * report passed to Observe into an immutable snapshot that the panel reads through GetSnapshot.
 * Live item callbacks are kept only while a download is downloading or paused, so TryControl can
 * pause, resume or cancel it; other states release them. Closing a source or a private scope is
 * remembered so that later reports for it are dropped. Finished entries are trimmed to the newest
 * hundred. Every collection is touched only under one lock, and Changed and Completed are raised
 * after that lock is released.
 */
using System.IO;
using CefSharp;

namespace Lorrolix.Shell;

internal sealed class DownloadService : IDisposable {
  internal DownloadRuleStore? Rules { get; set; }
  /// <summary>
  /// Cap on non-active entries kept by TrimFinishedItems; Observe also uses it as the upper bound
  /// when clamping percent complete.
  /// </summary>
  private const int MaximumFinishedItems = 100;
  private readonly object gate = new();
  private readonly Dictionary<DownloadIdentity, DownloadSnapshot> items = [];
  private readonly Dictionary<DownloadIdentity, IDownloadItemCallback> callbacks = [];
  private readonly Dictionary<DownloadIdentity, string> addresses = [];
  /// <summary>
  /// Observe drops reports from these sources and private scopes and disposes their callbacks; only
  /// Dispose empties the two sets.
  /// </summary>
  private readonly HashSet<Guid> closedSources = [];
  private readonly HashSet<string> closedPrivateScopes = new(StringComparer.Ordinal);
  /// <summary>
  /// The set stops Completed from firing twice for one identity, and the queue holds it to the
  /// latest 1024 identities. An evicted identity that reports completion again would fire Completed
  /// again.
  /// </summary>
  private readonly HashSet<DownloadIdentity> completedIdentities = [];
  private readonly Queue<DownloadIdentity> completionOrder = new();
  private bool disposed;

  public event Action? Changed;
  internal event Action<DownloadSnapshot>? Completed;
  /// <summary>
  /// Raised by ShowPanel for every browser window; the window the person is using (the active one)
  /// opens its downloads panel.
  /// </summary>
  internal event Action? PanelRequested;
  internal void ShowPanel() => PanelRequested?.Invoke();

  internal void RoutingFeedback(DownloadIdentity id, string message) {
    // Only an existing entry is updated, but Changed is raised even when the id is unknown.
    lock (gate) if (items.TryGetValue(id, out DownloadSnapshot snapshot)) items[id] = snapshot with { ControlFeedback = message };
    Changed?.Invoke();
  }

  public IReadOnlyList<DownloadSnapshot> GetSnapshot(string privateScope, bool privateWindow)
  {
    // A private item is listed only for its own scope, and a non-private item only in non-private
    // windows, newest first.
    lock (gate) return [.. items.Values.Where(item => item.IsPrivate ? item.PrivateScope == privateScope : !privateWindow).OrderByDescending(item => item.StartedUtc)];
  }

  public void Observe(Guid source, int browserId, DownloadItem item, bool beginning,
    bool isPrivate, string privateScope, IDownloadItemCallback? callback = null) {
    // Invalid items are never recorded, and their callback is disposed so it is not kept.
    if (!item.IsValid) {
      callback?.Dispose();
      return;
    }
    DownloadIdentity identity = new(source, browserId, item.Id);
    DownloadSnapshot? completed = null;
    lock (gate) {
      if (disposed || closedSources.Contains(source) ||
          (isPrivate && closedPrivateScopes.Contains(privateScope))) {
        callback?.Dispose();
        return;
      }
      // previous is null on the first report for this identity. It supplies the path, name, start
      // time and feedback when the new report lacks them.
      items.TryGetValue(identity, out DownloadSnapshot previous);
      string path = !string.IsNullOrWhiteSpace(item.FullPath)
        ? item.FullPath : previous?.FullPath ?? string.Empty;
      string fileName = item.SuggestedFileName;
      if (string.IsNullOrWhiteSpace(fileName)) fileName = previous?.FileName ?? string.Empty;
      // Fallback chain for the name: the suggested name, then the earlier name, then the file part
      // of the path, then "Download". For example, an empty suggestion with path C:\d\a.zip gives
      // a.zip.
      if (string.IsNullOrWhiteSpace(fileName) && !string.IsNullOrEmpty(path)) fileName = Path.GetFileName(path);
      if (string.IsNullOrWhiteSpace(fileName)) fileName = "Download";
      string host = Uri.TryCreate(item.Url, UriKind.Absolute, out Uri? completionUri)
        ? completionUri.IdnHost : string.Empty;
      // Earlier checks win, so a report that is both complete and cancelled counts as Complete. A
      // beginning report with no path yet is Queued.
      DownloadState state = item.IsComplete ? DownloadState.Complete : item.IsCancelled ? DownloadState.Cancelled :
        item.IsInterrupted ? DownloadState.Interrupted : item.IsPaused ? DownloadState.Paused :
        beginning && string.IsNullOrEmpty(path) ? DownloadState.Queued : DownloadState.Downloading;
      if (callback is not null) {
        // Any earlier callback for this identity is disposed first. The new one is stored only
        // while Downloading or Paused and not yet disposed.
        ReleaseCallback(identity);
        if (state is DownloadState.Downloading or DownloadState.Paused && !callback.IsDisposed)
          callbacks[identity] = callback;
        else callback.Dispose();
      }
      // Terminal states release a stored callback even when this report carries none.
      if (state is DownloadState.Complete or DownloadState.Cancelled or DownloadState.Interrupted)
        ReleaseCallback(identity);
      // CanControl reflects whether a callback survived the steps above. Negative bytes and speed
      // become 0, and percent is clamped to -1..100, so 150 becomes 100.
      items[identity] = new DownloadSnapshot(identity, fileName, path, host,
        Math.Max(0, item.ReceivedBytes), item.TotalBytes, Math.Max(0, item.CurrentSpeed),
        Math.Clamp(item.PercentComplete, -1, MaximumFinishedItems), state,
        previous?.StartedUtc ?? DateTime.UtcNow, isPrivate, isPrivate ? privateScope : string.Empty,
        callbacks.ContainsKey(identity), previous?.ControlFeedback ?? string.Empty);
      // Private downloads never raise Completed.
      if (state == DownloadState.Complete && !isPrivate && completedIdentities.Add(identity)) {
        completed = items[identity];
        completionOrder.Enqueue(identity);
        while (completionOrder.Count > 1024) completedIdentities.Remove(completionOrder.Dequeue());
      }
      // Only http and https downloads get an address, preferring OriginalUrl when it is set.
      if (completionUri?.Scheme is "http" or "https")
        addresses[identity] = string.IsNullOrEmpty(item.OriginalUrl) ? item.Url : item.OriginalUrl;
      TrimFinishedItems();
    }
    // Handlers run outside the lock, so they can call back into this service.
    Changed?.Invoke();
    if (completed is not null) Completed?.Invoke(completed);
  }

  public string[] ActiveFileNames(IReadOnlyCollection<Guid> sources)
  {
    // Names of active downloads from the given sources, oldest first.
    lock (gate) return [.. items.Values.Where(item => item.IsActive && sources.Contains(item.Identity.Source)).OrderBy(item => item.StartedUtc).Select(item => item.FileName)];
  }

  public bool TryGetAddress(DownloadIdentity identity, out string address) {
    address = string.Empty;
    // An address is returned only while its entry still exists.
    lock (gate) return items.ContainsKey(identity) && addresses.TryGetValue(identity, out address!);
  }

  /// <summary>
  /// Entries are kept for display; active ones become Interrupted with no callback, so they can no
  /// longer be controlled.
  /// </summary>
  public void CloseSource(Guid source) {
    bool changed = false;
    lock (gate) {
      closedSources.Add(source);
      foreach (DownloadIdentity key in callbacks.Keys.Where(key => key.Source == source).ToArray())
        ReleaseCallback(key);
      foreach (var pair in items.Where(pair => pair.Key.Source == source && pair.Value.IsActive).ToArray()) {
        items[pair.Key] = pair.Value with {
          State = DownloadState.Interrupted, BytesPerSecond = 0, CanControl = false,
          ControlFeedback = "Source tab closed"
        };
        changed = true;
      }
      TrimFinishedItems();
    }
    if (changed) Changed?.Invoke();
  }

  /// <summary>
  /// Unlike CloseSource, this deletes the scope's entries outright, active ones included.
  /// </summary>
  public void ForgetPrivateScope(string scope) {
    bool changed = false;
    lock (gate) {
      closedPrivateScopes.Add(scope);
      foreach (DownloadIdentity identity in items.Where(pair => pair.Value.IsPrivate &&
          pair.Value.PrivateScope == scope).Select(pair => pair.Key).ToArray()) {
        ReleaseCallback(identity); addresses.Remove(identity); changed |= items.Remove(identity);
      }
    }
    if (changed) Changed?.Invoke();
  }

  /// <summary>
  /// Active or unknown entries are left alone, and then Changed is not raised.
  /// </summary>
  public void RemoveFinished(DownloadIdentity identity) {
    bool changed;
    lock (gate) {
      changed = items.TryGetValue(identity, out DownloadSnapshot snapshot) &&
        !snapshot.IsActive && items.Remove(identity);
      if (changed) addresses.Remove(identity);
    }
    if (changed) Changed?.Invoke();
  }

  /// <summary>
  /// Uses the same visibility rule as GetSnapshot, so a window clears only what it shows.
  /// </summary>
  public void ClearFinished(string privateScope, bool privateWindow) {
    lock (gate) foreach (DownloadIdentity identity in items.Where(pair => !pair.Value.IsActive &&
        (pair.Value.IsPrivate ? pair.Value.PrivateScope == privateScope : !privateWindow)).Select(pair => pair.Key).ToArray()) {
      items.Remove(identity); addresses.Remove(identity);
    }
    Changed?.Invoke();
  }

  public void ClearRecords() {
    lock (gate) {
      ReleaseAllCallbacks(); items.Clear(); addresses.Clear();
    }
    Changed?.Invoke();
  }

  /// <summary>
  /// Deletes every entry from these sources, active or not, and blocks their later reports.
  /// </summary>
  public void RemoveSources(IEnumerable<Guid> sources) {
    HashSet<Guid> owned = sources.ToHashSet();
    lock (gate) {
      closedSources.UnionWith(owned);
      foreach (DownloadIdentity key in items.Keys.Where(key => owned.Contains(key.Source)).ToArray()) {
        ReleaseCallback(key); items.Remove(key); addresses.Remove(key);
      }
    }
    Changed?.Invoke();
  }

  /// <summary>
  /// Called under the lock. Active items are never trimmed; with 101 finished items, the oldest by
  /// start time is dropped. Addresses without an entry are then removed.
  /// </summary>
  private void TrimFinishedItems() {
    foreach (DownloadIdentity identity in items.Where(pair => !pair.Value.IsActive)
      .OrderByDescending(pair => pair.Value.StartedUtc).Skip(MaximumFinishedItems).Select(pair => pair.Key).ToArray()) {
      items.Remove(identity);
    }
    foreach (DownloadIdentity identity in addresses.Keys.Where(key => !items.ContainsKey(key)).ToArray()) {
      addresses.Remove(identity);
    }
  }

  /// <summary>
  /// Pause needs Downloading and Resume needs Paused; Cancel is allowed in either active state.
  /// Unknown, inactive or callback-less entries are refused.
  /// </summary>
  public bool TryControl(DownloadIdentity identity, DownloadControl control, out string feedback) {
    lock (gate) {
      if (disposed || !items.TryGetValue(identity, out DownloadSnapshot snapshot) || !snapshot.IsActive || !callbacks.TryGetValue(identity, out IDownloadItemCallback? callback) ||
          callback.IsDisposed || control == DownloadControl.Pause && snapshot.State != DownloadState.Downloading ||
          control == DownloadControl.Resume && snapshot.State != DownloadState.Paused) {
        feedback = "This download can no longer be controlled.";
        return false;
      }
      try {
        switch (control) {
          case DownloadControl.Pause:
            callback.Pause(); break;
          case DownloadControl.Resume:
            callback.Resume(); break;
          default:
            callback.Cancel(); break;
        }
        // A cancelled download gives up its callback and shows CanControl false.
        if (control == DownloadControl.Cancel) ReleaseCallback(identity);
        feedback = $"{control} requested";
        items[identity] = snapshot with { CanControl = control != DownloadControl.Cancel, ControlFeedback = feedback };
      } catch (Exception exception) when (exception is ObjectDisposedException or InvalidOperationException) {
        ReleaseCallback(identity);
        feedback = "This download can no longer be controlled.";
        items[identity] = snapshot with { CanControl = false, ControlFeedback = feedback };
      }
    }
    Changed?.Invoke();
    // Success is read from the feedback text, which only the try branch ends with " requested".
    return feedback.EndsWith(" requested", StringComparison.Ordinal);
  }

  private void ReleaseCallback(DownloadIdentity identity)
  {
    if (callbacks.Remove(identity, out IDownloadItemCallback? callback)) callback.Dispose();
  }

  private void ReleaseAllCallbacks()
  {
    foreach (IDownloadItemCallback callback in callbacks.Values) callback.Dispose();
    callbacks.Clear();
  }

  /// <summary>
  /// After this, Observe and TryControl do nothing. Only Changed handlers are detached; the other
  /// events keep theirs.
  /// </summary>
  public void Dispose() {
    lock (gate) {
      disposed = true;
      ReleaseAllCallbacks();
      items.Clear();
      closedPrivateScopes.Clear();
      closedSources.Clear();
    }
    Changed = null;
  }
}
