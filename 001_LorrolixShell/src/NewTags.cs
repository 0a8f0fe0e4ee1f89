using System.IO;

namespace Lorrolix.Shell;

/// <summary>Labels features as new until someone actually opens them, so the mark always earns a click rather than aging out on a calendar.</summary>
internal static class NewTags
{
    /// <summary>The features this release introduces, and the only marks any surface is allowed to show.</summary>
    internal static readonly string[] Ids = ["look", "hunting", "log"];

    /// <summary>Scoped to the release number so every release is new again, whatever its name.</summary>
    private static string Key(string id) => ReleaseInfo.Number + "/" + id;

    /// <summary>
    /// Ids outside the current release list are never new, so an outdated caller cannot bring back
    /// an old mark.
    /// </summary>
    internal static bool IsNew(SettingsStore settings, string id) =>
        Ids.Contains(id) && !settings.Current.SeenNew.Contains(Key(id));

    internal static string[] Unseen(SettingsStore settings) =>
        Ids.Where(id => IsNew(settings, id)).ToArray();

    internal static void MarkSeen(SettingsStore settings, string id)
    {
        // Seen or unknown ids cause no write. A failed save is logged and swallowed, so the mark
        // stays and the save is retried on the next open.
        if (!IsNew(settings, id)) return;
        try { settings.Update("seenNew", Key(id)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            CrashLog.Write("New tag could not be saved", exception, null);
        }
    }
}
