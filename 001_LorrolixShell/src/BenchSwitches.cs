namespace Lorrolix.Shell;

/// <summary>
/// Parts of the browser a measurement run can switch off, named in LORROLIX_BENCH_OFF as a comma
/// list, e.g. "shieldpage,activity". Read once per process.
/// </summary>
internal static class BenchSwitches
{
    private static readonly HashSet<string> Disabled = new(
        (Environment.GetEnvironmentVariable("LORROLIX_BENCH_OFF") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        StringComparer.OrdinalIgnoreCase);

    internal static bool Off(string name) => Disabled.Contains(name);
}
