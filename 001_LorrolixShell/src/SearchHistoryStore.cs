using System.IO;

namespace Lorrolix.Shell;

/// <summary>One submitted search. SessionId is the tab session it was made in, so burning that
/// tab removes it.</summary>
internal sealed record SearchHistoryEntry(string Id, string Query, DateTimeOffset SearchedAt, string SessionId);

/// <summary>
/// Recent searches of the profile, newest first, in search-history.json. Changes are written in
/// the background; FlushAsync waits for the last write.
/// </summary>
internal sealed class SearchHistoryStore
{
    private const string FileName = "search-history.json";
    internal const int MaximumEntries = 500;
    private const long MaximumBytes = 4 * 1024 * 1024;
    private readonly object gate = new();
    private List<SearchHistoryEntry> entries = [];
    private Task saving = Task.CompletedTask;

    internal SearchHistoryStore()
    {
        try { entries = [.. ProfileJson.Read<SearchHistoryEntry[]>(FileName, MaximumBytes) ?? []]; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { LoadError = exception; }
    }

    internal IReadOnlyList<SearchHistoryEntry> Entries { get { lock (gate) return entries.ToArray(); } }
    /// <summary>Set when the file could not be read; nothing is written over it until Clear.</summary>
    internal Exception? LoadError { get; private set; }
    internal Exception? SaveError { get; private set; }
    internal event Action? Changed;
    /// <summary>Raised before the whole history is cleared.</summary>
    internal event Action? Clearing;
    /// <summary>Raised before a tab session's searches are removed.</summary>
    internal event Action<string>? RemovingSession;
    /// <summary>Raised whenever the set of entry ids changes.</summary>
    internal event Action? QueryReferencesChanged;

    /// <summary>
    /// A query searched again moves to the top under a new id. Blank queries and queries over
    /// 2,048 characters are not kept.
    /// </summary>
    internal SearchHistoryEntry? Add(string query, string sessionId)
    {
        query = query.Trim();
        if (query.Length is 0 or > 2048 || query.Any(char.IsControl)) return null;
        var entry = new SearchHistoryEntry(Guid.NewGuid().ToString("N"), query, DateTimeOffset.UtcNow, sessionId);
        Change(list =>
        {
            list.RemoveAll(item => string.Equals(item.Query, query, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, entry);
            if (list.Count > MaximumEntries) list.RemoveRange(MaximumEntries, list.Count - MaximumEntries);
        });
        return entry;
    }

    /// <summary>Recent queries containing the filter, newest first; an empty filter gives the most
    /// recent ones.</summary>
    internal IReadOnlyList<SearchHistoryEntry> Suggest(string filter, int count)
    {
        filter = filter.Trim();
        lock (gate) return entries.Where(item => item.Query.Contains(filter, StringComparison.OrdinalIgnoreCase)).Take(count).ToArray();
    }

    internal void Remove(string id) => Change(list => list.RemoveAll(item => item.Id == id));

    internal void RemoveSession(string sessionId)
    {
        RemovingSession?.Invoke(sessionId);
        Change(list => list.RemoveAll(item => item.SessionId == sessionId));
    }

    /// <summary>An explicit clear also replaces a file that could not be read.</summary>
    internal void Clear()
    {
        Clearing?.Invoke();
        lock (gate) LoadError = null;
        Change(list => list.Clear());
    }

    internal Task FlushAsync() { lock (gate) return saving; }

    private void Change(Action<List<SearchHistoryEntry>> change)
    {
        lock (gate)
        {
            var next = entries.ToList();
            change(next);
            entries = next;
            // A file that failed to load is kept until the user clears the history.
            if (LoadError is null) saving = saving.ContinueWith(_ => Save(), TaskScheduler.Default);
        }
        QueryReferencesChanged?.Invoke();
        Changed?.Invoke();
    }

    private void Save()
    {
        SearchHistoryEntry[] snapshot;
        lock (gate) snapshot = entries.ToArray();
        try { ProfileJson.Write(FileName, snapshot, MaximumBytes); SaveError = null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException) { SaveError = exception; }
    }
}
