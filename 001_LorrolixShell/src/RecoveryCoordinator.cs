/*
 * Manages crash recovery for one browser profile. Each run writes a run marker, and when the
 * previous run did not exit cleanly (or a caller asks for it), the current snapshot is copied to a
 * protected backup with a pending-state file that records excluded tabs and restore progress.
 * RestoreAsync passes the not-yet-restored backup entries to an injected handler and tracks which
 * live session adopted each entry. AcknowledgeSnapshot deletes the backup once a snapshot from
 * this run holds every restored tab. All mutable state is guarded by
 * SessionSnapshotStore.SyncRoot, and ConfigureRestore and ConfigureLiveOwners must be called
 * before RestoreAsync.
 */
using System.IO;
using System.Text.Json;

namespace Lorrolix.Shell;

internal sealed class RecoveryCoordinator
{
    /// <summary>
    /// Named cross-process mutex built from the first 24 hex characters of the SHA-256 of the UTF-8
    /// data directory path, so processes that share a profile contend for the same name. It is only
    /// taken through AcquireMarkerLease, around run-marker updates.
    /// </summary>
    private readonly Mutex markerOwnership = new(false, "Local\\Lorrolix.Recovery." + Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ProfilePaths.DataDirectory))).Substring(0, 24));
    /// <summary>
    /// Entry ids counted as restored in this run. Cleared by discard, clear and a new run, and
    /// trimmed when their adopting session disappears.
    /// </summary>
    private readonly HashSet<string> restored = new(StringComparer.Ordinal);
    /// <summary>
    /// Entries the handler reported as skipped. They stay out of later eligible sets until
    /// forgotten or cleared.
    /// </summary>
    private readonly HashSet<string> skippedEntries = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a backup entry id to the live session id that adopted it. SavePartialProgress persists
    /// this map and AcknowledgeSnapshot checks it.
    /// </summary>
    private readonly Dictionary<string, string> restoredSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// pending is the backup generation read from recovery-backup.json, and state is its
    /// pending-state record. Both are null when no backup is protected.
    /// </summary>
    private RecoveryGeneration? pending;
    private RecoveryPendingState? state;
    private RecoveryClearMarker? clearMarker;
    private Func<RecoveryGeneration, IReadOnlySet<string>, IProgress<RecoveryProgress>, CancellationToken, Task<RecoveryResult>>? restoreHandler;
    private Func<string>? acknowledgeHandler;
    private Func<IReadOnlySet<string>>? liveOwnersHandler;
    private CancellationTokenSource? restoreCancellation;
    /// <summary>
    /// loaded latches LoadProtected to a single disk read. begun is set once by BeginBrowserRun.
    /// fatal suppresses the clean-exit marker. clearing is true only while Clear runs.
    /// </summary>
    private bool loaded, begun, fatal, clearing;
    private bool restoreInProgress;
    private bool restorationFinished;
    private DateTimeOffset startedAt;
    /// <summary>
    /// Fence counter. Discard, forget and clear increment it, and a restore that captured an older
    /// value ignores its own progress and results.
    /// </summary>
    private long operationGeneration;

    internal string RunId { get; private set; } = SessionSnapshotStore.NewId();
    private string MarkerPath => ProfilePaths.FilePath("recovery-run.json");
    private string BackupPath => ProfilePaths.FilePath("recovery-backup.json");
    private string StatePath => ProfilePaths.FilePath("recovery-pending.json");
    private string ClearPath => ProfilePaths.FilePath("recovery-clear.json");
    internal bool NeedsStartupDecision { get; private set; }
    internal bool HasBrowserRun { get { lock (SessionSnapshotStore.SyncRoot) return begun; } }
    internal RecoveryGeneration? StartupGeneration { get; private set; }
    internal bool IsRestoring { get { lock (SessionSnapshotStore.SyncRoot) return restoreInProgress; } }
    /// <summary>
    /// Reads its flags without taking SyncRoot, unlike the two lock-guarded properties above.
    /// </summary>
    internal bool CanSaveSnapshots => begun && !clearing;
    internal string? LastError { get; private set; }
    internal event Action<RecoveryProgress>? ProgressChanged;
    internal event Action? StatusChanged;

    /// <summary>
    /// Registers this instance with the snapshot store as soon as it is created.
    /// </summary>
    internal RecoveryCoordinator() => SessionSnapshotStore.AttachRecovery(this);

    internal void ConfigureRestore(Func<RecoveryGeneration, IReadOnlySet<string>, IProgress<RecoveryProgress>, CancellationToken, Task<RecoveryResult>> handler, Func<string> acknowledge)
    {
        restoreHandler = handler;
        acknowledgeHandler = acknowledge;
    }

    /// <summary>
    /// Supplies the set of session ids that are still live; RestoreAsync throws when it is not set.
    /// </summary>
    internal void ConfigureLiveOwners(Func<IReadOnlySet<string>>? handler) => liveOwnersHandler = handler;

    /// <summary>
    /// Returns the backup without excluded tabs and with windows left empty removed. It returns
    /// null when there is no backup, when the clear tombstone lists its generation, or when no tab
    /// remains. Example: window A with tabs {x}, window B with {y, z}, excluded {x} gives only
    /// window B. Callers already inside SyncRoot can re-enter because Monitor locks are reentrant.
    /// </summary>
    internal RecoveryGeneration? ReadPending()
    {
        lock (SessionSnapshotStore.SyncRoot)
        {
            LoadProtected();
            if (pending is null) return null;
            if (clearMarker?.ClearedGenerationIds.Contains(pending.GenerationId, StringComparer.Ordinal) == true) return null;
            var excluded = new HashSet<string>(state?.ExcludedEntryIds ?? [], StringComparer.Ordinal);
            var windows = pending.Windows.Select(window => window with
            {
                Tabs = window.Tabs.Where(tab => !excluded.Contains(tab.EntryId)).ToArray()
            }).Where(window => window.Tabs.Count > 0).ToArray();
            return windows.Length == 0 ? null : pending with { Windows = windows };
        }
    }

    /// <summary>
    /// Runs once per instance. It applies the clear tombstone, decides whether the previous run was
    /// unclean, protects the startup snapshot if needed, and writes a new run marker with CleanExit
    /// false.
    /// </summary>
    internal void BeginBrowserRun(bool protectCleanStartupSnapshot = false)
    {
        lock (SessionSnapshotStore.SyncRoot)
        {
            if (begun) return;
            // The marker lease is held until the method returns, so the read of the old marker and
            // the write of the new one are serialized across processes.
            using var _ = AcquireMarkerLease();
            LoadProtected();
            var current = SessionSnapshotStore.ReadGeneration();
            // The fingerprint comparison only applies when the tombstone recorded one.
            if (clearMarker?.SnapshotFingerprint is { } expected && expected == SessionSnapshotStore.CurrentFileFingerprint())
            {
                // A clear tombstone matches the current snapshot file, so that snapshot
                // must not be offered again.
                SessionSnapshotStore.InvalidateCurrentGeneration();
                current = null;
            }
            StartupGeneration = current;
            var previous = ReadRecord<RecoveryRunMarker>(MarkerPath, record =>
                record.SchemaVersion == 1 && SessionSnapshotStore.ValidId(record.RunId) &&
                record.StartedAt != default && (record.GenerationId is null || SessionSnapshotStore.ValidId(record.GenerationId)));
            // A missing or invalid marker counts as unclean, so a profile without a valid marker
            // is treated like a crash.
            var unclean = previous is null || previous.CleanExit == false;
            // A backup that is tombstoned or has every tab excluded is deleted here, so the check
            // below can protect the new snapshot instead.
            if (pending is not null && ReadPending() is null) DiscardProtected();
            // An existing live backup is never replaced. The current snapshot is protected only
            // when no backup exists and it has at least one tab.
            if (pending is null && (unclean || protectCleanStartupSnapshot) && current is { TabCount: > 0 })
            {
                // Protect the current snapshot as the automatic startup backup.
                PreserveInvalid(BackupPath);
                SessionSnapshotStore.WriteAtomic(BackupPath, current);
                pending = current;
                state = new(1, current.GenerationId, false, [], null, null);
                WriteState();
            }
            // Only an unclean exit prompts the user. protectCleanStartupSnapshot alone protects
            // the backup silently.
            NeedsStartupDecision = unclean && ReadPending() is { TabCount: > 0 };
            restored.Clear();
            skippedEntries.Clear();
            restoredSessions.Clear();
            // Saved progress is reloaded only after a clean exit, when the acknowledged generation
            // equals the snapshot now on disk, so session bindings still refer to the tabs in that
            // snapshot.
            if (!unclean && protectCleanStartupSnapshot && state?.AcknowledgedGenerationId == current?.GenerationId)
            {
                // Keep the progress of a restore whose acknowledged generation matches
                // the protected one.
                foreach (var progress in state?.RestoredSessions ?? new Dictionary<string, string>())
                {
                    restored.Add(progress.Key);
                    restoredSessions[progress.Key] = progress.Value;
                }
            }
            startedAt = DateTimeOffset.UtcNow;
            // Only when the old marker was missing or failed validation is the existing file kept
            // as a copy before it is overwritten.
            if (previous is null) PreserveInvalid(MarkerPath);
            // CleanExit false stays on disk until CompleteCleanExit, so a crash before then makes
            // the next start unclean.
            SessionSnapshotStore.WriteAtomic(MarkerPath, new RecoveryRunMarker(1, RunId, false, startedAt, current?.GenerationId));
            begun = true;
            // Reports a store error already raised during startup through LastError and
            // StatusChanged.
            if (SessionSnapshotStore.LastError is { } error) ReportSaveFailure(error);
        }
    }

    internal async Task<RecoveryResult> RestoreAsync(CancellationToken cancellationToken)
    {
        RecoveryGeneration? generation;
        CancellationTokenSource operation;
        HashSet<string> eligible;
        long operationNumber;
        // The live session set is fetched before entering the lock. It then drops restored entries
        // whose adopting session has closed, so those tabs become eligible again.
        var liveOwners = liveOwnersHandler?.Invoke() ??
            throw new InvalidOperationException("The recovery ownership controller is unavailable.");
        lock (SessionSnapshotStore.SyncRoot)
        {
            // Guards run in this order: a browser run has begun, no restore is running, a backup
            // exists, and both handlers are configured.
            if (!begun) throw new InvalidOperationException("Open a normal browser window before restoring its session.");
            if (restoreInProgress) throw new InvalidOperationException("A recovery operation is already running.");
            generation = ReadPending() ?? throw new InvalidOperationException("There is no previous session to recover.");
            if (restoreHandler is null || acknowledgeHandler is null) throw new InvalidOperationException("The recovery controller is unavailable.");
            ReconcileLiveOwners(liveOwners);
            // Eligible entries are backup tabs not yet restored and not previously skipped.
            // Example: backup {a,b,c}, restored {a}, skipped {c} gives {b}.
            eligible = generation.Windows.SelectMany(window => window.Tabs).Select(tab => tab.EntryId)
                .Where(id => !restored.Contains(id) && !skippedEntries.Contains(id)).ToHashSet(StringComparer.Ordinal);
            // Choosing restore after start-fresh clears that flag, so CompleteCleanExit no longer
            // drops the backup on exit.
            if (state?.StartedFresh == true)
            {
                state = state with { StartedFresh = false };
                WriteState();
            }
            restoreInProgress = true;
            // Captures the fence value. Clear, ForgetSession or DiscardPreviousSession raising it
            // makes this operation stale.
            operationNumber = operationGeneration;
            operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            restoreCancellation = operation;
            LastError = null;
            NeedsStartupDecision = false;
        }
        try
        {
            // The progress callback records an entry only while the operation is still current and
            // the entry was requested. ProgressChanged is raised outside the lock even for stale
            // reports.
            var progress = new RecoveryProgressReporter(value =>
            {
                lock (SessionSnapshotStore.SyncRoot)
                {
                    if (operationNumber == operationGeneration)
                    {
                        var restoredEntry = value.RestoredEntryId;
                        if (restoredEntry is not null && eligible.Contains(restoredEntry))
                        {
                            restored.Add(restoredEntry);
                            if (SessionSnapshotStore.ValidId(value.RestoredSessionId)) restoredSessions[restoredEntry] = value.RestoredSessionId!;
                        }
                    }
                }
                ProgressChanged?.Invoke(value);
            });
            // With nothing eligible the handler is not called and an empty result is used.
            var result = eligible.Count == 0 ? RecoveryResult.Empty : await restoreHandler(generation, eligible, progress, operation.Token);
            lock (SessionSnapshotStore.SyncRoot)
            {
                // A stale operation returns the handler's result unchanged apart from a save
                // error, leaving in-memory progress as the newer operation set it.
                if (operationNumber != operationGeneration)
                    return result with { SaveError = "Recovery was cleared during this operation." };
                // Treat every tab requested by this operation as restored unless the result
                // reports it as failed, skipped or cancelled.
                var unsuccessful = result.FailedEntryIds.Concat(result.SkippedEntryIds).Concat(result.CancelledEntryIds)
                    .ToHashSet(StringComparer.Ordinal);
                // Example: eligible {a,b,c} with b failed and c cancelled adds only a to restored.
                foreach (var id in eligible.Where(id => !unsuccessful.Contains(id))) restored.Add(id);
                skippedEntries.UnionWith(result.SkippedEntryIds);
                // Finished means every tab of the generation captured at the start is restored,
                // including tabs restored by earlier attempts.
                restorationFinished = generation.Windows.SelectMany(window => window.Tabs).All(tab => restored.Contains(tab.EntryId));
            }
            // The acknowledge handler yields a generation id, which must match this run's current
            // snapshot before progress is saved or the backup released.
            var acknowledgedGeneration = acknowledgeHandler();
            SavePartialProgress(acknowledgedGeneration);
            if (restorationFinished) AcknowledgeSnapshot(acknowledgedGeneration);
            // The returned skipped list is cumulative across attempts. When every tab is restored
            // but the backup still exists, the acknowledgement failed, and its message is
            // reported.
            return result with
            {
                SkippedEntryIds = skippedEntries.ToArray(),
                SaveError = restorationFinished && pending is not null ? LastError ??
                    "The replacement snapshot did not include every recovered tab. Close other tabs or windows and Retry." : result.SaveError
            };
        }
        catch (OperationCanceledException)
        {
            // Reports how many eligible entries opened before cancellation and lists the rest as
            // unfinished. Restored tabs are kept.
            return new(eligible.Count(restored.Contains), [], [], eligible.Where(id => !restored.Contains(id)).ToArray(),
                [], "Recovery cancelled; already opened tabs remain available.");
        }
        catch (Exception ex) when (SessionSnapshotStore.IsStorageError(ex) || ex is InvalidOperationException)
        {
            ReportSaveFailure(ex);
            // On storage or state errors, eligible entries not yet restored are listed in the
            // failed-entry position.
            return new(eligible.Count(restored.Contains), eligible.Where(id => !restored.Contains(id)).ToArray(), [], [], [], ex.Message);
        }
        finally
        {
            lock (SessionSnapshotStore.SyncRoot)
            {
                // Clears the shared token source only if it still belongs to this operation;
                // restoreInProgress is always reset.
                if (ReferenceEquals(restoreCancellation, operation)) restoreCancellation = null;
                restoreInProgress = false;
            }
            operation.Dispose();
        }
    }

    /// <summary>
    /// Records the start-fresh choice in the pending state without deleting the backup.
    /// CompleteCleanExit removes it later, once a non-empty replacement snapshot exists.
    /// </summary>
    internal void StartFresh()
    {
        lock (SessionSnapshotStore.SyncRoot)
        {
            if (restoreInProgress) throw new InvalidOperationException("Cancel recovery before starting fresh.");
            LoadProtected();
            if (pending is not null)
            {
                state = (state ?? new(1, pending.GenerationId, false, [], null, null)) with { StartedFresh = true };
                WriteState();
            }
            NeedsStartupDecision = false;
        }
    }

    /// <summary>
    /// Protects a caller-supplied generation as the backup unless one is already protected, which
    /// keeps the first protected generation.
    /// </summary>
    internal void ProtectForRestore(RecoveryGeneration generation)
    {
        lock (SessionSnapshotStore.SyncRoot)
        {
            LoadProtected();
            if (pending is not null) return;
            PreserveInvalid(BackupPath);
            SessionSnapshotStore.WriteAtomic(BackupPath, generation);
            pending = generation;
            state = new(1, generation.GenerationId, false, [], null, null);
            WriteState();
        }
    }

    /// <summary>
    /// Raises the fence and flushes queued writes before deleting, so an in-flight progress save
    /// cannot re-create state for the discarded backup.
    /// </summary>
    internal void DiscardPreviousSession()
    {
        lock (SessionSnapshotStore.SyncRoot)
        {
            if (restoreInProgress) throw new InvalidOperationException("Cancel recovery before discarding its backup.");
            operationGeneration++;
            SessionSnapshotStore.FenceQueuedWrites();
            LoadProtected();
            DiscardProtected();
            restored.Clear();
            skippedEntries.Clear();
            restoredSessions.Clear();
            restorationFinished = false;
            NeedsStartupDecision = false;
        }
    }

    /// <summary>
    /// Deletes the backup only after a full restore, and only for this run's current snapshot with
    /// the given generation id. Every remaining backup tab must map to a session present in that
    /// snapshot; otherwise a save failure is reported and the backup stays.
    /// </summary>
    internal void AcknowledgeSnapshot(string generationId)
    {
        lock (SessionSnapshotStore.SyncRoot)
        {
            if (!restorationFinished || pending is null || SessionSnapshotStore.CurrentGeneration is not { } current ||
                current.GenerationId != generationId || current.RunId != RunId) return;
            var sessions = current.Windows.SelectMany(window => window.Tabs).Select(tab => tab.Tab.SessionId).ToHashSet(StringComparer.Ordinal);
            if (ReadPending()?.Windows.SelectMany(window => window.Tabs)
                .Any(tab => !restoredSessions.TryGetValue(tab.EntryId, out var session) || !sessions.Contains(session)) == true)
            {
                ReportSaveFailure(new IOException("The replacement snapshot is limited to 100 tabs across 10 windows. Close other tabs or windows and Retry."));
                return;
            }
            DiscardProtected();
            NeedsStartupDecision = false;
        }
    }

    /// <summary>
    /// Skipped before any run has begun or after a fatal failure, so the marker keeps CleanExit
    /// false and the next start is unclean.
    /// </summary>
    internal void CompleteCleanExit(bool requiredShutdownSucceeded)
    {
        lock (SessionSnapshotStore.SyncRoot)
        {
            if (!begun || fatal) return;
            using var _ = AcquireMarkerLease();
            var marker = ReadRecord<RecoveryRunMarker>(MarkerPath, record =>
                record.SchemaVersion == 1 && SessionSnapshotStore.ValidId(record.RunId));
            // A marker owned by another run id belongs to a newer process and is left untouched.
            if (marker is not null && marker.RunId != RunId) return;
            var current = SessionSnapshotStore.CurrentGeneration;
            // Keeps the previous marker's generation id when no current snapshot exists.
            SessionSnapshotStore.WriteAtomic(MarkerPath, new RecoveryRunMarker(1, RunId, true, startedAt,
                current?.GenerationId ?? marker?.GenerationId));
            // After a fresh start the protected backup is dropped only when a
            // non-empty replacement snapshot exists.
            if ((state?.StartedFresh ?? false) && current is { TabCount: > 0 })
                DiscardProtected();
        }
    }

    /// <summary>
    /// Once latched, CompleteCleanExit never marks the run clean.
    /// </summary>
    internal void LatchFatalFailure() { lock (SessionSnapshotStore.SyncRoot) fatal = true; }

    /// <summary>
    /// Excludes backup tabs tied to a session. A tab matches when it originally belonged to that
    /// session, when the session adopted it during restore, or when its address is on the same
    /// site. Any running restore is cancelled and made stale.
    /// </summary>
    internal void ForgetSession(string sessionId, string address)
    {
        lock (SessionSnapshotStore.SyncRoot)
        {
            operationGeneration++;
            restoreCancellation?.Cancel();
            SessionSnapshotStore.FenceQueuedWrites();
            LoadProtected();
            if (pending is null) return;
            var excluded = pending.Windows.SelectMany(window => window.Tabs)
                .Where(tab => tab.Tab.SessionId == sessionId || (restoredSessions.TryGetValue(tab.EntryId, out var adopted) && adopted == sessionId) || SameSite(tab.Tab.Address, address))
                .Select(tab => tab.EntryId).ToArray();
            state = (state ?? new(1, pending.GenerationId, false, [], null, null)) with
            {
                ExcludedEntryIds = (state?.ExcludedEntryIds ?? Array.Empty<string>()).Concat(excluded).Distinct().Take(100).ToArray()
            };
            WriteState();
            foreach (var entry in excluded)
            {
                restored.Remove(entry);
                restoredSessions.Remove(entry);
                skippedEntries.Remove(entry);
            }
            // If excluding these tabs leaves nothing to offer, the backup is deleted.
            if (ReadPending() is null) DiscardProtected();
        }
    }

    /// <summary>
    /// Writes a tombstone first, so a crash partway through still stops the cleared generations and
    /// the current snapshot file from being offered again. It then deletes the snapshot, the backup
    /// and the preserved copies.
    /// </summary>
    internal void Clear()
    {
        lock (SessionSnapshotStore.SyncRoot)
        {
            clearing = true;
            operationGeneration++;
            restoreCancellation?.Cancel();
            SessionSnapshotStore.FenceQueuedWrites();
            try
            {
                LoadProtected();
                var current = SessionSnapshotStore.ReadGeneration();
                // The tombstone lists the current and backup generation ids, which is at most two
                // after Distinct, matching the Count <= 2 check in LoadProtected.
                var cleared = new RecoveryClearMarker(1, SessionSnapshotStore.CurrentFileFingerprint(), [.. new[] { current?.GenerationId, pending?.GenerationId }
                    .OfType<string>().Distinct(StringComparer.Ordinal)], DateTimeOffset.UtcNow);
                SessionSnapshotStore.WriteAtomic(ClearPath, cleared);
                clearMarker = cleared;
                StartupGeneration = null;
                if (pending is not null)
                {
                    // Marks every backup entry excluded before deletion, so ReadPending returns
                    // null even if the file deletes below fail.
                    state = new(1, pending.GenerationId, false,
                        [.. pending.Windows.SelectMany(window => window.Tabs).Select(tab => tab.EntryId)], null, null);
                    WriteState();
                }
                SessionSnapshotStore.ClearCore();
                DiscardProtected();
                RemovePreservedCopies();
                restored.Clear();
                skippedEntries.Clear();
                restoredSessions.Clear();
                restorationFinished = false;
                NeedsStartupDecision = false;
            }
            finally { clearing = false; }
        }
    }

    /// <summary>
    /// Called after a snapshot is written. It clears the last error and, while restore bindings
    /// exist, persists them against the new generation.
    /// </summary>
    internal void SnapshotWritten(RecoveryGeneration generation)
    {
        LastError = null;
        if (restoredSessions.Count > 0) SavePartialProgress(generation.GenerationId);
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Sets the user-facing error, writes the crash log and notifies listeners; it does not throw.
    /// </summary>
    internal void ReportSaveFailure(Exception error)
    {
        LastError = "Recovery data could not be saved. The previous generation is retained. " + error.Message;
        CrashLog.Write("Recovery storage failed", error);
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Reads the tombstone, backup and pending state once per instance. loaded is set first, so a
    /// failed read is not retried.
    /// </summary>
    private void LoadProtected()
    {
        if (loaded) return;
        loaded = true;
        clearMarker = ReadRecord<RecoveryClearMarker>(ClearPath, record =>
            record.SchemaVersion == 1 && record.ClearedGenerationIds is { Count: <= 2 } &&
            record.ClearedGenerationIds.All(SessionSnapshotStore.ValidId) && record.ClearedAt != default &&
            (record.SnapshotFingerprint is null || (record.SnapshotFingerprint.Length == 64 && record.SnapshotFingerprint.All(Uri.IsHexDigit))));
        pending = ReadRecord<RecoveryGeneration>(BackupPath, generation =>
            generation.SchemaVersion == 1 && SessionSnapshotStore.ValidId(generation.GenerationId));
        if (pending is not null)
        {
            // A backup that fails normalization is reported and dropped for this instance.
            try { pending = SessionSnapshotStore.Normalize(pending); }
            catch (Exception ex) when (SessionSnapshotStore.IsStorageError(ex)) { ReportSaveFailure(ex); pending = null; }
        }
        if (pending is not null && clearMarker?.ClearedGenerationIds.Contains(pending.GenerationId, StringComparer.Ordinal) == true) pending = null;
        // The state record counts only when it belongs to the backup's generation and passes the
        // size and id checks. Otherwise a default state with no exclusions is used.
        state = pending is null ? null : ReadRecord<RecoveryPendingState>(StatePath, record =>
            record.SchemaVersion == 1 && record.GenerationId == pending?.GenerationId &&
            record.ExcludedEntryIds?.Count <= 100 && record.ExcludedEntryIds.All(SessionSnapshotStore.ValidId) && ValidProgress(record));
        if (pending is not null && state is null)
            state = new(1, pending.GenerationId, false, [], null, null);
    }

    /// <summary>
    /// A missing file yields null without an error. A record that fails to deserialize or validate
    /// is turned into a JsonException, so it goes through the same storage-error filter as read
    /// failures.
    /// </summary>
    private T? ReadRecord<T>(string path, Func<T, bool> valid) where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var document = SessionSnapshotStore.ReadBoundedDocument(path);
            var result = document.Deserialize<T>();
            return result is not null && valid(result) ? result
                : throw new System.Text.Json.JsonException("The recovery file has an invalid schema or identity.");
        }
        catch (Exception ex) when (SessionSnapshotStore.IsStorageError(ex)) { ReportSaveFailure(ex); return null; }
    }

    /// <summary>
    /// Keeps a copy tagged previous of an existing file before it is overwritten.
    /// </summary>
    private void PreserveInvalid(string path)
    {
        if (File.Exists(path)) SessionSnapshotStore.PreserveFile(path, "previous");
    }

    /// <summary>
    /// Before overwriting, the existing state file is validated, and if it is unreadable or invalid
    /// a copy is preserved. Its generation id is not required to match.
    /// </summary>
    private void WriteState()
    {
        if (state is null) return;
        if (File.Exists(StatePath))
        {
            try
            {
                using var document = SessionSnapshotStore.ReadBoundedDocument(StatePath);
                var existing = document.Deserialize<RecoveryPendingState>();
                if (existing is not { SchemaVersion: 1 } || !SessionSnapshotStore.ValidId(existing.GenerationId) ||
                    existing.ExcludedEntryIds?.Count > 100 || existing.ExcludedEntryIds?.All(SessionSnapshotStore.ValidId) != true ||
                    !ValidProgress(existing))
                    throw new System.Text.Json.JsonException("The recovery state is invalid.");
            }
            catch (Exception ex) when (SessionSnapshotStore.IsStorageError(ex)) { PreserveInvalid(StatePath); }
        }
        SessionSnapshotStore.WriteAtomic(StatePath, state);
    }

    /// <summary>
    /// Writes a state that excludes every entry before deleting the files, so a failed delete still
    /// leaves nothing to offer. File.Delete does not throw when the file is already missing.
    /// </summary>
    private void DiscardProtected()
    {
        if (pending is not null)
        {
            state = new(1, pending.GenerationId, false, [.. pending.Windows.SelectMany(window => window.Tabs).Select(tab => tab.EntryId)], null, null);
            WriteState();
        }
        File.Delete(BackupPath);
        File.Delete(StatePath);
        pending = null;
        state = null;
    }

    /// <summary>
    /// Deletes preserved and legacy copies in the data directory's top level only. Each path goes
    /// through AssertNoLinks before deletion.
    /// </summary>
    private static void RemovePreservedCopies()
    {
        foreach (var pattern in new[] { "tabs.legacy-*.json", "tabs.corrupt-*.json", "recovery-backup.previous-*.json" })
            foreach (var path in Directory.EnumerateFiles(ProfilePaths.DataDirectory, pattern, SearchOption.TopDirectoryOnly))
            {
                ProfilePaths.AssertNoLinks(path);
                File.Delete(path);
            }
    }

    private static bool SameSite(string first, string second)
    {
        if (string.Equals(first, second, StringComparison.Ordinal)) return true;
        return Uri.TryCreate(first, UriKind.Absolute, out var firstUri) &&
            Uri.TryCreate(second, UriKind.Absolute, out var secondUri) &&
            firstUri.Scheme is "http" or "https" && secondUri.Scheme is "http" or "https" &&
            string.Equals(firstUri.GetLeftPart(UriPartial.Authority), secondUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves bindings from a replaced session id to its replacement, keeping their entries counted
    /// as restored.
    /// </summary>
    internal void RebindStartupEntry(string oldSessionId, string newSessionId)
    {
        lock (SessionSnapshotStore.SyncRoot)
        {
            foreach (var entry in restoredSessions.Where(pair => pair.Value == oldSessionId).Select(pair => pair.Key).ToArray())
                restoredSessions[entry] = newSessionId;
        }
    }

    /// <summary>
    /// Forgets the binding and restored flag for any entry whose adopting session is no longer
    /// live.
    /// </summary>
    internal void ReconcileLiveOwners(IReadOnlySet<string> existingSessions)
    {
        lock (SessionSnapshotStore.SyncRoot)
        {
            foreach (var entry in restoredSessions.Where(pair => !existingSessions.Contains(pair.Value)).Select(pair => pair.Key).ToArray())
            {
                restoredSessions.Remove(entry);
                restored.Remove(entry);
            }
        }
    }

    /// <summary>
    /// Persists only the bindings whose session appears in this run's snapshot with the given
    /// generation id. It records that id as acknowledged, which BeginBrowserRun later compares when
    /// reloading progress.
    /// </summary>
    internal void SavePartialProgress(string generationId)
    {
        lock (SessionSnapshotStore.SyncRoot)
        {
            if (pending is null || state is null || SessionSnapshotStore.CurrentGeneration is not { } current ||
                current.GenerationId != generationId || current.RunId != RunId) return;
            var sessions = current.Windows.SelectMany(window => window.Tabs).Select(tab => tab.Tab.SessionId).ToHashSet(StringComparer.Ordinal);
            var bindings = restoredSessions.Where(pair => sessions.Contains(pair.Value)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            state = state with { RestoredSessions = bindings, AcknowledgedGenerationId = generationId };
            WriteState();
        }
    }

    /// <summary>
    /// Progress is valid with at most 100 bindings, all valid ids, and no session id bound to two
    /// entries.
    /// </summary>
    private static bool ValidProgress(RecoveryPendingState state) =>
        (state.AcknowledgedGenerationId is null || SessionSnapshotStore.ValidId(state.AcknowledgedGenerationId)) &&
        (state.RestoredSessions is null || (state.RestoredSessions.Count <= 100 &&
            state.RestoredSessions.All(pair => SessionSnapshotStore.ValidId(pair.Key) && SessionSnapshotStore.ValidId(pair.Value)) &&
            state.RestoredSessions.Values.Distinct(StringComparer.Ordinal).Count() == state.RestoredSessions.Count));

    /// <summary>
    /// Waits up to 10 seconds for the profile mutex and throws an IOException on timeout. An
    /// AbandonedMutexException still grants ownership, so the lease is returned.
    /// </summary>
    private IDisposable AcquireMarkerLease()
    {
        try
        {
            if (!markerOwnership.WaitOne(TimeSpan.FromSeconds(10)))
                throw new IOException("Another recovery operation is updating this profile. Try again.");
        }
        catch (AbandonedMutexException)
        {
            // The previous owner disappeared; the file remains the transactional source.
        }
        return new MarkerLease(markerOwnership);
    }

    /// <summary>
    /// Releasing must happen on the acquiring thread; callers dispose it inside the same
    /// synchronous lock block.
    /// </summary>
    private sealed class MarkerLease(Mutex mutex) : IDisposable
    {
        public void Dispose() => mutex.ReleaseMutex();
    }
}
