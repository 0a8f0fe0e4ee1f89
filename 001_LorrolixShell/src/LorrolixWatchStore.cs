using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Lorrolix.Shell;
internal sealed record WatchTarget(string Selector, string Tag, string Before, string After); internal sealed record WatchRecord(string Id, SourceReference Source, QuoteAnchor Anchor, WatchTarget Target, string Baseline, int IntervalMinutes, bool Paused, DateTimeOffset? CheckedAt = null, WatchStatus Status = WatchStatus.NotChecked, string LatestText = "", string Detail = "")
{
    /// <summary>The name shown in the Watch library.</summary>
    public string Name { get; init; } = "";
    /// <summary>The changed text of the last check, waiting to be reviewed and accepted.</summary>
    public string? Candidate { get; init; }
    /// <summary>Earlier accepted baselines, newest first.</summary>
    public IReadOnlyList<string> History { get; init; } = [];
    /// <summary>Bumped by every change of this watch, so an edit made against an older copy is refused.</summary>
    public int Generation { get; init; }
    /// <summary>The hash of the baseline a review was made against.</summary>
    [JsonIgnore] public string Hash => LorrolixWatchStore.Hash(Baseline);
    /// <summary>Value equality as for any record, with the history compared entry by entry.</summary>
    public bool Equals(WatchRecord? other) => other is not null && Id == other.Id && Source == other.Source && Anchor == other.Anchor
        && Target == other.Target && Baseline == other.Baseline && IntervalMinutes == other.IntervalMinutes && Paused == other.Paused
        && CheckedAt == other.CheckedAt && Status == other.Status && LatestText == other.LatestText && Detail == other.Detail && Name == other.Name
        && Candidate == other.Candidate && Generation == other.Generation && History.SequenceEqual(other.History);
    public override int GetHashCode() => HashCode.Combine(Id, Baseline, Generation);
}
/// <summary>What the capture script reports for a selected region: its text and how to find it again.</summary>
internal sealed record WatchCapture(string Text, WatchTarget Target);
internal sealed record WatchUndo(WatchRecord Record, int Position, int Generation);
internal sealed class LorrolixWatchStore {
    /// <summary>
    /// The store holds at most MaximumWatches records and at most 2,097,152 bytes, and it checks
    /// each record with Valid.
    /// </summary>
    private readonly object gate = new(); private readonly BoundedProfileStore<WatchRecord> store = new("watches.json", MaximumWatches,2_097_152,Valid);
    private int checking;
    internal const int MaximumWatches = 20;
    internal int Generation => store.Generation;
    internal bool IsChecking => Volatile.Read(ref checking)!=0;
    /// <summary>
    /// Only one caller gets true from TryBeginCheck until EndCheck runs, so checks never overlap.
    /// </summary>
    internal bool TryBeginCheck()=>Interlocked.CompareExchange(ref checking,1,0)==0; internal void EndCheck()=>Interlocked.Exchange(ref checking,0); internal event Action<WatchRecord>? Changed; internal event Action? ScheduleChanged;
    internal WatchRecord[] List() => store.Read();
    /// <summary>
    /// Records compare by value, so any field edited since the caller read expected rejects the
    /// save. ScheduleChanged is raised after the lock is released.
    /// </summary>
    internal void Save(WatchRecord record, int generation, bool create = false, WatchRecord? expected = null, Func<bool>? authorized = null) { lock(gate){ var old=List(); if(expected!=null&&old.SingleOrDefault(r=>r.Id==expected.Id)!=expected) throw new InvalidOperationException("Watch changed. Reload before accepting its text."); if(create&&old.Any(r=>r.Id==record.Id)) throw new InvalidOperationException("Watch already exists."); if(!create&&old.All(r=>r.Id!=record.Id)) throw new InvalidOperationException("Watch was removed."); store.Write(old.Where(r=>r.Id!=record.Id).Append(record),generation,authorized);} ScheduleChanged?.Invoke();}
    /// <summary>
    /// A pause, edit or removal during a check makes the stored record differ from original, so the
    /// result is dropped rather than overwriting it. Changed fires only when the status moves into
    /// Changed, not on every check that stays Changed.
    /// </summary>
    internal void Complete(WatchRecord original, WatchStatus status, string text, string detail, int generation, Func<bool> current) { WatchRecord next; lock(gate){ var old=List(); if(old.SingleOrDefault(r=>r.Id==original.Id)!=original) throw new OperationCanceledException("Watch changed during check."); next=original with{CheckedAt=DateTimeOffset.UtcNow,Status=status,LatestText=text,Detail=detail}; store.Write(old.Select(r=>r.Id==next.Id?next:r),generation,current);} if(status==WatchStatus.Changed&&original.Status!=WatchStatus.Changed) Changed?.Invoke(next);} internal void Remove(string id) { lock(gate){ int g=Generation; store.Write(List().Where(r=>r.Id!=id),g);} ScheduleChanged?.Invoke(); }
    /// <summary>
    /// The undo keeps the old index and generation. An unknown id returns null and writes nothing.
    /// </summary>
    internal WatchUndo? RemoveWithUndo(string id) { WatchUndo undo; lock(gate){ int g=Generation; var old=List(); int at=Array.FindIndex(old,r=>r.Id==id); if(at<0) return null; store.Write(old.Where(r=>r.Id!=id),g); undo=new WatchUndo(old[at],at,g);} ScheduleChanged?.Invoke(); return undo; }
    /// <summary>
    /// The position is clamped because the list may have shrunk. For example, a watch removed at
    /// index 5 from a list now holding 3 is inserted at index 3.
    /// </summary>
    internal void Restore(WatchUndo undo) { lock(gate){ if(undo.Generation!=Generation) throw new InvalidOperationException("Watches were cleared, so this removal can no longer be undone."); var old=List().ToList(); if(old.Any(r=>r.Id==undo.Record.Id)) throw new InvalidOperationException("This watch has already been restored."); if(old.Count>=MaximumWatches) throw new InvalidOperationException("The Watch library is full. Remove another watch before undoing."); old.Insert(Math.Clamp(undo.Position,0,old.Count),undo.Record); store.Write(old,undo.Generation);} ScheduleChanged?.Invoke(); }
    /// <summary>
    /// Save takes gate again, which works because the lock is re-entrant. Single throws if the id
    /// is gone.
    /// </summary>
    internal void SetPaused(string id, bool paused) { lock(gate){ int g=Generation; var r=List().Single(x=>x.Id==id); Save(r with{Paused=paused},g);}}
    internal void Clear(){ store.Clear(); ScheduleChanged?.Invoke(); }
    internal const int MaxNameLength = 80;
    private const int MaxHistory = 10;
    private WatchUndo? retained;

