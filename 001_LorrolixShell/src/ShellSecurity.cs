using System;
using System.Threading.Tasks;
using Windows.Security.Credentials.UI;

namespace Lorrolix.Shell
{
    /// <summary>
    /// ClosedTabSnapshot is the closed record of one closed tab's address and title.
    /// </summary>
    internal sealed record ClosedTabSnapshot(
        string SessionId,
        string Address,
        string Title,
        bool Pinned,
        bool KeepAwake,
        bool Muted,
        string GroupName);

    /// <summary>
    /// ClosedTabStore holds up to thirty closed tabs until the session ends or one is restored.
    /// </summary>
    internal sealed class ClosedTabStore
    {
        private readonly System.Collections.Generic.List<ClosedTabSnapshot> entries = [];

        /// <summary>
        /// CanRestore asks whether any closed tab is held for restoring.
        /// </summary>
        internal bool CanRestore => entries.Count != 0;

        /// <summary>
        /// Record saves a newly closed tab, keeping only the last thirty.
        /// </summary>
        internal void Record(ClosedTabSnapshot snapshot)
        {
            entries.Add(snapshot);

            if (entries.Count > 30)
            {
                // The list runs oldest to newest, so dropping index zero discards the oldest
                // closure once a thirty-first arrives.
                entries.RemoveAt(0);
            }
        }

        /// <summary>
        /// Peek returns the most recently closed tab, or null when none is held.
        /// </summary>
        internal ClosedTabSnapshot Peek()
        {
            // The newest closure sits at the end, so restore order is last closed, first restored.
            return entries.Count == 0 ? null : entries[^1];
        }

        /// <summary>
        /// Remove takes one closed tab back out of the store.
        /// </summary>
        internal void Remove(ClosedTabSnapshot snapshot)
        {
            // Records compare by value, so when identical closures are held this removes the
            // oldest equal one.
            entries.Remove(snapshot);
        }

        /// <summary>
        /// ForgetSession deletes every closed tab stored under one stored session id.
        /// Removed history must not reappear as a "recently closed" restore entry.
        /// </summary>
        internal void ForgetSession(string sessionId)
        {
            entries.RemoveAll(entry => entry.SessionId == sessionId);
        }

        /// <summary>
        /// ForgetSite removes every closed tab whose address belongs to one site host.
        /// </summary>
        internal void ForgetSite(string address)
        {
            // Addresses that do not parse or are not http or https leave the store untouched.
            if (!Uri.TryCreate(address, UriKind.Absolute, out var site)
                || (site.Scheme != Uri.UriSchemeHttp && site.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }

            // The match uses the host only, ignoring scheme and port, so http and https entries
            // for one host both go; subdomains are separate hosts.
            entries.RemoveAll(entry =>
                Uri.TryCreate(entry.Address, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && string.Equals(uri.IdnHost, site.IdnHost, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Clear drops every closed tab so the next launch starts without a restore stack.
        /// </summary>
        internal void Clear()
        {
            entries.Clear();
        }
    }

    /// <summary>
    /// CoalescingSnapshotWriter serializes file writes while retaining only the newest requested snapshot.
    /// </summary>
    internal sealed class CoalescingSnapshotWriter<T>
    {
        private readonly object stateGate = new();
        private readonly object ioGate = new();
        private System.Action<T> write;
        private string diagnosticName;
        private T pending;
        private bool hasPending;
        private Task worker;
        private Exception lastError;

        public CoalescingSnapshotWriter(System.Action<T> write, string diagnosticName)
        {
            this.write = write;
            this.diagnosticName = diagnosticName;
        }

        internal event System.Action StatusChanged;

        internal Exception LastError { get { lock (stateGate) { return lastError; } } }

        internal void Enqueue(T snapshot)
        {
            lock (stateGate)
            {
                // A newer request overwrites any unwritten one; only the latest snapshot is ever
                // written.
                pending = snapshot;
                hasPending = true;

                // A running drain loop picks up the new pending value, so a second worker is never
                // started.
                if (worker == null)
                {
                    worker = Task.Run(Drain);
                }
            }
        }

        internal void WriteImmediately(T snapshot)
        {
            // ioGate keeps this write from overlapping a background write.
            lock (ioGate)
            {
                write(snapshot);

                lock (stateGate)
                {
                    pending = default;
                    hasPending = false;
                    lastError = null;
                }
            }
        }

        internal Task FlushAsync()
        {
            lock (stateGate)
            {
                // The task completes once the drain loop finds nothing pending.
                return worker ?? Task.CompletedTask;
            }
        }

        private void Drain()
        {
            while (true)
            {
                Exception failure = null;
                var recovered = false;

                // Locks are always taken ioGate then stateGate, matching WriteImmediately, so the
                // two cannot deadlock.
                lock (ioGate)
                {
                    T snapshot;
                    lock (stateGate)
                    {
                        if (!hasPending)
                        {
                            // The worker is cleared under stateGate, so a racing Enqueue either is
                            // seen here or starts a new worker.
                            worker = null;
                            break;
                        }

                        snapshot = pending;
                        pending = default;
                        hasPending = false;
                    }
                    try
                    {
                        write(snapshot);
                        lock (stateGate)
                        {
                            // A success proves that this serialized subsystem can already hold a
                            // newer in-memory snapshot, so clear an older failure before asking
                            // the UI to repaint.
                            recovered = lastError != null;
                            lastError = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        lock (stateGate)
                        {
                            lastError = exception;
                        }
                        failure = exception;
                    }
                }

                // Observers run outside ioGate so a slow handler does not hold up writes. The
                // failed snapshot is not retried; the loop only writes a newer request.
                if (failure != null)
                {
                    CrashLog.Write(diagnosticName + " save failed", failure);
                    try { StatusChanged?.Invoke(); }
                    catch (Exception statusError) { CrashLog.Write(diagnosticName + " save observer failed", statusError); }
                    continue;
                }

                // Observers are told only when a success follows a failure, not on every write.
                if (recovered)
                {
                    try { StatusChanged?.Invoke(); }
                    catch (Exception statusError) { CrashLog.Write(diagnosticName + " recovery observer failed", statusError); }
                }
            }
        }
    }
}
