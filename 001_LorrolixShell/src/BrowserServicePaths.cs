namespace Lorrolix.Shell;

/// <summary>The names of this profile's data files that readers outside their stores open directly.</summary>
internal sealed class BrowserServicePaths
{
    /// <summary>The sealed form-draft file, as DraftVaultRuntime.OpenAsync takes it.</summary>
    internal string FormDraftKey => FormDraftStore.FileName;
}