    /// <summary>
    /// A new watch on the selected region of page, named after the first line of the selection.
    /// The captured text is the baseline.
    /// </summary>
    internal WatchRecord Create(PageIdentity page, WatchTarget target, string selection, int interval, string text)
    {
        if (!PageAnnotationStore.TryAddress(page.Address, out var address)) throw new InvalidOperationException("Only ordinary web pages can be watched.");
        var host = new Uri(address).Host;
        var line = new string(selection.Trim().Split('\n')[0].Where(c => !char.IsControl(c)).ToArray()).Trim();
        var record = new WatchRecord(Guid.NewGuid().ToString("N"), new SourceReference(Guid.NewGuid().ToString("N"), address, host, DateTimeOffset.UtcNow),
            new QuoteAnchor(selection, "", "", null), target, text, interval, false) { Name = line.Length == 0 ? host : line[..Math.Min(line.Length, MaxNameLength)] };
        Save(record, Generation, create: true);
        return record;
    }

    internal WatchRecord Get(string id) => List().SingleOrDefault(r => r.Id == id) ?? throw new InvalidOperationException("Watch was removed.");

    /// <summary>
    /// Records a check. The baseline never changes here: changed text waits as the candidate until
    /// it is reviewed, and a paused watch stays paused. text is null or empty when nothing was read.
    /// </summary>
    internal void Finish(string id, WatchStatus status, string? text, string detail, int generation)
    {
        WatchRecord old, next;
        lock (gate)
        {
            var list = List();
            old = list.SingleOrDefault(r => r.Id == id) ?? throw new InvalidOperationException("Watch was removed.");
            next = old with { CheckedAt = DateTimeOffset.UtcNow, Status = old.Paused ? WatchStatus.Paused : status, Detail = detail,
                LatestText = text is { Length: > 0 } ? text : old.LatestText, Candidate = status == WatchStatus.Changed ? text : null, Generation = old.Generation + 1 };
            store.Write(list.Select(r => r.Id == id ? next : r), generation);
        }
        if (next.Status == WatchStatus.Changed && old.Status != WatchStatus.Changed) Changed?.Invoke(next);
    }

    /// <summary>A new address is read afresh at the next check and drops any waiting candidate.</summary>
    internal void ChangeSettings(string id, string name, string address, int interval, int generation)
    {
        name = name.Trim();
        if (name.Length is 0 or > MaxNameLength || name.Any(char.IsControl)) throw new ArgumentException($"Use a watch name of 1 to {MaxNameLength} characters.");
        if (!PageAnnotationStore.TryAddress(address.Trim(), out var normalized)) throw new ArgumentException("Enter the address of an ordinary web page.");
        if (interval is not (15 or 30 or 60)) throw new ArgumentException("Choose a check interval of 15, 30 or 60 minutes.");
        Change(id, generation, r => r.Source.Address == normalized ? r with { Name = name, IntervalMinutes = interval }
            : r with { Name = name, IntervalMinutes = interval, Source = r.Source with { Address = normalized }, CheckedAt = null, Candidate = null,
                Status = r.Paused ? WatchStatus.Paused : WatchStatus.NotChecked, Detail = "The address changed. The next check reads the new page." });
    }

