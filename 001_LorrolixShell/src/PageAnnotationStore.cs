/*
 * Keeps page-anchored notes in one JSON document in the profile data directory, mirrored in memory
 * and loaded on first use. All access goes through the gate lock. A change builds a new list,
 * writes it to a temporary file, commits it by replace or move, and only then swaps records, so a
 * failed write changes neither memory nor disk. A clear generation lets Clear refuse saves,
 * deletes and restores begun before it. A read failure is latched until Clear preserves the
 * damaged file and starts empty, and Changed handlers run after the lock is released.
 */
using System.IO;
using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>Local, owner-only, crash-safe persistence for page-anchored notes.</summary>
internal sealed class PageAnnotationStore : IPageAnnotationStore
{
    internal const int MaximumQuote = 4000;
    internal const int MaximumNote = 8000;
    internal const int MaximumRecords = 2000;
    internal const int MaximumBytes = 16 * 1024 * 1024;
    private readonly object gate = new();
    private readonly string path = Path.Combine(ProfilePaths.DataDirectory, "page-annotations.json");
    /// <summary>
    /// Replaced rather than mutated on each change, so a failed Write leaves the previous list in
    /// place.
    /// </summary>
    private List<PageAnnotation> records = [];
    private bool loaded;
    /// <summary>
    /// Once set, EnsureLoaded rethrows on every call instead of retrying, until Clear resets it.
    /// </summary>
    private Exception? readError;
    /// <summary>
    /// Only Clear increments this. Callers capture it before editing and pass it back, so work
    /// started before a clear is refused.
    /// </summary>
    private int clearGeneration;

    internal int ClearGeneration => Volatile.Read(ref clearGeneration);
    internal event Action? Changed;

    /// <summary>
    /// Captures the generation at call time with no extra condition, so only a Clear started after
    /// this point can refuse the save.
    /// </summary>
    public PageAnnotation Save(PageAnnotation annotation)
        => Save(annotation, ClearGeneration, () => true);

    internal PageAnnotation Save(PageAnnotation annotation, int generation,
        Func<bool> stillCurrent, bool requireExisting = false)
    {
        var valid = Validate(annotation);
        PageAnnotation saved;
        lock (gate)
        {
            Check(generation, stillCurrent);
            EnsureLoaded();
            // Checked again after loading, because a Clear or the caller's condition can change
            // while the file is being read.
            Check(generation, stillCurrent);
            var index = records.FindIndex(item => item.Id == valid.Id);
            if (requireExisting && index < 0)
                throw new InvalidOperationException("This note was deleted. Your draft has been kept.");
            // Acts as an edit check. The caller passes the ModifiedAt it last read, and every save
            // restamps it with UtcNow, so a save from another window in between makes this one
            // fail.
            if (index >= 0 && records[index].ModifiedAt != valid.ModifiedAt)
                throw new InvalidOperationException("This note was edited in another window. Your draft has been kept; copy it before refreshing.");
            if (index < 0 && records.Count >= MaximumRecords)
                throw new InvalidOperationException("Page notes are full (2,000 notes). Delete a note first.");
            if (index >= 0 && (records[index].Source != valid.Source || records[index].Anchor != valid.Anchor))
                throw new InvalidOperationException("A saved note's source and quote cannot be replaced.");
            saved = valid with { ModifiedAt = DateTimeOffset.UtcNow };
            var next = records.ToList();
            if (index < 0) next.Add(saved);
            else next[index] = saved;
            // A last check runs just before the file is committed; if it throws, records is never
            // reassigned.
            Write(next, () => Check(generation, stillCurrent));
            records = next;
        }
        Notify();
        return saved;
    }

    public IReadOnlyList<PageAnnotation> ForPage(string address)
    {
        if (!TryAddress(address, out var normalized))
            throw new ArgumentException("This page cannot have persistent page notes.");
        lock (gate)
        {
            EnsureLoaded();
            // Matches the normalized address that Validate requires stored notes to use, newest
            // first, and returns an array copy.
            return records.Where(item => item.Source.Address == normalized)
                .OrderByDescending(item => item.ModifiedAt).ToArray();
        }
    }

    internal IReadOnlyList<PageAnnotation> List()
    {
        lock (gate)
        {
            EnsureLoaded();
            return records.OrderByDescending(item => item.ModifiedAt).ToArray();
        }
    }

