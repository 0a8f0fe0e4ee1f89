/*
 * Carries one raw process reading: identity, parent id, executable name and path, CPU ticks and
 * memory byte counts.
 */
namespace Lorrolix.Shell;

internal sealed record PerformanceProcessProbe(
    PerformanceProcessIdentity Identity,
    int ParentProcessId,
    string ExecutableName,
    string ExecutablePath,
    long CpuTicks,
    long WorkingSetBytes,
    long PrivateBytes);