    /// <summary>
    /// Makes the reviewed candidate the baseline, refused unless the watch still shows that
    /// candidate against the baseline hash it was reviewed with. The old baseline goes to history.
    /// </summary>
    internal void AcceptBaseline(string id, string candidate, string hash, int generation) =>
        Change(id, generation, r => r.Status != WatchStatus.Changed || r.Candidate != candidate || r.Hash != hash
            ? throw new InvalidOperationException("That watch changed. Select it again before accepting.")
            : r with { Baseline = candidate, LatestText = candidate, History = [r.Baseline, .. r.History.Take(MaxHistory - 1)], Candidate = null,
                Status = WatchStatus.Unchanged, Detail = "The reviewed text is the baseline." });

    /// <summary>Makes an earlier accepted text the baseline again, as long as the history shown is still the stored one.</summary>
    internal void RestoreBaseline(string id, string text, IReadOnlyList<string> history, int generation) =>
        Change(id, generation, r => !r.History.SequenceEqual(history) || !r.History.Contains(text)
            ? throw new InvalidOperationException("The history changed. Select the watch again.")
            : r with { Baseline = text, History = [r.Baseline, .. r.History.Where(item => item != text).Take(MaxHistory - 1)], Candidate = null,
                CheckedAt = null, Status = r.Paused ? WatchStatus.Paused : WatchStatus.NotChecked, Detail = "An earlier accepted text is the baseline again." });

    internal void Pause(string id) => Change(id, null, r => r with { Paused = true, Status = WatchStatus.Paused });

    /// <summary>A resumed watch is due at once.</summary>
    internal void Resume(string id) => Change(id, null, r => r with { Paused = false, Status = WatchStatus.NotChecked, CheckedAt = null });

    /// <summary>Removes a watch but keeps it, so DiscardRetainedControls(true) can put it back.</summary>
    internal WatchRecord? RemoveRetained(string id) { var undo = RemoveWithUndo(id); lock (gate) retained = undo; return undo?.Record; }

    /// <summary>Undo puts the retained watch back where it was; otherwise it is let go.</summary>
    internal void DiscardRetainedControls(bool undo)
    {
        WatchUndo? kept;
        lock (gate) { kept = retained; retained = null; }
        if (undo && kept is not null) Restore(kept);
    }

    /// <summary>
    /// Adds the watches of an encrypted profile backup (see ProfileBackupFile) that are not here
    /// yet, paused and unchecked, as far as the library has room.
    /// </summary>
    internal void ImportBackup(string file, string passphrase, CancellationToken cancellation)
    {
        var entries = ProfileBackupFile.Read(file, passphrase);
        cancellation.ThrowIfCancellationRequested();
        if (!entries.TryGetValue("watches.json", out var json)) throw new InvalidDataException("This backup holds no watches.");
        var incoming = (JsonSerializer.Deserialize<WatchRecord?[]>(json) ?? []).Where(r => r is not null && Valid(r)).Select(r => r!);
        lock (gate)
        {
            int g = Generation; var list = List().ToList();
            foreach (var record in incoming)
                if (list.Count < MaximumWatches && list.All(r => r.Id != record.Id))
                    list.Add(record with { Paused = true, Status = WatchStatus.Paused, CheckedAt = null, Candidate = null, Generation = 0 });
            cancellation.ThrowIfCancellationRequested();
            store.Write(list, g);
        }
        ScheduleChanged?.Invoke();
    }

    /// <summary>Writes one watch, refusing an edit made against an older copy of it when a generation is given.</summary>
    private void Change(string id, int? generation, Func<WatchRecord, WatchRecord> change)
    {
        lock (gate)
        {
            int g = Generation; var list = List();
            var old = list.SingleOrDefault(r => r.Id == id) ?? throw new InvalidOperationException("Watch was removed.");
            if (generation is { } expected && expected != old.Generation) throw new InvalidOperationException("That watch changed. Select it again.");
            var next = change(old) with { Generation = old.Generation + 1 };
            store.Write(list.Select(r => r.Id == id ? next : r), g);
        }
        ScheduleChanged?.Invoke();
    }
    /// <summary>
    /// CRLF is folded to LF and the ends are trimmed, so text that differs only in line endings or
    /// outer whitespace gives the same 64-character hash.
    /// </summary>
    internal static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Replace("\r\n","\n").Trim())));
    /// <summary>
    /// The id must be a hyphenless GUID, and the interval must be exactly 15, 30 or 60 minutes.
    /// </summary>
    private static bool Valid(WatchRecord r) => Guid.TryParseExact(r.Id,"N",out _) && r.Source!=null && PageAnnotationStore.TryAddress(r.Source.Address,out _) && r.Source.Title.Length<=512 && r.Anchor!=null && r.Anchor.Exact.Length is > 0 and <=4000 && r.Target!=null && r.Target.Selector.Length is > 0 and <=1500 && r.Target.Tag.Length is > 0 and <=30 && r.Target.Before.Length <= 64 && r.Target.After.Length <= 64 && r.Baseline.Length is > 0 and <= 4000 && r.LatestText.Length <= 4000 && r.Detail.Length <= 512 && r.IntervalMinutes is 15 or 30 or 60 && Enum.IsDefined(r.Status) && r.Name.Length <= MaxNameLength && r.Candidate?.Length is null or <= 4000 && r.History is { Count: <= MaxHistory } && r.History.All(h => h is { Length: > 0 and <= 4000 });
}
