using System.IO;
using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>
/// A JSON array of records in one file of the profile's data directory, capped by record count and
/// by serialized size. Every read keeps only the records that pass the store's check.
/// </summary>
internal sealed class BoundedProfileStore<T>
{
    private readonly object gate = new();
    private readonly string fileName;
    private readonly int maxRecords;
    private readonly long maxBytes;
    private readonly Func<T, bool> valid;
    private int generation;

    internal BoundedProfileStore(string fileName, int maxRecords, long maxBytes, Func<T, bool> valid)
    {
        this.fileName = fileName;
        this.maxRecords = maxRecords;
        this.maxBytes = maxBytes;
        this.valid = valid;
    }

    /// <summary>
    /// Only Clear moves the generation. A write made against an older generation is refused, so a
    /// change read before a clear never brings cleared records back.
    /// </summary>
    internal int Generation => Volatile.Read(ref generation);

    /// <summary>
    /// A missing file reads as empty. An oversized or unparsable file throws InvalidDataException
    /// and is left as it is, because writers read before they write.
    /// </summary>
    internal T[] Read()
    {
        lock (gate)
        {
            var records = ProfileJson.Read<T?[]>(fileName, maxBytes) ?? [];
            return records.Where(record => record is not null && valid(record)).Select(record => record!).Take(maxRecords).ToArray();
        }
    }

    /// <summary>
    /// The whole set replaces the file in one move. authorized is asked last, just before the
    /// move, so a caller that stopped being current never commits.
    /// </summary>
    internal void Write(IEnumerable<T> records, int expectedGeneration, Func<bool>? authorized = null)
    {
        var list = records.ToArray();
        if (list.Length > maxRecords) throw new InvalidOperationException("This list is full. Remove an entry first.");
        if (list.Any(record => record is null || !valid(record))) throw new ArgumentException("A record is not valid for this list.");
        lock (gate)
        {
            if (expectedGeneration != Generation) throw new InvalidOperationException("This list was cleared. Reopen it and try again.");
            ProfileJson.Write(fileName, list, maxBytes, () =>
            {
                if (authorized is not null && !authorized()) throw new OperationCanceledException();
            });
        }
    }

    internal void Clear()
    {
        lock (gate)
        {
            Interlocked.Increment(ref generation);
            var path = ProfilePaths.FilePath(fileName);
            if (File.Exists(path)) File.Delete(path);
        }
    }
}

/// <summary>Size-capped JSON files in the profile's data directory, replaced atomically.</summary>
internal static class ProfileJson
{
    /// <summary>Null when the file does not exist.</summary>
    internal static T? Read<T>(string fileName, long maxBytes, JsonSerializerOptions? options = null)
    {
        var path = ProfilePaths.FilePath(fileName);
        if (!File.Exists(path)) return default;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maxBytes) throw new InvalidDataException(Path.GetFileName(path) + " is larger than its limit.");
        try { return JsonSerializer.Deserialize<T>(stream, options); }
        catch (JsonException exception) { throw new InvalidDataException(Path.GetFileName(path) + " is not valid. It was left unchanged.", exception); }
    }

    /// <summary>
    /// The bytes go to a unique side file first, so a failed write leaves the previous file whole.
    /// beforeCommit may throw to abandon the write.
    /// </summary>
    internal static void Write<T>(string fileName, T value, long maxBytes, Action? beforeCommit = null, JsonSerializerOptions? options = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, options);
        if (bytes.Length > maxBytes) throw new InvalidOperationException("This list is full. Remove an entry first.");
        var path = ProfilePaths.FilePath(fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = ProfilePaths.FilePath("." + Path.GetFileName(path) + "-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            beforeCommit?.Invoke();
            File.Move(temporary, path, true);
        }
        finally
        {
            try { File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
