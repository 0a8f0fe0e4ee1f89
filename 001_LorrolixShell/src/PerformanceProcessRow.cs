/*
 * Turns one process's nullable CPU and memory values into display strings, with placeholder words
 * where a value is missing.
 */
using System.Globalization;

namespace Lorrolix.Shell;

internal sealed record PerformanceProcessRow(
    PerformanceProcessIdentity Identity,
    string Label,
    double? CpuPercent,
    long? WorkingSetBytes,
    long? PrivateBytes,
    bool Available = true)
{
    public int ProcessId => Identity.ProcessId;

    public string ProcessLabel => Label;
    /// <summary>
    /// An unavailable row always shows Unavailable; an available row with no percentage yet shows
    /// Sampling; 12.345 gives 12.3 % under an English culture.
    /// </summary>
    public string CpuText => Available ? (CpuPercent is null ? "Sampling" : CpuPercent.Value.ToString("F1", CultureInfo.CurrentCulture) + " %") : "Unavailable";
    public string WorkingSetText => FormatBytes(WorkingSetBytes);
    public string PrivateBytesText => FormatBytes(PrivateBytes);

    /// <summary>
    /// Divides by 1048576 bytes per MiB and formats with one decimal in the invariant culture, so
    /// 3145728 gives 3.0 MiB; null gives Unavailable.
    /// </summary>
    internal static string FormatBytes(long? bytes)
        => bytes is { } value ? (value / 1048576.0).ToString("F1", CultureInfo.InvariantCulture) + " MiB" : "Unavailable";
}
