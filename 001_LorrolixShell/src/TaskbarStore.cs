/*
 * Keeps the shell's taskbar data (favourites, per-session visit history, closed tabs and hidden
 * URLs) in one immutable Document that is stored as camel-case JSON. Every change builds a new
 * Document with a `with` expression. Save writes it through the writer at once, while QueueSave
 * hands it to the writer's queue. Both then replace the in-memory copy and raise Changed. Read
 * checks the whole file strictly; a failure at construction only sets LoadError, and each mutator
 * calls EnsureReadable first, so it re-reads or throws rather than overwrite an unreadable file.
 * Queries skip hidden URLs and return IDs that Resolve maps back to URLs.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;

namespace Lorrolix.Shell;

/// <summary>
/// All entry IDs are GUIDs in "N" form, and Read requires them to be unique across favourites,
/// visits and closed tabs, so Resolve can find any entry by its ID alone.
/// </summary>
internal sealed record TaskbarFavourite(string Id, string Title, string Url);
internal sealed record TaskbarVisit(string Id, string Url, string Title, string SessionId, int Count, DateTimeOffset VisitedAt);
internal sealed record TaskbarClosed(string Id, string Url, string Title, string SessionId, DateTimeOffset ClosedAt);

internal sealed class TaskbarStore
{
    internal const int MaximumFavourites = 8;
    /// <summary>
    /// Visit and closed-tab caps are applied with Take when saving, and Read rejects any file that
    /// exceeds them.
    /// </summary>
    private const int MaximumVisits = 1000;
    private const int MaximumClosed = 100;
    /// <summary>
    /// The same 8 MiB limit is checked before deserializing in Read and after serializing in
    /// WriteFile.
    /// </summary>
    private const int MaximumBytes = 8 * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly string path = ProfilePaths.FilePath("taskbar.json");
    private readonly CoalescingSnapshotWriter<Document> writer;
    /// <summary>
    /// Starts as an empty document, so queries still work when loading fails and LoadError is set.
    /// </summary>
    private Document document = Empty();

    public event Action? Changed;
    public string? SaveError => writer.LastError?.Message;
    public string? LoadError { get; private set; }

    public TaskbarStore()
    {
        writer = new CoalescingSnapshotWriter<Document>(WriteFile, "Browsing metadata");
        // Writer status changes are sent to the WPF dispatcher at Background priority, so Changed
        // handlers run there. Nothing is sent once shutdown has begun, and nothing is wired up
        // when there is no Application.
        if (Application.Current?.Dispatcher is { } dispatcher) writer.StatusChanged += () =>
        {
            if (!dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(NotifyChanged, System.Windows.Threading.DispatcherPriority.Background);
        };
        // Only storage failures are recorded in LoadError so the store can still be constructed;
        // any other exception propagates out of the constructor.
        try
        {
            document = Read();
        }
        catch (Exception error) when (IsStorageFailure(error))
        {
            LoadError = error.Message;
        }
    }

    internal Task FlushAsync() => writer.FlushAsync();

    /// <summary>
    /// Every mutation replaces arrays instead of editing them in place, so this read-only view
    /// keeps showing the favourites as they were at the time of the call.
    /// </summary>
    public IReadOnlyList<TaskbarFavourite> Favourites => Array.AsReadOnly(document.Favourites);
    public bool IsHidden(string url) => document.HiddenUrls.Contains(url, StringComparer.Ordinal);

    public static string NormalizeUrl(string? input, bool allowDomain = false)
    {
        if (string.IsNullOrWhiteSpace(input)) throw new ArgumentException("A website address is required.");
        input = input.Trim();
        if (allowDomain && !input.Contains("://", StringComparison.Ordinal)) input = "https://" + input;
        if (input.Length is 0 or > 2048 ||
            input.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)) ||
            !Uri.TryCreate(input, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            uri.Host.Length == 0 ||
            uri.UserInfo.Length != 0 ||
            uri.AbsoluteUri.Length > 2048)
        {
            throw new ArgumentException("Enter a valid HTTP or HTTPS website address without credentials.");
        }
        return uri.AbsoluteUri;
    }

    public static string CleanTitle(string? title, string url)
    {
        string value = new((title ?? string.Empty).Where(character => !char.IsControl(character)).ToArray());
        value = value.Trim();
        if (value.Length == 0) value = new Uri(url).Host;
        return value.Length <= 120 ? value : value[..120].TrimEnd();
    }

    /// <summary>
    /// Keeps one entry per URL and session. A repeat visit reuses the entry's ID, raises Count by
    /// one (a third visit gives 3, capped at 1,000,000) and moves the entry to the front.
    /// </summary>
    public void RecordVisit(string url, string title, string sessionId)
    {
        url = NormalizeUrl(url);
        RequireId(sessionId);
        EnsureReadable();
        var existing = document.Visits.FirstOrDefault(entry => entry.Url == url && entry.SessionId == sessionId);
        var visit = new TaskbarVisit(
            existing?.Id ?? NewId(),
            url,
            CleanTitle(title, url),
            sessionId,
            Math.Min((existing?.Count ?? 0) + 1, 1_000_000),
            DateTimeOffset.UtcNow);
        // The old copy is removed by ID before Prepend, so the list stays newest-first and
        // Take(1000) drops entries from the oldest end.
        QueueSave(document with
        {
            Visits = document.Visits.Where(entry => entry.Id != visit.Id).Prepend(visit).Take(MaximumVisits).ToArray()
        });
    }

    /// <summary>
    /// Imports outside visit counts under one fixed session ID, dated one day before now. Addresses
    /// that fail NormalizeUrl are skipped silently, as are internal and hidden addresses. An
    /// existing seeded entry keeps its ID and takes the larger of the two counts, clamped to
    /// 1..1,000,000, so a source count of 0 stores 1. Returns how many new entries were appended.
    /// </summary>
    public int SeedVisits(IEnumerable<(string Url, string Title, int Count)> visits)
    {
        EnsureReadable();
        var merged = document.Visits.ToList();
        int added = 0;
        foreach (var (sourceUrl, sourceTitle, sourceCount) in visits)
        {
            string url;
            try { url = NormalizeUrl(sourceUrl); }
            catch (ArgumentException) { continue; }
            if (FaviconService.IsInternalAddress(url) || IsHidden(url)) continue;
            // Repeated URLs in the input find the entry added earlier in this loop, so they update
            // it instead of adding a duplicate.
            int index = merged.FindIndex(entry => entry.Url == url && entry.SessionId == "1a2b3c4d5e6f40718293a4b5c6d7e8f9");
            var visit = new TaskbarVisit(
                index >= 0 ? merged[index].Id : NewId(), url, CleanTitle(sourceTitle, url), "1a2b3c4d5e6f40718293a4b5c6d7e8f9",
                Math.Clamp(Math.Max(sourceCount, index >= 0 ? merged[index].Count : 0), 1, 1_000_000),
                DateTimeOffset.UtcNow.AddDays(-1));
            if (index >= 0) merged[index] = visit;
            else
            {
                // New entries go after the existing ones, so when the list is full Take keeps the
                // existing visits first.
                merged.Add(visit);
                added++;
            }
        }
        QueueSave(document with { Visits = merged.Take(MaximumVisits).ToArray() });
        return added;
    }

    /// <summary>
    /// Every entry is checked before anything is saved, so one bad ID or URL throws and nothing is
    /// stored. The new batch goes in front of older closed tabs, capped at 100. An empty batch
    /// returns without touching storage.
    /// </summary>
    public void RecordClosed(IEnumerable<TaskbarClosed> entries)
    {
        var closed = entries.ToArray();
        if (closed.Length == 0) return;
        EnsureReadable();
        foreach (var item in closed)
        {
            RequireId(item.Id);
            RequireId(item.SessionId);
            NormalizeUrl(item.Url);
        }
        QueueSave(document with { Closed = closed.Concat(document.Closed).Take(MaximumClosed).ToArray() });
    }

    public IReadOnlyList<TaskbarDestination> MostVisited()
    {
        return document.Visits.Where(entry => !IsHidden(entry.Url))
            .GroupBy(entry => new Uri(entry.Url).GetLeftPart(UriPartial.Authority), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Sum(entry => (long)entry.Count))
            .ThenByDescending(group => group.Max(entry => entry.VisitedAt))
            .Select(group => group.OrderByDescending(entry => entry.VisitedAt).First())
            .Select(entry => new TaskbarDestination(entry.Id, entry.Url, entry.Title))
            .ToArray();
    }

    public IReadOnlyList<TaskbarVisit> MatchVisits(string filter, int maximum)
    {
        filter = filter.Trim();
        if (filter.Length < 2 || maximum <= 0) return Array.Empty<TaskbarVisit>();
        var bareFilter = BareHost(filter);

        static int MatchLength(TaskbarVisit visit, string filter, string bareFilter)
        {
            var bareUrl = BareHost(visit.Url);
            if (bareUrl.StartsWith(bareFilter, StringComparison.OrdinalIgnoreCase)) return 3;
            if (visit.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)) return 2;
            return bareUrl.Contains(bareFilter, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        // Only the newest entry per exact URL is kept, so Count in the ordering is that entry's
        // count, not a total across sessions.
        return document.Visits.Where(visit => !IsHidden(visit.Url)).Select(visit => (Visit: visit, Match: MatchLength(visit, filter, bareFilter)))
            .Where(match => match.Match > 0).GroupBy(match => match.Visit.Url, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(match => match.Visit.VisitedAt).First())
            .OrderByDescending(match => match.Match).ThenByDescending(match => match.Visit.Count)
            .ThenByDescending(match => match.Visit.VisitedAt).Take(maximum).Select(match => match.Visit).ToArray();
    }

    public IReadOnlyList<TaskbarDestination> RecentlyVisited()
    {
        // Sorted newest first before DistinctBy, so the newest entry is the one kept for each URL.
        return document.Visits.Where(entry => !IsHidden(entry.Url)).OrderByDescending(entry => entry.VisitedAt).DistinctBy(entry => entry.Url)
            .Select(entry => new TaskbarDestination(entry.Id, entry.Url, entry.Title)).ToArray();
    }

    public IReadOnlyList<TaskbarDestination> RecentlyClosed()
    {
        return document.Closed.Where(entry => !IsHidden(entry.Url)).OrderByDescending(entry => entry.ClosedAt).DistinctBy(entry => entry.Url)
            .Select(entry => new TaskbarDestination(entry.Id, entry.Url, entry.Title)).ToArray();
    }

    /// <summary>
    /// Anything not in GUID "N" form, including null, returns null. Favourites are searched first,
    /// then visits, then closed tabs.
    /// </summary>
    public string? Resolve(string? id)
    {
        if (!Guid.TryParseExact(id, "N", out _)) return null;
        return document.Favourites.FirstOrDefault(entry => entry.Id == id)?.Url
            ?? document.Visits.FirstOrDefault(entry => entry.Id == id)?.Url
            ?? document.Closed.FirstOrDefault(entry => entry.Id == id)?.Url;
    }

    /// <summary>
    /// Accepts bare domains, throws ArgumentException when eight favourites exist or the URL is
    /// already a favourite, and un-hides the URL. Favourite changes are written immediately.
    /// </summary>
    public void AddFavourite(string title, string url)
    {
        EnsureReadable();
        url = NormalizeUrl(url, true);
        if (document.Favourites.Length >= MaximumFavourites) throw new ArgumentException($"You can save up to {MaximumFavourites} taskbar Favourites.");
        if (document.Favourites.Any(entry => entry.Url == url)) throw new ArgumentException("This website is already a Favourite.");
        Save(document with
        {
            Favourites = document.Favourites.Append(new TaskbarFavourite(NewId(), CleanTitle(title, url), url)).ToArray(),
            HiddenUrls = document.HiddenUrls.Where(entry => entry != url).ToArray()
        });
    }

    /// <summary>
    /// The ID is kept only when the URL is unchanged. A new URL gets a new ID, so the old ID no
    /// longer resolves through Favourites.
    /// </summary>
    public void EditFavourite(string id, string title, string url)
    {
        EnsureReadable();
        int index = FavouriteIndex(id);
        url = NormalizeUrl(url, true);
        if (document.Favourites.Any(entry => entry.Id != id && entry.Url == url)) throw new ArgumentException("This website is already a Favourite.");
        var favourites = document.Favourites.ToArray();
        favourites[index] = new TaskbarFavourite(favourites[index].Url == url ? id : NewId(), CleanTitle(title, url), url);
        Save(document with { Favourites = favourites });
    }

    public void RemoveFavourite(string id)
    {
        EnsureReadable();
        // Called only to check that the ID is valid and the favourite exists; it throws otherwise.
        FavouriteIndex(id);
        Save(document with { Favourites = document.Favourites.Where(entry => entry.Id != id).ToArray() });
    }

    public void MoveFavourite(string id, int offset)
    {
        EnsureReadable();
        int index = FavouriteIndex(id), target = index + offset;
        // Only swaps with a neighbour (offset ±1); moving past either end throws.
        if (offset is not (1 or -1) || target is < 0 || target >= document.Favourites.Length) throw new ArgumentException("Cannot move this Favourite further.");
        var favourites = document.Favourites.ToArray();
        (favourites[index], favourites[target]) = (favourites[target], favourites[index]);
        Save(document with { Favourites = favourites });
    }

    public void RestoreFavourite(string id)
    {
        EnsureReadable();
        int index = FavouriteIndex(id);
        var favourites = document.Favourites.ToArray();
        // Gives the favourite a new ID and removes its URL from the hidden list; the URL itself is
        // unchanged.
        favourites[index] = favourites[index] with { Id = NewId() };
        Save(document with { Favourites = favourites, HiddenUrls = document.HiddenUrls.Where(url => url != favourites[index].Url).ToArray() });
    }

    public void HideUrls(IEnumerable<string> urls)
    {
        EnsureReadable();
        // New URLs are placed ahead of those already hidden and duplicates are removed, so the
        // 2048 cap drops the oldest hidden URLs. Any invalid URL throws before anything is saved.
        var normalized = urls.Select(url => NormalizeUrl(url)).Concat(document.HiddenUrls).Distinct(StringComparer.Ordinal).Take(2048).ToArray();
        if (!normalized.SequenceEqual(document.HiddenUrls)) Save(document with { HiddenUrls = normalized });
    }

    /// <summary>
    /// Deletes the session's visits and closed tabs. A hidden URL survives only if a remaining
    /// visit, closed tab or favourite still uses it.
    /// </summary>
    public void RemoveSession(string sessionId)
    {
        EnsureReadable();
        var visits = document.Visits.Where(entry => entry.SessionId != sessionId).ToArray();
        var closed = document.Closed.Where(entry => entry.SessionId != sessionId).ToArray();
        var retained = visits.Select(entry => entry.Url).Concat(closed.Select(entry => entry.Url))
            .Concat(document.Favourites.Select(entry => entry.Url)).ToHashSet(StringComparer.Ordinal);
        Save(document with { Visits = visits, Closed = closed, HiddenUrls = document.HiddenUrls.Where(retained.Contains).ToArray() });
    }

    public void ClearHistory()
    {
        EnsureReadable();
        var retained = document.Favourites.Select(entry => entry.Url).ToHashSet(StringComparer.Ordinal);
        // Favourites survive, and so do hidden URLs that belong to a favourite.
        Save(document with { Visits = [], Closed = [], HiddenUrls = document.HiddenUrls.Where(retained.Contains).ToArray() });
    }

    /// <summary>
    /// Throws when no load failed. If a retried Read now succeeds, or the file has gone, that
    /// document is saved and null is returned. Otherwise the file is copied aside without
    /// overwriting, an empty document is saved, and the copy's path is returned.
    /// </summary>
    public string? RecoverUnreadable()
    {
        if (LoadError is null) throw new InvalidOperationException("Taskbar data does not need recovery.");
        Document? recovered = null;
        try { recovered = Read(); } catch (Exception error) when (IsStorageFailure(error))
        {
            // The unreadable contents are retained in the recovery copy below.
        }
        if (recovered is not null)
        {
            Save(recovered);
            return null;
        }
        // The UTC timestamp plus a new ID makes the recovery file name unique.
        string copy = Path.Combine(Path.GetDirectoryName(path)!, $"taskbar-recovery-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{NewId()}.json");
        File.Copy(path, copy, false);
        Save(Empty());
        return copy;
    }

    private int FavouriteIndex(string id)
    {
        RequireId(id);
        var index = Array.FindIndex(document.Favourites, entry => entry.Id == id);
        return index >= 0 ? index : throw new ArgumentException("This Favourite no longer exists.");
    }


    /// <summary>
    /// If Read throws, LoadError stays set and the exception stops the calling mutation before it
    /// can save.
    /// </summary>
    private void EnsureReadable()
    {
        if (LoadError is null) return;
        document = Read();
        LoadError = null;
    }

    /// <summary>
    /// A missing file or directory gives an empty document, so a first run is not an error. Every
    /// stored URL must already equal its NormalizeUrl form and every title its CleanTitle form, and
    /// any breach throws.
    /// </summary>
    private Document Read()
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > MaximumBytes) throw new InvalidDataException("Taskbar data is too large.");
            var value = JsonSerializer.Deserialize<Document>(stream, JsonOptions) ?? throw new InvalidDataException("Taskbar data is empty.");
            if (value.Version != 1 || value.Favourites is null || value.Visits is null || value.Closed is null || value.HiddenUrls is null
                || value.Favourites.Length > MaximumFavourites || value.Visits.Length > MaximumVisits || value.Closed.Length > MaximumClosed || value.HiddenUrls.Length > 2048)
            {
                throw new InvalidDataException("Taskbar data has an invalid format.");
            }
            foreach (var item in value.Favourites)
            {
                if (item is null) throw new InvalidDataException("Invalid Favourite.");
                ValidateEntry(item.Id, item.Url, item.Title);
            }
            foreach (var item in value.Visits)
            {
                if (item is null || item.Count is < 1 or > 1_000_000) throw new InvalidDataException("Invalid visit.");
                ValidateEntry(item.Id, item.Url, item.Title);
                RequireId(item.SessionId);
            }
            foreach (var item in value.Closed)
            {
                if (item is null) throw new InvalidDataException("Invalid closed tab.");
                ValidateEntry(item.Id, item.Url, item.Title);
                RequireId(item.SessionId);
            }
            // Hidden URLs only have to pass NormalizeUrl; unlike entry URLs, they are not compared
            // with its result.
            foreach (var item in value.HiddenUrls) NormalizeUrl(item);
            var ids = value.Favourites.Select(entry => entry.Id).Concat(value.Visits.Select(entry => entry.Id)).Concat(value.Closed.Select(entry => entry.Id)).ToArray();
            if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Length ||
                value.Favourites.Select(entry => entry.Url).Distinct(StringComparer.Ordinal).Count() != value.Favourites.Length)
            {
                throw new InvalidDataException("Taskbar data contains duplicate entries.");
            }
            return value;
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { return Empty(); }
    }

    private void Save(Document next)
    {
        // Written before the in-memory copy changes, so if WriteImmediately throws, the document
        // and LoadError stay as they were.
        writer.WriteImmediately(next);
        document = next;
        LoadError = null;
        NotifyChanged();
    }

    private void QueueSave(Document next)
    {
        // Memory is updated before the write is queued, so queries reflect the change at once.
        document = next;
        writer.Enqueue(next);
        NotifyChanged();
    }

    /// <summary>
    /// Writes to a uniquely named temporary file in the same directory, flushes it to disk, then
    /// moves it over the target so the file is replaced in one step. After a successful move the
    /// temp file no longer exists and the delete does nothing.
    /// </summary>
    private void WriteFile(Document next)
    {
        var content = JsonSerializer.SerializeToUtf8Bytes(next, JsonOptions);
        if (content.Length > MaximumBytes) throw new InvalidDataException("Taskbar data is too large to save.");
        string directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        string temporary = Path.Combine(directory, $".taskbar-{NewId()}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(content);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            try
            { File.Delete(temporary); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Cleanup failure cannot change whether Taskbar was saved.
            }
        }
    }
    /// <summary>
    /// Each subscriber is called on its own, so a throwing handler is traced and neither stops the
    /// others nor reaches the caller.
    /// </summary>
    private void NotifyChanged()
    {
        if (Changed is null) return;
        foreach (Action action in Changed.GetInvocationList())
        {
            try { action(); }
            catch (Exception error) { Trace.TraceError("Taskbar observer failed: {0}", error.Message); }
        }
    }

    private static string BareHost(string url)
    {
        string bare = url;
        int schemeEnd = bare.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd >= 0) bare = bare[(schemeEnd + 3)..];
        return bare.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? bare[4..] : bare;
    }

    private static void ValidateEntry(string id, string url, string title)
    {
        RequireId(id);
        // Canonical-form check: an entry is valid only if normalizing and cleaning leave it
        // unchanged.
        if (NormalizeUrl(url) != url || CleanTitle(title, url) != title) throw new InvalidDataException("Invalid taskbar entry.");
    }

    private static void RequireId(string id)
    {
        // "N" form is 32 hexadecimal digits without hyphens.
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Invalid taskbar entry ID.");
    }

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static Document Empty() => new(1, [], [], [], []);

    /// <summary>
    /// ArgumentException is included because NormalizeUrl and RequireId throw it while Read
    /// validates entries.
    /// </summary>
    internal static bool IsStorageFailure(Exception error) => error is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidDataException;

    /// <summary>
    /// Version must be 1 on read. The properties are serialized with camel-case names.
    /// </summary>
    private sealed record Document(int Version, TaskbarFavourite[] Favourites, TaskbarVisit[] Visits, TaskbarClosed[] Closed, string[] HiddenUrls);
}
