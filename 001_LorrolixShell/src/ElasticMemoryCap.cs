using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lorrolix.Shell;

/// <summary>
/// Caps the working sets of page renderers while Lorrolix is idle.
/// Page renderers get the configured hard cap; quiet renderers other than the
/// one with the most private bytes get a 16 MB cap instead. Helpers that are
/// neither page nor GPU processes are trimmed once when capping starts. The
/// next input by a Lorrolix window, or a page load, lifts all caps again.
/// </summary>
internal sealed class ElasticMemoryCap : IDisposable
{
    /// <summary>
    /// Idle is what the user is doing, not whether frames are arriving:
    /// 2 seconds without input counts as idle.
    /// </summary>
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(2);

    /// <summary>Sweep interval while media is playing.</summary>
    private static readonly TimeSpan Recheck = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Idle waits before each purge offer: the first counts from the last input,
    /// every later one from the previous purge. The last entry repeats.
    /// </summary>
    private static readonly TimeSpan[] PurgeDelays =
    [
        TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(60),
    ];

    /// <summary>
    /// A load that settled since the last purge brings the next purge forward
    /// to this long after it settled.
    /// </summary>
    private static readonly TimeSpan PurgeAfterLoad = TimeSpan.FromSeconds(5);
    private static readonly bool Trace =
        Environment.GetEnvironmentVariable("LORROLIX_PURGE_TRACE") == "1";

    /// <summary>The cap stays off this long after a load settles.</summary>
    private static readonly TimeSpan LoadQuiet = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LoadGiveUp = TimeSpan.FromSeconds(20);

    /// <summary>
    /// While media plays, a page above BusyCoreFraction of a core is uncapped.
    /// A page below QuietCoreFraction that is not the largest gets QuietCapBytes.
    /// </summary>
    private const double BusyCoreFraction = 0.03;
    private const double QuietCoreFraction = 0.003;
    private const ulong QuietCapBytes = 16UL * 1024 * 1024;

    /// <summary>Longest wait between ticks, and between sweeps while idle.</summary>
    private static readonly TimeSpan LongSweep = TimeSpan.FromSeconds(60);

    private readonly ulong capBytes;
    private readonly int ownProcessId = Environment.ProcessId;
    private readonly Dictionary<int, Helper> helpers = [];
    private readonly Timer timer;
    private readonly object gate = new();
    private long lastInputSeen = Stopwatch.GetTimestamp();
    private uint lastInputTick;
    private long lastSweep;
    private TimeSpan nextSweep = TimeSpan.Zero;
    private bool capped;
    private bool disposed;
    private int purgesThisIdle;
    private bool trimPending;
    private readonly bool purgeEnabled = !string.Equals(
        Environment.GetEnvironmentVariable("LORROLIX_IDLE_PURGE"), "off",
        StringComparison.OrdinalIgnoreCase);
    private readonly bool trimEnabled = !string.Equals(
        Environment.GetEnvironmentVariable("LORROLIX_IDLE_TRIM"), "off",
        StringComparison.OrdinalIgnoreCase);
    private long lastPurge;
    private long purgeBaselineBytes;
    private long dueAt = long.MaxValue;

    /// <summary>
    /// Raised while idle, once each purge delay has passed; null disables
    /// the purge.
    /// </summary>
    internal static Action? PurgeRequested;

    /// <summary>Ticks at PageSettled, or 0 while no load has completed yet.</summary>
    private static long pageSettledAt;

    /// <summary>Nonzero while a load is in flight: the cap stays off for it.</summary>
    private static int pageLoading;
    private static long pageLoadingSince;
    private static ElasticMemoryCap? current;

    /// <summary>
    /// The active tab signals that its load settled; capping may resume once
    /// LoadQuiet has passed.
    /// </summary>
    internal static void PageSettled()
    {
        Interlocked.Exchange(ref pageLoading, 0);
        Interlocked.Exchange(ref pageSettledAt, Stopwatch.GetTimestamp());
        var instance = current;
        if (instance is not null)
        {
            // Zero makes the sweep run on the first tick after the hold.
            instance.nextSweep = TimeSpan.Zero;
            // The extra 50 ms makes the tick land after LoadQuiet has ended.
            instance.Schedule(LoadQuiet + TimeSpan.FromMilliseconds(50));
        }
    }