    public void Delete(string id) => Delete(id, ClearGeneration);

    internal void Delete(string id, int generation)
    {
        lock (gate)
        {
            Check(generation, () => true);
            EnsureLoaded();
            // A matching id is removed from a copy; if the count is unchanged, the call throws.
            var next = records.Where(item => item.Id != id).ToList();
            if (next.Count == records.Count) throw new InvalidOperationException("This note was already deleted.");
            Write(next, () => Check(generation, () => true));
            records = next;
        }
        Notify();
    }

    /// <summary>Reapplies a just-deleted note during the undo grace, after which the generation has closed.</summary>
    internal void Restore(PageAnnotation annotation, int generation)
    {
        // The note keeps its stored ModifiedAt. A Clear since the delete changes the generation,
        // so undo then fails.
        var valid = Validate(annotation);
        lock (gate)
        {
            Check(generation, () => true);
            EnsureLoaded();
            if (records.Any(item => item.Id == valid.Id))
                throw new InvalidOperationException("This note has already been restored.");
            if (records.Count >= MaximumRecords)
                throw new InvalidOperationException("Page notes are full (2,000 notes). Delete a note before undoing.");
            var next = records.ToList();
            next.Add(valid);
            Write(next, () => Check(generation, () => true));
            records = next;
        }
        Notify();
    }

