/*
 * Keeps counts of blocked resources for the shield meter, in two layers that Record feeds
 * together. Per-page host counts live only in memory, keyed by session and page host and capped at
 * 60 pages of 40 hosts each, with the least recently touched entries evicted first. Daily and
 * all-time totals grow only for ordinary sessions; a change marks them dirty and starts a one-shot
 * 15-second timer, so a burst of blocks leads to one Save. Save also runs at process exit and on
 * Dispose, and all state is guarded by a single lock.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Lorrolix.Shell;

// Blocked-resource totals for the new-page shield meter. Per-page blocked host counts stay in memory
// only; daily and all-time totals of ordinary sessions are persisted. Private sessions never add to
// the totals. A schema, file-size, date, or count failure yields no total.
internal sealed class ShieldStats : IDisposable
{
    /// <summary>
    /// Caps on how many page keys, and how many target hosts per page, are kept in memory.
    /// </summary>
    private const int MaximumPages = 60, MaximumHosts = 40;
    private readonly object gate = new();
    private readonly string path;
    private long allTime;
    private Dictionary<string, long> days = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a session-and-page key to its target hosts, each with a count and the order stamp of
    /// its last hit.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, (long Count, long LastUsed)>> pages = new(StringComparer.Ordinal);
    private readonly Timer timer;
    /// <summary>
    /// Increases by one on every Record and serves as a recency stamp, so a larger LastUsed means a
    /// more recent hit.
    /// </summary>
    private long order;
    private bool dirty;

    internal ShieldStats(string? file = null)
    {
        path = file ?? ProfilePaths.FilePath("shield-totals.json");
        try
        {
            // Files of 64 KiB or more are ignored, so the totals start at zero.
            if (File.Exists(path) && new FileInfo(path).Length < 65536)
            {
                Saved? data = JsonSerializer.Deserialize<Saved>(File.ReadAllText(path));
                // Only schema 1 with a Days map is accepted; a negative all-time total becomes 0,
                // and days without a yyyy-MM-dd key or with a count of zero or less are dropped.
                if (data is { SchemaVersion: 1, Days: { } savedDays })
                {
                    allTime = Math.Max(0, data.AllTime);
                    days = savedDays.Where(day => day.Value > 0 &&
                        DateOnly.TryParseExact(day.Key, "yyyy-MM-dd", out _)).ToDictionary(day => day.Key, day => day.Value);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            CrashLog.Write("Shield totals could not be read", ex);
        }
        timer = new Timer(_ => Save(), null, Timeout.Infinite, Timeout.Infinite);
        AppDomain.CurrentDomain.ProcessExit += Exiting;
    }

    internal void Record(string pageHost, string target, string? privateSession)
    {
        lock (gate)
        {
            string key = Key(pageHost, privateSession);
            if (!pages.TryGetValue(key, out Dictionary<string, (long Count, long LastUsed)>? pageCounts))
            {
                // Evicts the page whose most recent host hit is the oldest.
                if (pages.Count >= MaximumPages) pages.Remove(pages.MinBy(page => page.Value.Values.Max(entry => entry.LastUsed)).Key);
                pages.Add(key, pageCounts = new Dictionary<string, (long Count, long LastUsed)>(StringComparer.Ordinal));
            }
            // An existing host never causes eviction; a new one on a full page replaces that
            // page's least recently hit host.
            if (!pageCounts.ContainsKey(target) && pageCounts.Count >= MaximumHosts) pageCounts.Remove(pageCounts.MinBy(entry => entry.Value.LastUsed).Key);
            pageCounts[target] = (pageCounts.GetValueOrDefault(target).Count + 1, ++order);
            // Private sessions stop here, after the in-memory page counts, and never touch the
            // persisted totals.
            if (privateSession is not null) return;
            string day = Day(DateTime.Now);
            days[day] = days.GetValueOrDefault(day) + 1;
            allTime++;
            // The timer is armed only on the first change since the last Save, so later blocks do
            // not push the save back.
            if (!dirty) { dirty = true; timer.Change(15000, Timeout.Infinite); }
        }
    }

    internal (string Host, long Count)[] Blocked(string pageHost, string? privateSession)
    {
        // Hosts are ranked by count, with ties going to the most recently hit; an unknown page
        // gives an empty array.
        lock (gate) return pages.TryGetValue(Key(pageHost, privateSession), out var counts)
            ? counts.OrderByDescending(entry => entry.Value.Count).ThenByDescending(entry => entry.Value.LastUsed)
                    .Select(entry => (entry.Key, entry.Value.Count)).ToArray()
            : Array.Empty<(string, long)>();
    }

    internal (long Today, long Week, long AllTime) Totals()
    {
        lock (gate)
        {
            DateTime now = DateTime.Now;
            // The week is today plus the six days before it.
            return (days.GetValueOrDefault(Day(now)), Enumerable.Range(0, 7).Sum(back => days.GetValueOrDefault(Day(now.AddDays(-back)))), allTime);
        }
    }
    internal long[] LastDays(int count)
    {
        lock (gate)
        {
            DateTime now = DateTime.Now;
            // Oldest day comes first and today is last: for count 3 the days are today minus 2,
            // today minus 1, then today.
            return Enumerable.Range(0, count).Select(back => days.GetValueOrDefault(Day(now.AddDays(back - count + 1)))).ToArray();
        }
    }
    internal void ForgetPrivate(string session)
    {
        lock (gate)
            foreach (string key in pages.Keys.Where(key => key.StartsWith(session + "\n", StringComparison.Ordinal)).ToArray())
                pages.Remove(key);
    }
    internal void ForgetSites() { lock (gate) pages.Clear(); }
    /// <summary>
    /// Ordinary sessions use an empty prefix, so their keys begin with the newline.
    /// </summary>
    private static string Key(string host, string? session) => (session ?? "") + '\n' + host;
    private static string Day(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private void Exiting(object? sender, EventArgs e) => Save();

    internal void Save()
    {
        string text;
        lock (gate)
        {
            if (!dirty) return;
            dirty = false;
            // Ordinal order on yyyy-MM-dd keys is date order, so with 45 days stored the 5 oldest
            // are removed, leaving 40.
            foreach (string day in days.Keys.Order(StringComparer.Ordinal).Take(Math.Max(0, days.Count - 40)).ToArray()) days.Remove(day);
            text = JsonSerializer.Serialize(new Saved(1, allTime, days));
        }
        // The file is written outside the lock from the snapshot; writing a .new file and then
        // moving it over the target means a failed write never replaces the last good file.
        try
        {
            string pending = path + ".new";
            File.WriteAllText(pending, text);
            File.Move(pending, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Trace.TraceWarning("Shield totals not saved: {0}", ex.Message); }
    }

    public void Dispose()
    {
        AppDomain.CurrentDomain.ProcessExit -= Exiting;
        timer.Dispose();
        Save();
    }

    private sealed record Saved(int SchemaVersion, long AllTime, Dictionary<string, long> Days);
}