    /// <summary>
    /// A restored window counts as input: the caps are lifted and the idle
    /// interval starts over.
    /// </summary>
    internal static void WindowRestoring()
    {
        var instance = current;
        if (instance is null)
        {
            return;
        }
        lock (instance.gate)
        {
            if (!instance.disposed)
            {
                instance.MarkInput(Stopwatch.GetTimestamp());
            }
        }
        instance.Schedule(IdleDelay);
    }

    /// <summary>The active tab declares a navigation in flight.</summary>
    internal static void PageLoading()
    {
        // The timestamp is written before the flag, so a reader that sees the flag at 1 also sees
        // this load's start time.
        Interlocked.Exchange(ref pageLoadingSince, Stopwatch.GetTimestamp());
        Interlocked.Exchange(ref pageLoading, 1);
        // An early tick lifts the caps while the load runs.
        current?.Schedule(TimeSpan.FromMilliseconds(20));
    }

    /// <summary>
    /// How long to keep the cap off for a pending load edge. A declared load
    /// holds it off for at most LoadGiveUp, so if PageSettled ever goes missing
    /// the cap comes back instead of being switched off for the rest of the
    /// session; a settled load holds it off for LoadQuiet.
    /// </summary>
    private static TimeSpan LoadHold(long now)
    {
        if (Volatile.Read(ref pageLoading) == 1)
        {
            // For example, a load declared 5 s ago holds the cap off for 15 s more. Past 20 s, the
            // settled check below decides.
            var pending = Stopwatch.GetElapsedTime(Interlocked.Read(ref pageLoadingSince), now);
            if (pending < LoadGiveUp)
            {
                return LoadGiveUp - pending;
            }
        }
        var settledAt = Interlocked.Read(ref pageSettledAt);
        if (settledAt == 0)
        {
            return TimeSpan.Zero;
        }
        var quiet = Stopwatch.GetElapsedTime(settledAt, now);
        // For example, a load that settled 1 s ago gives 2 s.
        return quiet < LoadQuiet ? LoadQuiet - quiet : TimeSpan.Zero;
    }

