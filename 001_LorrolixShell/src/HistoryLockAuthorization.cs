namespace Lorrolix.Shell;

/// <summary>A passcode unlock of the Search History lock, valid while the lock stays at Generation.</summary>
internal sealed record HistoryLockAuthorization(long Generation);
