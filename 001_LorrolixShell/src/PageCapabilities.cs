namespace Lorrolix.Shell;

/// <summary>What a page has been allowed to let Lorrolix do in it.</summary>
internal enum PageCapabilities
{
    /// <summary>A Watch check may read the watched region from this signed-in page.</summary>
    WatchReader,
}
