/*
 * Records which running processes belong to a named profile by writing a small JSON marker per
 * process id, holding the current profile id and the process start time in UTC ticks. The
 * constructor writes the marker for the current process, IsNamedProfile checks any process against
 * its marker, and Dispose deletes the current one; all three use the path that PathFor builds from
 * the pid.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Lorrolix.Shell;

/*
ProfileProcessRegistry keeps one tiny lifetime marker next to each browser
process. The process id alone is not enough because Windows can reuse pids;
the profile id plus the exact start time makes each marker both current and
tied to a named profile.
*/
internal sealed class ProfileProcessRegistry : IDisposable
{
    private readonly string path;

    internal ProfileProcessRegistry()
    {
        using Process process = Process.GetCurrentProcess();
        path = PathFor(process.Id);
        ProfilePaths.AssertNoLinks(path);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new Registration(
            ProfilePaths.CurrentId,
            process.StartTime.ToUniversalTime().Ticks)));
    }

    internal static bool IsNamedProfile(Process process)
    {
        try
        {
            string path = PathFor(process.Id);
            ProfilePaths.AssertNoLinks(path);
            // A missing marker, or one over 1024 bytes, counts as not named, and the file is never
            // read.
            if (!File.Exists(path) || new FileInfo(path).Length > 1024)
            {
                return false;
            }

            Registration? registration = JsonSerializer.Deserialize<Registration>(
                File.ReadAllText(path));
            // The profile id must parse as a non-empty 32-digit guid, and the start ticks must
            // match exactly, so a marker left by an earlier process with the same pid is rejected.
            return registration is not null &&
                Guid.TryParseExact(registration.ProfileId, "N", out Guid profileGuid) &&
                profileGuid != Guid.Empty &&
                registration.StartedUtcTicks == process.StartTime.ToUniversalTime().Ticks;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
            JsonException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Expected failures from file access, JSON parsing or reading the process start time
            // give false instead of throwing.
            return false;
        }
    }

    private static string PathFor(int pid)
    {
        return Path.Combine(
            ProfilePaths.LorrolixDirectory,
            "Profiles",
            "Running",
            pid + ".json");
    }

    public void Dispose()
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed delete is only logged, so Dispose never throws for these exceptions.
            CrashLog.Write("Profile process marker cleanup failed", ex);
        }
    }

    private sealed record Registration(string ProfileId, long StartedUtcTicks);
}