    internal void Clear()
    {
        // Incremented before waiting for the lock, so a save already inside Write fails its commit
        // check instead of writing over the cleared file.
        Interlocked.Increment(ref clearGeneration);
        lock (gate)
        {
            // The filter catches the read-failure exception from EnsureLoaded, which is thrown
            // only when readError is set.
            try { EnsureLoaded(); }
            catch (InvalidOperationException) when (readError is not null)
            {
                // A damaged file still belongs to the user until they explicitly clear it.
                ProfilePaths.AssertNoLinks(path);
                if (File.Exists(path))
                {
                    // The damaged bytes are copied to a new, uniquely named file, created with
                    // CreateNew and flushed to disk, before the empty document replaces them.
                    var preserved = ProfilePaths.FilePath("page-annotations-preserved-" +
                        Guid.NewGuid().ToString("N") + ".json");
                    using var source = new FileStream(
                        path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using var destination = new FileStream(
                        preserved, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    source.CopyTo(destination);
                    destination.Flush(true);
                }
            }
            // No generation check here, since Clear itself moved the generation; it also clears
            // the latched error.
            Write([], () => { });
            records = [];
            loaded = true;
            readError = null;
        }
        Notify();
    }

    internal static bool TryAddress(string? address, out string normalized)
    {
        normalized = "";
        if (!ResearchTrailStore.TryAddress(address, out var ordinary)) return false;
        // Rebuilds the address without its fragment, so addresses that differ only after '#' share
        // notes.
        normalized = new Uri(ordinary).GetComponents(
            UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host |
            UriComponents.Port | UriComponents.Path | UriComponents.Query,
            UriFormat.UriEscaped);
        return true;
    }

    private void Check(int generation, Func<bool> current)
    {
        // Fails when a Clear happened after the generation was captured, or when the caller's
        // condition is now false.
        if (generation != ClearGeneration || !current())
            throw new InvalidOperationException("The page or notes library changed. Your draft has been kept.");
    }

    internal static PageAnnotation Validate(PageAnnotation? item)
    {
        // Ids must be non-empty GUIDs in 32-digit form without hyphens, and timestamps must be
        // set. The address must already be normalized, author and published date must be null, and
        // quote, context and offset must stay within the stated bounds. The same instance is
        // returned.
        if (item is null || !Guid.TryParseExact(item.Id, "N", out var id) ||
            id == Guid.Empty || item.Source is null || item.Anchor is null ||
            !Guid.TryParseExact(item.Source.Id, "N", out var sourceId) ||
            sourceId == Guid.Empty ||
            item.ModifiedAt == default || item.Source.AccessedAt == default ||
            !TryAddress(item.Source.Address, out var normalized) ||
            !string.Equals(item.Source.Address, normalized, StringComparison.Ordinal) ||
            item.Source.Title is null || item.Source.Title.Length > 512 ||
            item.Source.Title.Any(char.IsControl) ||
            item.Source.Author is not null || item.Source.PublishedDate is not null ||
            string.IsNullOrWhiteSpace(item.Anchor.Exact) ||
            item.Anchor.Exact.Length > MaximumQuote ||
            item.Anchor.Prefix is null || item.Anchor.Prefix.Length > 64 ||
            item.Anchor.Suffix is null || item.Anchor.Suffix.Length > 64 ||
            item.Anchor.StartOffset is < 0 or > 2_000_000 || item.Note is null ||
            item.Note.Length > MaximumNote)
            throw new ArgumentException("Invalid page note. Quotes allow 4,000 characters and notes allow 8,000.");
        return item;
    }

    private void EnsureLoaded()
    {
        if (loaded)
        {
            // A latched failure is rethrown rather than retried, so Save, Delete and Restore never
            // write over a file that could not be read.
            if (readError is not null) throw new InvalidOperationException(
                "Page notes could not be read. Original bytes are preserved; repair the file or explicitly clear page notes in Settings.",
                readError);
            return;
        }
        try
        {
            ProfilePaths.AssertNoLinks(path);
            if (!File.Exists(path))
            {
                loaded = true;
                return;
            }
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Size is checked before allocating the buffer, and the extra ReadByte catches a file
            // that grew during the read.
            if (stream.Length > MaximumBytes) throw new InvalidDataException(
                "Page notes exceed 16 MiB.");
            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            if (stream.ReadByte() != -1) throw new InvalidDataException(
                "Page notes changed during reading.");
            var document = JsonSerializer.Deserialize<StoreDocument>(bytes, Json);
            // Only schema version 1 is accepted, and any invalid record or duplicate id rejects
            // the whole file.
            if (document is null || document.SchemaVersion != 1 ||
                document.Annotations is null || document.Annotations.Count > MaximumRecords)
                throw new InvalidDataException("Invalid page notes schema or record count.");
            var valid = document.Annotations.Select(Validate).ToList();
            if (valid.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != valid.Count)
                throw new InvalidDataException("Duplicate page note IDs.");
            records = valid;
            loaded = true;
        }
        catch (Exception exception) when (exception is IOException or JsonException or ArgumentException or UnauthorizedAccessException or OverflowException or InvalidDataException)
        {
            // records keeps its earlier contents and the error is latched. The wrapping
            // InvalidOperationException is what Clear catches.
            loaded = true;
            readError = exception;
            throw new InvalidOperationException("Page notes could not be read. Original bytes are preserved. " + exception.Message, exception);
        }
    }

    private void Write(List<PageAnnotation> next, Action beforeCommit)
    {
        // The size limit applies to the serialized bytes, so an oversized change throws before
        // anything touches the disk.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new StoreDocument(1, next), Json);
        if (bytes.Length > MaximumBytes)
            throw new InvalidOperationException("Page notes would exceed 16 MiB. Shorten or delete notes first.");
        ProfilePaths.AssertNoLinks(path);
        Directory.CreateDirectory(ProfilePaths.DataDirectory);
        var temporary = ProfilePaths.FilePath(
            ".page-annotations-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew with a random name never reuses a file, and Flush(true) puts the bytes on
            // disk before the commit.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            ProfilePaths.AssertNoLinks(path);
            // Runs after the temporary file is complete but before the real file changes, so a
            // failed check leaves the old file intact and the finally deletes the temporary one.
            // File.Replace needs an existing target, hence Move on the first write.
            beforeCommit();
            if (File.Exists(path))
                File.Replace(temporary, path, null);
            else
                File.Move(temporary, path);
        }
        finally { try { File.Delete(temporary); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }
    }

    private void Notify()
    {
        if (Changed is null) return;
        // Handlers run one by one, and failures are logged by type name only, so one failing
        // handler does not stop the rest.
        foreach (Action handler in Changed.GetInvocationList())
        {
            try { handler(); }
            catch (Exception exception) { CrashLog.Write("Page notes refresh failed", null, exception.GetType().Name); }
        }
    }

    /// <summary>
    /// MaxDepth bounds nesting when reading, and property names are stored in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        MaxDepth = 12
    };

    private sealed record StoreDocument(int SchemaVersion, List<PageAnnotation> Annotations);
}
