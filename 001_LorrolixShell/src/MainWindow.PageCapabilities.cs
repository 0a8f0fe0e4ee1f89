namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// The documents the person allowed to do something in, by document id. Used on the UI thread
    /// only; a new navigation gets a new document id and so starts with nothing granted.
    /// </summary>
    private readonly HashSet<(string DocumentId, PageCapabilities Capability)> grantedCapabilities = [];

    /// <summary>True when the person allowed capability in this very document.</summary>
    private bool HasGrantedCapability(PageIdentity page, PageCapabilities capability) =>
        grantedCapabilities.Contains((page.DocumentId, capability));
}
