using System.IO;
using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>
/// Versions whose "what's new" was shown in this profile. AcknowledgedThrough marks every version
/// up to it as seen, including ones skipped by updating across several releases.
/// </summary>
internal sealed record ReleaseAnnouncementRecord(int SchemaVersion, string[] Seen, string? AcknowledgedThrough);

/// <summary>The profile's release-announcements.json, replaced whole on every write.</summary>
internal sealed class ReleaseAnnouncementStore
{
    private const int MaximumBytes = 64 * 1024;
    private readonly string path;
    private readonly Action<string> assertNoLinks;

    internal ReleaseAnnouncementStore(string path, Action<string> assertNoLinks)
    {
        this.path = path;
        this.assertNoLinks = assertNoLinks;
    }

    /// <summary>A missing file is an empty record; a damaged one throws.</summary>
    internal ReleaseAnnouncementRecord Read()
    {
        assertNoLinks(path);
        if (!File.Exists(path)) return new(1, [], null);
        if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("The release announcement record is too large.");
        var record = JsonSerializer.Deserialize<ReleaseAnnouncementRecord>(File.ReadAllBytes(path));
        return record is { SchemaVersion: 1, Seen: not null } ? record
            : throw new InvalidDataException("The release announcement record could not be read.");
    }

    internal void Write(ReleaseAnnouncementRecord record)
    {
        assertNoLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(record));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

/// <summary>
/// Shows a version's announcement at most once per profile, one presentation at a time, and
/// never in private browsing.
/// </summary>
internal sealed class ReleaseAnnouncementTracker
{
    private readonly ReleaseAnnouncementStore store;
    private string? presenting;

    internal ReleaseAnnouncementTracker(ReleaseAnnouncementStore store) => this.store = store;

    internal bool HasSeen(string version)
    {
        var record = store.Read();
        return record.Seen.Contains(version, StringComparer.Ordinal) ||
            record.AcknowledgedThrough is { } through && Version.Parse(version) <= Version.Parse(through);
    }

    /// <summary>False while another presentation runs, or when any gate refuses.</summary>
    internal bool TryBegin(string version, bool isPrivate, bool canPresent, bool ownerCanOffer)
    {
        if (presenting is not null || isPrivate || !canPresent || !ownerCanOffer || HasSeen(version)) return false;
        presenting = version;
        return true;
    }

    /// <summary>
    /// Records the version as seen; with acknowledgeSkippedHistory, every earlier version counts as
    /// seen too. The newest 50 versions are kept.
    /// </summary>
    internal void RecordPresented(string version, bool acknowledgeSkippedHistory)
    {
        var record = store.Read();
        var through = acknowledgeSkippedHistory &&
            (record.AcknowledgedThrough is null || Version.Parse(version) > Version.Parse(record.AcknowledgedThrough))
            ? version : record.AcknowledgedThrough;
        store.Write(record with
        {
            Seen = [.. record.Seen.Where(seen => seen != version).Append(version).TakeLast(50)],
            AcknowledgedThrough = through,
        });
    }

    internal void EndPresentation() => presenting = null;
}
