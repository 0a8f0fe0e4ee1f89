using System.IO;

namespace Lorrolix.Shell;

/// <summary>
/// Saved study collections (named tab sets), newest first, in study-collections.json. A file that
/// cannot be read makes List throw until Reload succeeds or Clear replaces it.
/// </summary>
internal sealed class StudySessionStore
{
    private const string FileName = "study-collections.json";
    internal const int MaximumCollections = 200;
    internal const int MaximumTabs = 100;
    private const long MaximumBytes = 16 * 1024 * 1024;
    private const string StartPage = "lorrolix://start";
    private readonly object gate = new();
    private List<StudyCollection>? collections;
    private Exception? loadError;
    private int clearGeneration;

    /// <summary>Clear moves this on, which withdraws any pending undo.</summary>
    internal int ClearGeneration => Volatile.Read(ref clearGeneration);
    /// <summary>May be raised on any thread.</summary>
    internal event Action? Changed;

    internal IReadOnlyList<StudyCollection> List() { lock (gate) return Loaded().ToArray(); }

    internal void Reload()
    {
        lock (gate) { collections = null; loadError = null; }
        Changed?.Invoke();
    }

    /// <summary>
    /// A null target creates a collection; otherwise that collection gets the name and tabs and
    /// keeps its id. Tabs whose address cannot be saved are left out.
    /// </summary>
    internal StudyCollection Save(string name, CapturedStudyTab[] tabs, string? targetId)
    {
        name = ValidateName(name);
        var kept = tabs.Where(tab => tab is not null && TryNormalizeAddress(tab.Address, out _, out _))
            .Select(tab => { TryNormalizeAddress(tab.Address, out var address, out _); return tab with { Address = address }; })
            .ToArray();
        if (kept.Length == 0) throw new ArgumentException("A collection needs at least one web page or new tab.");
        if (kept.Length > MaximumTabs) throw new ArgumentException("A collection holds up to 100 tabs.");
        StudyCollection saved = null!;
        Change(list =>
        {
            var index = targetId is null ? -1 : list.FindIndex(item => item.Id == targetId);
            if (targetId is not null && index < 0) throw new InvalidOperationException("This collection was deleted. Save it as a new one.");
            if (index < 0 && list.Count >= MaximumCollections) throw new InvalidOperationException("The library holds up to 200 collections. Delete one first.");
            saved = new StudyCollection(index < 0 ? Guid.NewGuid().ToString("N") : targetId!, name, DateTimeOffset.UtcNow, kept);
            if (index >= 0) list.RemoveAt(index);
            list.Insert(0, saved);
        });
        return saved;
    }

    internal void Rename(string id, string name)
    {
        name = ValidateName(name);
        Change(list =>
        {
            var index = list.FindIndex(item => item.Id == id);
            if (index < 0) throw new InvalidOperationException("This collection was deleted.");
            list[index] = list[index] with { Name = name, ModifiedAt = DateTimeOffset.UtcNow };
        });
    }

    internal void Delete(string id) => Change(list =>
    {
        if (list.RemoveAll(item => item.Id == id) == 0) throw new InvalidOperationException("This collection was already deleted.");
    });

    /// <summary>
    /// Puts a just-deleted collection back at its old position, clamped to the list. Refused
    /// after a clear, or when the collection is back already.
    /// </summary>
    internal void RestoreDeleted(StudyCollection collection, int position, int generation) => Change(list =>
    {
        if (generation != ClearGeneration) throw new InvalidOperationException("The library was cleared, so this deletion can no longer be undone.");
        if (list.Any(item => item.Id == collection.Id)) throw new InvalidOperationException("This collection has already been restored.");
        if (list.Count >= MaximumCollections) throw new InvalidOperationException("The library holds up to 200 collections. Delete one before undoing.");
        list.Insert(position < 0 ? list.Count : Math.Min(position, list.Count), collection);
    });

    /// <summary>Removes every collection, replacing a file that could not be read.</summary>
    internal void Clear()
    {
        lock (gate)
        {
            Interlocked.Increment(ref clearGeneration);
            ProfileJson.Write(FileName, Array.Empty<StudyCollection>(), MaximumBytes);
            collections = [];
            loadError = null;
        }
        Changed?.Invoke();
    }

    /// <summary>Trimmed; 1 to 80 characters without control characters.</summary>
    internal static string ValidateName(string? name)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length is 0 or > 80 || trimmed.Any(char.IsControl)) throw new ArgumentException("Use a collection name from 1 to 80 characters.");
        return trimmed;
    }

    /// <summary>
    /// Web pages keep their address without the fragment; the new-tab page is stored as
    /// lorrolix://start. Anything else is refused with a reason that names the kind of tab.
    /// </summary>
    internal static bool TryNormalizeAddress(string? raw, out string address, out string rejection)
    {
        address = "";
        rejection = "";
        if (string.IsNullOrWhiteSpace(raw)) rejection = "Blank tabs";
        else if (raw == StartPage) address = StartPage;
        else if (raw.Length > 8192) rejection = "Addresses over 8,192 characters";
        else if (!ResearchTrailStore.TryAddress(raw, out address))
            rejection = Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.UserInfo.Length > 0
                ? "Addresses with sign-in details" : "Local or internal pages";
        return rejection.Length == 0;
    }

    private List<StudyCollection> Loaded()
    {
        if (loadError is not null) throw new InvalidOperationException("Study collections could not be read. The file was left unchanged. " + loadError.Message, loadError);
        if (collections is not null) return collections;
        try
        {
            var saved = ProfileJson.Read<StudyCollection[]>(FileName, MaximumBytes) ?? [];
            if (saved.Length > MaximumCollections || saved.Any(item => item?.Id is null || item.Name is null || item.Tabs is null))
                throw new InvalidDataException("The study collection file is damaged.");
            return collections = [.. saved];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            loadError = exception;
            throw new InvalidOperationException("Study collections could not be read. The file was left unchanged. " + exception.Message, exception);
        }
    }

    private void Change(Action<List<StudyCollection>> change)
    {
        lock (gate)
        {
            var next = Loaded().ToList();
            change(next);
            ProfileJson.Write(FileName, next, MaximumBytes);
            collections = next;
        }
        Changed?.Invoke();
    }
}
