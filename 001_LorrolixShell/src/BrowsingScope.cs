namespace Lorrolix.Shell;

/// <summary>Where an address lies for the AI Hunting agent, seen from the site the person gave it.</summary>
internal enum BrowsingScope
{
    /// <summary>The same site: followed in place.</summary>
    Site,
    /// <summary>Allowed, but opened in a new tab when the current page is not https.</summary>
    Private,
    /// <summary>Another site: refused.</summary>
    External,
}