    /// <summary>Start the process-wide shrink. Returns null when disabled.</summary>
    internal static ElasticMemoryCap? TryStart()
    {
        if (string.Equals(Environment.GetEnvironmentVariable("LORROLIX_ELASTIC_CAP"), "off",
            StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Unset, unparsable or out-of-range values such as 20 or 5000 fall back to 35 MB.
        var megabytes = int.TryParse(
            Environment.GetEnvironmentVariable("LORROLIX_ELASTIC_CAP_MB"), out var configured)
            && configured is >= 32 and <= 4096
            ? configured
            : 35;
        CrashLog.Write("Elastic memory cap on", null, $"{megabytes} MB per idle page process");
        return new ElasticMemoryCap(megabytes);
    }

    private ElasticMemoryCap(int capMb)
    {
        // The cast comes before the multiply because 4096 MB does not fit in an int once it is in
        // bytes.
        capBytes = (ulong)capMb * 1024 * 1024;
        // This is the baseline, so that input from before startup does not count as new.
        lastInputTick = CurrentLastInputTick();
        timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
        // This is set before the first Schedule so that the static entry points reach this
        // instance.
        current = this;
        InputWatch.Input += InputArrived;
        InputWatch.ForegroundChanged += ForegroundChanged;
        InputWatch.Start();
        Schedule(IdleDelay);
    }

    /// <summary>
    /// Arm the timer for the given delay, at least 20 ms, unless an earlier
    /// tick is already due.
    /// </summary>
    private void Schedule(TimeSpan delay)
    {
        if (delay < TimeSpan.FromMilliseconds(20))
        {
            delay = TimeSpan.FromMilliseconds(20);
        }
        var target = Stopwatch.GetTimestamp()
            + (long)(delay.TotalSeconds * Stopwatch.Frequency);
        lock (timer)
        {
            if (disposed || target >= dueAt)
            {
                return;
            }
            dueAt = target;
            timer.Change(delay, Timeout.InfiniteTimeSpan);
        }
    }

    private void InputArrived()
    {
        // Only input while a Lorrolix window is in front counts.
        lock (gate)
        {
            if (!disposed && LorrolixInFront())
            {
                MarkInput(Stopwatch.GetTimestamp());
            }
        }
        Schedule(IdleDelay);
    }

    /// <summary>
    /// A switch of the foreground window to a Lorrolix window counts as input.
    /// </summary>
    private void ForegroundChanged(nint window)
    {
        lock (gate)
        {
            if (!disposed && LorrolixInFront())
            {
                MarkInput(Stopwatch.GetTimestamp());
            }
        }
        Schedule(TimeSpan.FromMilliseconds(50));
    }

    /// <summary>
    /// Start one idle interval: lift the caps and restart the waiting. The
    /// caller holds gate.
    /// </summary>
    private void MarkInput(long now)
    {
        lastInputSeen = now;
        // The purge schedule starts over at its 4 s entry.
        purgesThisIdle = 0;
        if (capped)
        {
            LiftAll();
        }
        if (Trace)
        {
            CrashLog.Write("Idle purge: input seen");
        }
    }

    private void Tick()
    {
        lock (timer)
        {
            // This is cleared before anything else so that any Schedule call from now on can
            // re-arm the timer.
            dueAt = long.MaxValue;
        }
        if (!Monitor.TryEnter(gate))
        {
            // The gate is busy; retry shortly.
            Schedule(TimeSpan.FromMilliseconds(100));
            return;
        }
        // This is the default for the early returns. The finally block schedules whatever next
        // holds.
        var next = LongSweep;
        try
        {
            if (disposed)
            {
                return;
            }
            var now = Stopwatch.GetTimestamp();

            // Other applications must not reschedule the cap; only real input
            // by the foreground Lorrolix window counts.
            var inOurs = LorrolixInFront();
            var inputTick = CurrentLastInputTick();
            // GetLastInputInfo reports input anywhere in the session. The tick is stored even when
            // Lorrolix is not in front, so that input cannot count later when Lorrolix comes forward.
            // Only equality is tested, so the millisecond counter wrapping does no harm.
            if (inputTick != lastInputTick)
            {
                lastInputTick = inputTick;
                if (inOurs)
                {
                    MarkInput(now);
                }
            }

            var idle = Stopwatch.GetElapsedTime(lastInputSeen, now);
            var wait = LoadHold(now);
            if (wait > TimeSpan.Zero)
            {
                // Still loading or just loaded: keep the caps off and stop
                // listening for input until the hold ends.
                if (capped)
                {
                    LiftAll();
                }
                // While the hold lasts, the caps are off and there is nothing to lift. Input is
                // still picked up by the last-input check on the next tick.
                InputWatch.ListenForInput(false);
                next = wait + TimeSpan.FromMilliseconds(50);
                return;
            }
            if (idle < IdleDelay)
            {
                // Not idle yet: wake once the idle delay has passed.
                InputWatch.ListenForInput(false);
                // For example, input seen 0.5 s ago gives a wake-up in 1.55 s. The extra 50 ms
                // makes the tick land past the delay.
                next = IdleDelay - idle + TimeSpan.FromMilliseconds(50);
                return;
            }

            // MaybePurge runs before the sweep check on purpose. A purge sets nextSweep to 8 s and
            // lastSweep to now, so the lines below postpone the sweep by 8 s. The trim and the new
            // purge baseline then come 8 s after the purge, not before it.
            next = MaybePurge(now);
            var since = Stopwatch.GetElapsedTime(lastSweep, now);
            var remaining = nextSweep - since;
            if (remaining <= TimeSpan.Zero)
            {
                Sweep(now);
                remaining = nextSweep;
            }
            if (remaining < next)
            {
                next = remaining;
            }
            if (inOurs)
            {
                // Listen for input while in front; without a usable hook,
                // poll at least every 500 ms.
                InputWatch.ListenForInput(true);
                if (!InputWatch.Usable && next > TimeSpan.FromMilliseconds(500))
                {
                    next = TimeSpan.FromMilliseconds(500);
                }
            }
            else
            {
                InputWatch.ListenForInput(false);
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("Elastic memory cap tick failed", ex);
        }
        finally
        {
            Monitor.Exit(gate);
            // This runs on every path, including exceptions, so the timer keeps running. Schedule
            // itself does nothing once the object is disposed.
            Schedule(next);
        }
    }

    /// <summary>While idle: cap every page renderer.</summary>
    private void Sweep(long now)
    {
        lastSweep = now;
        Refresh();
        var anyMediaPlaying = TabActivityGuard.AnyMediaPlaying;
        var nominallyCapped = false;
        // While media plays, busy pages are uncapped and unmeasured ones are
        // sampled again after a second. The page with the most private bytes
        // never gets the quiet cap.
        Helper? primary = null;
        // Starting at -1 lets a page that reports 0 bytes still become the primary. A page whose
        // counters cannot be read never becomes it, and if none can be read, every quiet page may
        // get the quiet cap.
        long primaryBytes = -1;
        foreach (var helper in helpers.Values)
        {
            if (!helper.IsPage)
            {
                continue;
            }
            var counters = new MemoryCounters { Size = (uint)Marshal.SizeOf<MemoryCounters>() };
            if (GetProcessMemoryInfo(helper.Handle, ref counters, counters.Size)
                && (long)counters.PrivateUsage > primaryBytes)
            {
                primaryBytes = (long)counters.PrivateUsage;
                primary = helper;
            }
        }
        foreach (var helper in helpers.Values)
        {
            if (!helper.IsPage)
            {
                continue;
            }
            var cpu = CpuFraction(helper, now);
            // The first sample has no base. The page is left as it is and sampled again on the 1 s
            // sweep.
            if (anyMediaPlaying && cpu is null)
            {
                nominallyCapped = true;
                continue;
            }
            if (anyMediaPlaying && cpu > BusyCoreFraction)
            {
                if (helper.Capped)
                {
                    Lift(helper);
                }
                continue;
            }

            // A page that is unmeasured but already capped keeps its current cap. An unmeasured
            // page that is uncapped gets capBytes, because a null cpu never matches the quiet
            // pattern. Only a measured page under 0.3% of a core, other than the primary, gets the
            // 16 MB cap.
            var desired = cpu is null && helper.Capped
                ? helper.CapBytes
                : cpu is < QuietCoreFraction && helper != primary
                    ? QuietCapBytes
                    : capBytes;
            // The API is called only when the cap is new or changes.
            if (!helper.Capped || helper.CapBytes != desired)
            {
                // The minimum is 2 MB and desired becomes a hard maximum. If the call fails,
                // Capped stays false and CapBytes becomes 0, so the next sweep tries again.
                helper.Capped = SetProcessWorkingSetSizeEx(helper.Handle,
                    2 * 1024 * 1024, (nuint)desired, QuotaLimited);
                helper.CapBytes = helper.Capped ? desired : 0;
            }
        }
        // Helpers are trimmed only on the first sweep of an idle interval or after a purge.
        if (!capped || trimPending)
        {
            TrimIdleHelpers();
            // Baseline for the purge check, taken after the trim.
            purgeBaselineBytes = PageOwnedBytes();
        }
        // This is set even when no page could be capped, so the next input calls LiftAll.
        capped = true;
        // The cadence is 1 s with unmeasured pages during media, 5 s with media and 60 s
        // otherwise.
        nextSweep = nominallyCapped ? TimeSpan.FromSeconds(1) : anyMediaPlaying ? Recheck : LongSweep;
    }

    /// <summary>Private bytes of all page renderers.</summary>
    private long PageOwnedBytes()
    {
        long total = 0;
        foreach (var helper in helpers.Values)
        {
            if (!helper.IsPage)
            {
                continue;
            }
            var counters = new MemoryCounters { Size = (uint)Marshal.SizeOf<MemoryCounters>() };
            if (GetProcessMemoryInfo(helper.Handle, ref counters, counters.Size))
            {
                total += (long)counters.PrivateUsage;
            }
        }
        return total;
    }

    /// <summary>
    /// Offer a purge once each purge delay has passed in an input-free idle,
    /// or shortly after a load settled. Returns the time until the next offer.
    /// </summary>
    private TimeSpan MaybePurge(long now)
    {
        var purge = PurgeRequested;
        if (!purgeEnabled || purge is null)
        {
            if (Trace && purgesThisIdle == 0)
            {
                CrashLog.Write("Idle purge: no handler", null, $"enabled={purgeEnabled}");
            }
            return LongSweep;
        }
        // The delays give offers at 4, 12, 24, 84, 144 s and so on after the last input. Indexes
        // past the end clamp to the 60 s entry.
        var waitNeeded = PurgeDelays[Math.Min(purgesThisIdle, PurgeDelays.Length - 1)];
        var waited = purgesThisIdle == 0
            ? Stopwatch.GetElapsedTime(lastInputSeen, now)
            : Stopwatch.GetElapsedTime(lastPurge, now);
        // A load that settled since the last purge earns a purge PurgeAfterLoad
        // after it settled.
        var settledAt = Interlocked.Read(ref pageSettledAt);
        var recentLoad = settledAt != 0 && settledAt > lastPurge;
        var afterLoad = recentLoad
            && Stopwatch.GetElapsedTime(settledAt, now) >= PurgeAfterLoad;
        if (waited < waitNeeded && !afterLoad)
        {
            var untilPurge = waitNeeded - waited;
            if (recentLoad)
            {
                var untilAfterLoad = PurgeAfterLoad
                    - Stopwatch.GetElapsedTime(settledAt, now);
                if (untilAfterLoad < untilPurge)
                {
                    untilPurge = untilAfterLoad;
                }
            }
            return untilPurge;
        }
        lastPurge = now;
        purgesThisIdle++;
        if (TabActivityGuard.AnyMediaPlaying)
        {
            return LongSweep;
        }
        // After the first three purges, purge again only when page memory grew
        // past the baseline by at least 16 MB or a twelfth of it.
        if (!afterLoad
            && purgesThisIdle > PurgeDelays.Length - 1
            && purgeBaselineBytes > 0
            && PageOwnedBytes() - purgeBaselineBytes
                < Math.Max(16L * 1024 * 1024, purgeBaselineBytes / 12))
        {
            // This purge still counts: lastPurge and purgesThisIdle have already advanced, so the
            // next offer waits the repeating 60 s even though the handler was not called. For
            // example, a 300 MB baseline needs 25 MB of growth (a twelfth), while a 120 MB
            // baseline needs 16 MB, because a twelfth of it is only 10 MB.
            return LongSweep;
        }
        purge();
        trimPending = true;
        nextSweep = TimeSpan.FromSeconds(8);
        lastSweep = now;
        return LongSweep;
    }

    /// <summary>
    /// Trim the working sets of helpers that are neither page nor GPU processes.
    /// </summary>
    private void TrimIdleHelpers()
    {
        trimPending = false;
        if (!trimEnabled)
        {
            return;
        }
        foreach (var helper in helpers.Values)
        {
            if (helper.IsPage || helper.IsGpu)
            {
                continue;
            }
            unchecked
            {
                // When both sizes are -1, the system removes as many pages as it can from the
                // working set. No limit is set.
                SetProcessWorkingSetSizeEx(helper.Handle, (nuint)(-1L), (nuint)(-1L), 0);
            }
        }
        if (Trace)
        {
            CrashLog.Write("Idle trim");
        }
    }

    private void LiftAll()
    {
        foreach (var helper in helpers.Values)
        {
            if (helper.Capped)
            {
                Lift(helper);
            }
            // Restart CPU sampling at the next idle instead of measuring
            // across the whole activity interval.
            helper.CpuTicks = -1;
        }
        capped = false;
        // Zero makes the first idle tick sweep at once.
        nextSweep = TimeSpan.Zero;
    }

    /// <summary>Replace the hard maximum with a soft one.</summary>
    private static void Lift(Helper helper)
    {
        // A 4 GB maximum with the hard maximum disabled leaves only a soft limit. If the call
        // fails, the helper stays marked as capped.
        helper.Capped = !SetProcessWorkingSetSizeEx(helper.Handle,
            2 * 1024 * 1024, (nuint)4294967296, QuotaDisabled);
    }

    /// <summary>
    /// Utilisation since the previous sample as a fraction of one core, or null
    /// on the first sample or when the interval is outside 0.5 to 120 seconds.
    /// </summary>
    private static double? CpuFraction(Helper helper, long now)
    {
        if (!GetProcessTimes(helper.Handle, out _, out _, out var kernel, out var user))
        {
            return null;
        }
        var ticks = kernel + user;
        double? fraction = null;
        if (helper.CpuTicks >= 0)
        {
            var elapsed = Stopwatch.GetElapsedTime(helper.CpuTimestamp, now).TotalSeconds;
            // Intervals outside 0.5 to 120 s give null, which Sweep treats as unmeasured.
            if (elapsed is > 0.5 and < 120)
            {
                // FILETIME ticks are 100 ns; one core busy for the whole interval is the unit.
                fraction = (ticks - helper.CpuTicks) / 10_000_000.0 / elapsed;
            }
        }
        // The sample is stored even when no fraction came out, so the next call has a base.
        helper.CpuTicks = ticks;
        helper.CpuTimestamp = now;
        return fraction;
    }

    /// <summary>
    /// Rebuild the helper list from a process snapshot. A helper is counted
    /// only when its parent chain leads to our process.
    /// </summary>
    private void Refresh()
    {
        var parents = new Dictionary<int, int>();
        var names = new Dictionary<int, string>();
        // 0x2 is TH32CS_SNAPPROCESS: a snapshot of all processes.
        var snapshot = CreateToolhelp32Snapshot(0x2, 0);
        // Failure is reported as INVALID_HANDLE_VALUE, which is -1.
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1))
        {
            return;
        }
        try
        {
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>(), ExeFile = string.Empty };
            if (Process32First(snapshot, ref entry))
            {
                do
                {
                    parents[(int)entry.ProcessId] = (int)entry.ParentProcessId;
                    names[(int)entry.ProcessId] = entry.ExeFile;
                } while (Process32Next(snapshot, ref entry));
            }
        }
        finally
        {
            CloseHandle(snapshot);
        }

        var live = new HashSet<int>();
        foreach (var (id, _) in parents)
        {
            if (!IsHelperName(names[id]) || !DescendsFromUs(id, parents))
            {
                continue;
            }
            live.Add(id);
            if (!helpers.ContainsKey(id))
            {
                // If the open fails, the process is not added, and the next Refresh tries again.
                var handle = OpenProcess(ProcessSetQuota | ProcessQueryLimited, false, id);
                if (handle != IntPtr.Zero)
                {
                    var commandLine = CommandLine(handle);
                    // The command line tells page renderers and the GPU
                    // process apart.
                    helpers[id] = new Helper(
                        id,
                        handle,
                        commandLine?.Contains("--type=renderer", StringComparison.Ordinal) ?? false,
                        commandLine?.Contains("--type=gpu-process", StringComparison.Ordinal) ?? false);
                }
            }
        }
        // The keys are copied first because removing entries while enumerating the dictionary
        // would throw.
        foreach (var gone in helpers.Keys.Where(id => !live.Contains(id)).ToArray())
        {
            CloseHandle(helpers[gone].Handle);
            helpers.Remove(gone);
        }
    }

