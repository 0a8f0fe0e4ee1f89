/*
 * Enumerates the outcomes an update check can report, from unconfigured to cancelled.
 */
namespace Lorrolix.Shell;

internal enum UpdateCheckState
{
    Unconfigured,
    Current,
    Available,
    NewerDevelopment,
    InstallerNotPublished,
    Offline,
    Invalid,
    Cancelled,
}
