/*
 * Stores whether the shell window is full-screen as one boolean in a small JSON file in the
 * profile. Loading returns false for a missing, oversized or unreadable file. Saving is serialized
 * by a lock and skips the disk when this process last wrote the same value and the file still
 * exists. Write failures are logged, not thrown.
 */
using System.IO;
using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>
/// Persists the compact one-bit shell layout state (windowed or full-screen).
/// </summary>
internal static class WindowStateStore
{
    /// <summary>
    /// The camelCase policy means the record is read and written under the property name
    /// "fullscreen".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private static readonly object Gate = new();
    /// <summary>
    /// This stays null until a save succeeds, so the first save in a process always writes.
    /// </summary>
    private static bool? lastWritten;

    internal static string Path => ProfilePaths.FilePath("window-state.json");

    internal static bool LoadFullscreen() => LoadFullscreen(Path);

    internal static bool LoadFullscreen(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // A file over 4,096 bytes is treated as windowed without being read.
            if (!file.Exists || file.Length > 4 * 1024)
            {
                return false;
            }

            ProfilePaths.AssertNoLinks(path);
            // The "is true" check turns a JSON null document into false.
            return JsonSerializer.Deserialize<Document>(File.ReadAllBytes(path), Json)?.Fullscreen is true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // A damaged or absent layout file never prevents startup.
            return false;
        }
    }

    internal static void SaveFullscreen(bool fullscreen) => SaveFullscreen(Path, fullscreen);

    internal static void SaveFullscreen(string path, bool fullscreen)
    {
        lock (Gate)
        {
            // Because of the File.Exists check, a deleted file is written again even when the
            // value has not changed.
            if (lastWritten == fullscreen && File.Exists(path))
            {
                return;
            }

            try
            {
                var content = JsonSerializer.SerializeToUtf8Bytes(new Document(fullscreen), Json);
                HomeShortcutStore.AtomicWrite(path, content);
                // This is set only after the write succeeds, so a failed write is tried again on
                // the next call.
                lastWritten = fullscreen;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                CrashLog.Write("Window state not saved", null, exception.GetType().Name);
            }
        }
    }

    private sealed record Document(bool Fullscreen);
}