    private bool DescendsFromUs(int id, Dictionary<int, int> parents)
    {
        // The depth limit also guards against cycles.
        for (var depth = 0; depth < 4 && parents.TryGetValue(id, out var parent); depth++)
        {
            if (parent == ownProcessId)
            {
                return true;
            }
            id = parent;
        }
        return false;
    }


    /// <summary>
    /// Whether the foreground window belongs to this process or one of its
    /// helpers.
    /// </summary>
    private bool LorrolixInFront()
    {
        var window = GetForegroundWindow();
        return window != IntPtr.Zero
            && GetWindowThreadProcessId(window, out var processId) != 0
            && ((int)processId == ownProcessId || helpers.ContainsKey((int)processId));
    }

    private static uint CurrentLastInputTick()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        return GetLastInputInfo(ref info) ? info.Time : 0;
    }

    /// <summary>
    /// The command line of a helper process, or null when it cannot be read.
    /// </summary>
    private static string? CommandLine(nint handle)
    {
        var basic = Marshal.AllocHGlobal(32 * 1024);
        try
        {
            if (NtQueryInformationProcess(handle, 60 /* ProcessCommandLineInformation */,
                    basic, 32 * 1024, out _) != 0)
            {
                return null;
            }
            // The result is a UNICODE_STRING: a byte length at offset 0 and the buffer pointer at
            // pointer alignment. Halving the length gives characters.
            var length = Marshal.ReadInt16(basic);
            var buffer = Marshal.ReadIntPtr(basic, nint.Size);
            return length > 0 && buffer != IntPtr.Zero
                ? Marshal.PtrToStringUni(buffer, length / 2)
                : null;
        }
        finally
        {
            Marshal.FreeHGlobal(basic);
        }
    }

    public void Dispose()
    {
        // The handlers are unsubscribed before taking the gate, so no new input callback starts
        // after teardown.
        InputWatch.Input -= InputArrived;
        InputWatch.ForegroundChanged -= ForegroundChanged;
        InputWatch.ListenForInput(false);
        lock (gate)
        {
            // A second Dispose returns here.
            if (disposed)
            {
                return;
            }
            lock (timer)
            {
                // This is set under the timer lock, so a concurrent Schedule cannot re-arm a
                // disposed timer.
                disposed = true;
            }
            timer.Dispose();
            foreach (var helper in helpers.Values)
            {
                if (helper.Capped)
                {
                    // Remove the hard cap before letting go of the process.
                    Lift(helper);
                }
                CloseHandle(helper.Handle);
            }
            helpers.Clear();
        }
    }

    /// <summary>QUOTA_LIMITS_HARDWS_MIN_DISABLE: the minimum is not a hard limit.</summary>
    private const uint HardMinDisable = 0x00000002;

    /// <summary>QUOTA_LIMITS_HARDWS_MAX_ENABLE: the maximum becomes a hard limit.</summary>
    private const uint HardMaxEnable = 0x00000004;
    private const uint HardMaxDisable = 0x00000008;
    private const uint ProcessSetQuota = 0x0100;
    /// <summary>
    /// The hard maximum is on and the minimum is soft. This is used for capping.
    /// </summary>
    private const uint QuotaLimited = HardMinDisable | HardMaxEnable;
    /// <summary>
    /// The hard maximum is off and the minimum is soft. This is used for lifting.
    /// </summary>
    private const uint QuotaDisabled = HardMinDisable | HardMaxDisable;

    /// <summary>PROCESS_QUERY_LIMITED_INFORMATION is enough to read the memory counters.</summary>
    private const uint ProcessQueryLimited = 0x1000;

    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    /// <summary>
    /// The field order follows PROCESS_MEMORY_COUNTERS_EX. Size must be set before each call.
    /// </summary>
    private struct MemoryCounters
    {
        public uint Size;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivateUsage;
    }

    [DllImport("psapi.dll")]
    private static extern bool GetProcessMemoryInfo(
        nint process, ref MemoryCounters counters, uint size);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSizeEx(
        nint process, nuint minimum, nuint maximum, uint flags);

    [DllImport("kernel32.dll")]
    private static extern bool GetProcessTimes(
        nint process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        nint process, int infoClass, nint info, int length, out int returned);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32First(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(nint snapshot, ref ProcessEntry32 entry);

    /// <summary>
    /// The Unicode CharSet selects PROCESSENTRY32W. 260 is MAX_PATH.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nuint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClass;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    private sealed class Helper(int processId, nint handle,
        bool isPage, bool isGpu = false)
    {
        public readonly int ProcessId = processId;
        public readonly nint Handle = handle;
        public readonly bool IsPage = isPage;
        public readonly bool IsGpu = isGpu;
        /// <summary>
        /// A value of -1 means no CPU sample has been taken yet.
        /// </summary>
        public long CpuTicks = -1;
        public long CpuTimestamp;
        public bool Capped;
        public ulong CapBytes;
    }

    /// <summary>
    /// Helper executables: Lorrolix's own helper and the CefSharp subprocess.
    /// </summary>
    private static bool IsHelperName(string name) =>
        string.Equals(name, "LorrolixHelper.exe", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "CefSharp.BrowserSubprocess.exe", StringComparison.OrdinalIgnoreCase);
}
