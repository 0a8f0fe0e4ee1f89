/*
 * Enumerates the outcomes recorded when opening a study entry.
 */
namespace Lorrolix.Shell;

internal enum StudyOpenEntryState
{
    Opened,
    Skipped,
    Cancelled,
    Failed,
}
