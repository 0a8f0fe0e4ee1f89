using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrolix.Shell;

/// <summary>
/// One reminder or to-do item. DueUtc is null for a to-do without a date; a snooze moves the
/// alert without changing the due time. AlertedUtc records that the current alert was shown.
/// </summary>
internal sealed record ReminderItem(
    string Id,
    string Title,
    string Notes,
    DateTimeOffset? DueUtc,
    DateTimeOffset? SnoozedUntilUtc,
    bool Completed,
    DateTimeOffset ModifiedUtc,
    DateTimeOffset? AlertedUtc = null)
{
    /// <summary>When the alert fires: the snooze, else the due time.</summary>
    [JsonIgnore]
    public DateTimeOffset? EffectiveDueUtc => SnoozedUntilUtc ?? DueUtc;

    /// <summary>One line for the list, in local time.</summary>
    [JsonIgnore]
    public string Summary =>
        Completed ? "Completed"
        : SnoozedUntilUtc is { } snoozed ? "Snoozed until " + snoozed.ToLocalTime().ToString("ddd d MMM, HH:mm", CultureInfo.CurrentCulture)
        : DueUtc is { } due ? "Due " + due.ToLocalTime().ToString("ddd d MMM, HH:mm", CultureInfo.CurrentCulture)
        : "To do · no date";
}

/// <summary>
/// The profile's reminders in reminders.json, at most 500. Every change reads the file, changes
/// it and replaces it whole. A file that cannot be read is never repaired or overwritten: the
/// InvalidDataException reaches the caller and the original stays as it is.
/// </summary>
internal sealed class ReminderStore
{
    internal const int MaximumItems = 500;
    private const int MaximumBytes = 4 * 1024 * 1024;
    private readonly string path = ProfilePaths.FilePath("reminders.json");
    private readonly object gate = new();

    /// <summary>Raised after a change a person made, on the thread that made it.</summary>
    internal event Action? Changed;

    internal IReadOnlyList<ReminderItem> List()
    {
        lock (gate) return Read();
    }

    /// <summary>
    /// A null id adds an item. An existing item is replaced only while its ModifiedUtc still equals
    /// expectedModifiedUtc, so an edit never overwrites a change made elsewhere. A new due time
    /// clears the snooze and lets the alert fire again.
    /// </summary>
    internal ReminderItem Save(string? id, string title, string notes, DateTimeOffset? dueUtc,
        DateTimeOffset nowUtc, DateTimeOffset? expectedModifiedUtc)
    {
        title = title.Trim();
        notes = notes.Trim();
        if (title.Length is 0 or > 160) throw new ArgumentException("Give the reminder a title of up to 160 characters.");
        if (notes.Length > 4000) throw new ArgumentException("Notes are limited to 4,000 characters.");
        ReminderItem? saved = null;
        Change(items =>
        {
            if (id is null)
            {
                if (items.Count >= MaximumItems)
                    throw new InvalidOperationException($"The list holds {MaximumItems} reminders. Delete finished ones first.");
                saved = new ReminderItem(Guid.NewGuid().ToString("N"), title, notes, dueUtc, null, false, nowUtc);
                items.Add(saved);
                return;
            }
            var index = IndexOf(items, id);
            var current = items[index];
            if (current.ModifiedUtc != expectedModifiedUtc)
                throw new InvalidOperationException("This reminder changed in another window. Reload it, then save again.");
            var moved = current.DueUtc != dueUtc;
            saved = current with
            {
                Title = title, Notes = notes, DueUtc = dueUtc, ModifiedUtc = nowUtc,
                SnoozedUntilUtc = moved ? null : current.SnoozedUntilUtc,
                AlertedUtc = moved ? null : current.AlertedUtc,
            };
            items[index] = saved;
        });
        return saved!;
    }

    internal void SetCompleted(string id, bool completed) => Change(items =>
    {
        var index = IndexOf(items, id);
        items[index] = items[index] with { Completed = completed, ModifiedUtc = DateTimeOffset.UtcNow };
    });

    /// <summary>Moves the alert to untilUtc; it fires again then.</summary>
    internal void Snooze(string id, DateTimeOffset untilUtc) => Change(items =>
    {
        var index = IndexOf(items, id);
        items[index] = items[index] with { SnoozedUntilUtc = untilUtc, AlertedUtc = null, ModifiedUtc = DateTimeOffset.UtcNow };
    });

    internal void Delete(string id) => Change(items => items.RemoveAt(IndexOf(items, id)));

    /// <summary>
    /// Records that the alerts were shown. This is no edit: ModifiedUtc stays and Changed is not
    /// raised, so an open editor keeps its item.
    /// </summary>
    internal void MarkAlerted(IEnumerable<string> ids, DateTimeOffset atUtc)
    {
        var alerted = ids.ToHashSet(StringComparer.Ordinal);
        lock (gate)
        {
            var items = Read();
            Write(items.Select(item => alerted.Contains(item.Id) ? item with { AlertedUtc = atUtc } : item).ToList());
        }
    }

    private void Change(Action<List<ReminderItem>> change)
    {
        lock (gate)
        {
            var items = Read();
            change(items);
            Write(items);
        }
        Changed?.Invoke();
    }

    private static int IndexOf(List<ReminderItem> items, string id)
    {
        var index = items.FindIndex(item => item.Id == id);
        return index >= 0 ? index : throw new InvalidOperationException("This reminder no longer exists.");
    }

    private List<ReminderItem> Read()
    {
        ProfilePaths.AssertNoLinks(path);
        if (!File.Exists(path)) return [];
        if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("The reminder library is too large.");
        try
        {
            var items = JsonSerializer.Deserialize<List<ReminderItem>>(File.ReadAllBytes(path));
            if (items is null || items.Count > MaximumItems ||
                items.Any(item => item is null || item.Id is null || item.Title is null || item.Notes is null))
                throw new InvalidDataException("The reminder library could not be read.");
            return items;
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The reminder library could not be read.", error);
        }
    }

    /// <summary>Written beside the library, flushed, then moved over it in one step.</summary>
    private void Write(List<ReminderItem> items)
    {
        ProfilePaths.AssertNoLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, items);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

/// <summary>
/// Finds reminders whose alert time has come and raises Due once for each of them, including
/// ones missed while Lorrolix was closed. The owner calls Tick on its own timer.
/// </summary>
internal sealed class ReminderScheduler : IDisposable
{
    private readonly ReminderStore store;
    private bool disposed;

    internal event Action<IReadOnlyList<ReminderItem>>? Due;

    internal ReminderScheduler(ReminderStore store) => this.store = store;

    internal void Tick()
    {
        if (disposed) return;
        var now = DateTimeOffset.UtcNow;
        var due = store.List()
            .Where(item => !item.Completed && item.AlertedUtc is null && item.EffectiveDueUtc <= now)
            .ToArray();
        if (due.Length == 0) return;
        // Recorded first, so a failing handler cannot make the same alert fire on every tick.
        store.MarkAlerted(due.Select(item => item.Id), now);
        Due?.Invoke(due);
    }

    public void Dispose() => disposed = true;
}
