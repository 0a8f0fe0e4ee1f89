/*
 * Enumerates watch states: check results, failure kinds, paused, and currently checking.
 */
namespace Lorrolix.Shell;

internal enum WatchStatus
{
    NotChecked,
    Unchanged,
    Changed,
    Offline,
    NeedsLogin,
    MissingTarget,
    Failed,
    Paused,
    Checking,
}
