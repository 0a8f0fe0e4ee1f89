/*
 * Stores bookmarks, bookmark folder names and free-text notes as files in the profile data
 * directory. Readers treat a missing, unreadable or malformed file as empty and clean up what they
 * return. Bookmark and folder writes go through a temporary file that replaces the target only
 * once fully flushed, while notes are written in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrolix.Shell;

/// <summary>A browser bookmark persisted as structured metadata in the per-user profile.</summary>
public sealed record BookmarkEntry(string Title, string Address, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Folder = null);

/// <summary>Durable but retryable per-user bookmark files.</summary>
internal static class ShellUserData
{
    private static string DirectoryPath => ProfilePaths.DataDirectory;

    public static List<BookmarkEntry> ReadBookmarks()
    {
        try
        {
            var path = Path.Combine(DirectoryPath, "bookmarks.json");
            // A missing file and a JSON null both yield an empty list; the filter then drops null
            // entries and any address that is not an absolute http or https URI.
            var entries = File.Exists(path) ? JsonSerializer.Deserialize<List<BookmarkEntry>>(File.ReadAllText(path)) ?? [] : [];
            return entries
                .Where(entry => entry is not null
                    && Uri.TryCreate(entry.Address, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                .Select(entry => new BookmarkEntry(
                    string.IsNullOrWhiteSpace(entry.Title) ? entry.Address : entry.Title,
                    entry.Address,
                    string.IsNullOrWhiteSpace(entry.Folder) ? null : entry.Folder.Trim()))
                .ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Exceptions are caught only on reads, so a damaged file shows as no bookmarks, while
            // WriteJson lets serialization and move failures reach the caller.
            return [];
        }
    }

    public static void WriteBookmarks(IEnumerable<BookmarkEntry> entries) => WriteJson("bookmarks.json", entries);

    /// <summary>Reads browser-owned bookmark folder memory (including empty folders).</summary>
    public static List<string> ReadBookmarkFolders()
    {
        try
        {
            var path = Path.Combine(DirectoryPath, "bookmark-folders.json");
            var folders = File.Exists(path) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? [] : [];
            // Trims, drops blanks and removes case-insensitive duplicates, keeping the first
            // spelling; for example [" Work", "work ", ""] gives ["Work"].
            return folders.Where(folder => !string.IsNullOrWhiteSpace(folder)).Select(folder => folder.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    public static void WriteBookmarkFolders(IEnumerable<string> folders) => WriteJson("bookmark-folders.json", folders);

    private static void WriteJson<T>(string filename, T value)
    {
        Directory.CreateDirectory(DirectoryPath);
        string path = Path.Combine(DirectoryPath, filename),
            temporary = Path.Combine(DirectoryPath, ".bookmarks-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew on a GUID-named file in the same directory never overwrites an existing
            // file, and Flush(true) pushes the data to disk before the move replaces the target.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this delete only
            // removes leftovers when serialization or the move failed.
            try { File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    public static string ReadNotes()
    {
        try
        {
            var path = Path.Combine(DirectoryPath, "notes.txt");
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    public static void WriteNotes(string notes)
    {
        Directory.CreateDirectory(DirectoryPath);
        File.WriteAllText(Path.Combine(DirectoryPath, "notes.txt"), notes);
    }
}
