namespace Lorrolix.Shell;


// Mutable CEF item stays in the browser layer. The UI receives this immutable
// projection, while identity is preferred for first pause/resume/cancel/open.
internal readonly record struct DownloadIdentity(Guid Source, int BrowserId, int ItemId);
internal sealed record DownloadSnapshot(
    DownloadIdentity Identity,
    string FileName,
    string FullPath,
    string Domain,
    long ReceivedBytes,
    long TotalBytes,
    long BytesPerSecond,
    int PercentComplete,
    DownloadState State,
    DateTime StartedUtc,
    bool IsPrivate,
    string PrivateScope,
    bool CanControl = false,
    string ControlFeedback = "")
{
    // Completed/canceled/private/not-cancelable rows are useful history but are
    // not relaunch state. The UI still offers their actions independently.
    public bool IsActive => State is DownloadState.Queued or DownloadState.Downloading or DownloadState.Paused;

    /// <summary>
    /// Only while downloading with a known size and a positive speed. For example, 10,000,000 bytes
    /// left at 1,000,000 bytes/s gives 10 seconds. The clamp keeps FromSeconds below its overflow
    /// limit.
    /// </summary>
    public TimeSpan? Remaining =>
        State == DownloadState.Downloading && TotalBytes > 0 && BytesPerSecond > 0 && ReceivedBytes < TotalBytes
            ? TimeSpan.FromSeconds(Math.Min((TotalBytes - ReceivedBytes) / (double)BytesPerSecond, TimeSpan.MaxValue.TotalSeconds - 1)) : null;
}
