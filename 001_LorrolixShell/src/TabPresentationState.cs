namespace Lorrolix.Shell;

/// <summary>
/// The reveal state of one browser's page. Each navigation begins a new version that keeps the
/// view hidden (waiting) until it completes with the document that became ready. Callers capture
/// Version before an await and pass it back, so work for an older version is refused.
/// </summary>
internal sealed class TabPresentationState
{
    private bool probing;
    private bool retryRequested;
    private bool retryDegraded;
    // Null means the start page has not been told either state for this version.
    private bool? homepageActive;

    internal int Version { get; private set; }
    internal bool IsWaiting { get; private set; }
    internal string ExpectedAddress { get; private set; } = string.Empty;
    /// <summary>The document that completed this version; null while waiting.</summary>
    internal string? DocumentId { get; private set; }
    /// <summary>
    /// A fresh id for each completed version, so a message about an earlier reveal of the same
    /// document and address no longer matches.
    /// </summary>
    internal string? PublishedSourceId { get; private set; }

    /// <summary>Starts a new version for a navigation to address and waits for its reveal.</summary>
    internal void Begin(string address)
    {
        Version++;
        IsWaiting = true;
        ExpectedAddress = address;
        DocumentId = null;
        PublishedSourceId = null;
        probing = retryRequested = retryDegraded = false;
        homepageActive = null;
    }

    /// <summary>Only the current, still waiting version completes; the first completion wins.</summary>
    internal bool TryComplete(int version, string documentId)
    {
        if (version != Version || !IsWaiting) return false;
        IsWaiting = false;
        DocumentId = documentId;
        PublishedSourceId = Guid.NewGuid().ToString("N");
        return true;
    }

    /// <summary>
    /// One probe runs per version. A request made while one runs is kept as a single retry, which
    /// is degraded when any of the refused requests was.
    /// </summary>
    internal bool TryBeginProbe(int version, bool degraded)
    {
        if (version != Version || !IsWaiting) return false;
        if (probing)
        {
            retryRequested = true;
            retryDegraded |= degraded;
            return false;
        }
        probing = true;
        return true;
    }

    /// <summary>
    /// Ends the probe of version. True asks the caller for one more probe, with degraded telling
    /// how; that happens only when a request came in meanwhile and the version still waits.
    /// </summary>
    internal bool EndProbe(int version, out bool degraded)
    {
        degraded = false;
        // Begin already reset the probe of an older version.
        if (version != Version) return false;
        probing = false;
        var retry = retryRequested && IsWaiting;
        degraded = retry && retryDegraded;
        retryRequested = retryDegraded = false;
        return retry;
    }

    /// <summary>
    /// True when the revealed start page of this version must be told the new state. Motion only
    /// shapes the page's transition, so the same state with other motion is no change.
    /// </summary>
    internal bool TrySetHomepageActivity(int version, bool active, bool motion)
    {
        if (version != Version || IsWaiting || homepageActive == active) return false;
        homepageActive = active;
        return true;
    }

    /// <summary>Forgets the state recorded for version, so the next set is sent again.</summary>
    internal void ResetHomepageActivity(int version)
    {
        if (version == Version) homepageActive = null;
    }
}
