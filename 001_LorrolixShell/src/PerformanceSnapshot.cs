/*
 * Groups one pass's process rows with a timestamp, a total of private bytes and a flag for partial
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrolix.Shell;

internal sealed record PerformanceSnapshot(
    IReadOnlyList<PerformanceProcessRow> Processes,
    long SampledTimestamp,
    long? TotalPrivateBytes,
    bool Partial)
{
    /// <summary>
    /// Null when the snapshot is partial or empty, or when any row lacks a CPU value; otherwise the
    /// rows' percentages are summed and clamped to 0–100, so 60 + 55 gives 100.
    /// </summary>
    internal double? TotalCpuPercent
        => Partial || Processes.Count == 0 || !Processes.All(p => p.CpuPercent.HasValue) ? null : Math.Clamp(Processes.Sum(p => p.CpuPercent!.Value), 0d, 100d);
}
