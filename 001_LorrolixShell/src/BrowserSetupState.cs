/*
 * Decides whether first-run setup is offered for a profile directory, and records when setup is
 * finished or skipped. CaptureEligibility evaluates ShouldOffer once per process. If the profile
 * is eligible, it writes a pending file so that the profile stays eligible after an exit before
 * Complete runs. Complete writes the marker JSON, deletes the pending file and clears IsEligible,
 * so later checks see the marker and return false.
 */
using System.IO;

namespace Lorrolix.Shell;

/// <summary>User-owned profile completion marker. It lives inside the profile root, beside the
/// user's existing ShellUserData files.</summary>
internal static class BrowserSetupState
{
    internal const string MarkerName = "setup-complete-v1.json";
    internal const string PendingName = "setup-pending-v1";

    internal static bool IsEligible { get; private set; }

    private static bool captured;

    internal static void CaptureEligibility(string directory)
    {
        // Only the first call counts: later calls, even for another directory, keep the first
        // result.
        if (captured) return;
        captured = true;
        IsEligible = ShouldOffer(directory);
        // A brand-new profile is offered setup once. The pending file is not personal data or a
        // choice; it preserves eligibility if the app exits before the completion marker is written.
        if (IsEligible) PreserveEligibility(directory);
    }

    internal static bool ShouldOffer(string directory)
    {
        try
        {
            ProfileBackupArchive.AssertNoLinks(directory);
            var marker = Path.Combine(directory, MarkerName);
            var pending = Path.Combine(directory, PendingName);
            ProfileBackupArchive.AssertNoLinks(marker); ProfileBackupArchive.AssertNoLinks(pending);
            if (File.Exists(marker)) return false;
            // This branch is what keeps a profile eligible once PreserveEligibility has written
            // the pending file, because the directory is no longer empty. A pending file of any
            // other length or content falls through to the emptiness test.
            if (File.Exists(pending) && new FileInfo(pending).Length == 1
                && File.ReadAllText(pending) == "1") return true;
            return !Directory.Exists(directory) || !Directory.EnumerateFileSystemEntries(directory).Any();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // I/O and access errors mean no offer, never an exception to the caller.
            return false;
        }
    }

    internal static void PreserveEligibility(string directory)
    {
        // Writes the pending file only when an offer is still due, so a completed or already
        // populated profile never gains one.
        if (!ShouldOffer(directory)) return;
        var pending = Path.Combine(directory, PendingName);
        ProfileBackupArchive.AssertNoLinks(pending);
        Directory.CreateDirectory(directory);
        File.WriteAllText(pending, "1");
    }

    internal static void Complete(string directory, bool skipped)
    {
        var path = Path.Combine(directory, MarkerName);
        ProfileBackupArchive.AssertNoLinks(path);
        Directory.CreateDirectory(directory);
        File.WriteAllText(path, skipped
            ? "{\"schemaVersion\":1,\"skipped\":true}" : "{\"schemaVersion\":1,\"skipped\":false}");
        var pending = Path.Combine(directory, PendingName);
        ProfileBackupArchive.AssertNoLinks(pending);
        if (File.Exists(pending)) File.Delete(pending);
        IsEligible = false;
    }
}
