using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Lorrolix.Shell;
internal sealed record WatchTarget(string Selector, string Tag, string Before, string After); internal sealed record WatchRecord(string Id, SourceReference Source, QuoteAnchor Anchor, WatchTarget Target, string Baseline, int IntervalMinutes, bool Paused, DateTimeOffset? CheckedAt = null, WatchStatus Status = WatchStatus.NotChecked, string LatestText = "", string Detail = ""); internal sealed record WatchUndo(WatchRecord Record, int Position, int Generation);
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
    /// <summary>
    /// CRLF is folded to LF and the ends are trimmed, so text that differs only in line endings or
    /// outer whitespace gives the same 64-character hash.
    /// </summary>
    internal static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Replace("\r\n","\n").Trim())));
    /// <summary>
    /// The id must be a hyphenless GUID, and the interval must be exactly 15, 30 or 60 minutes.
    /// </summary>
    private static bool Valid(WatchRecord r) => Guid.TryParseExact(r.Id,"N",out _) && r.Source!=null && PageAnnotationStore.TryAddress(r.Source.Address,out _) && r.Source.Title.Length<=512 && r.Anchor!=null && r.Anchor.Exact.Length is > 0 and <=4000 && r.Target!=null && r.Target.Selector.Length is > 0 and <=1500 && r.Target.Tag.Length is > 0 and <=30 && r.Target.Before.Length <= 64 && r.Target.After.Length <= 64 && r.Baseline.Length is > 0 and <= 4000 && r.LatestText.Length <= 4000 && r.Detail.Length <= 512 && r.IntervalMinutes is 15 or 30 or 60 && Enum.IsDefined(r.Status);
}
