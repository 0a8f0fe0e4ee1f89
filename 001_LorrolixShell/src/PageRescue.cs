namespace Lorrolix.Shell;

/// <summary>
/// Sites whose pages crashed the renderer in this run, by Shield site key. Level 1 runs them
/// without Shield's page scripts; level 2 rests Shield on them until restart.
/// </summary>
internal static class PageRescue
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> Levels = new(StringComparer.Ordinal);

    internal static int Level(string url) => TrackerProtection.GetSiteKey(url) is { } key ? Levels.GetValueOrDefault(key) : 0;

    /// <summary>Raises the site's level by one and returns it; pages without a site stay at 0.</summary>
    internal static int Worse(string url) => TrackerProtection.GetSiteKey(url) is { } key ? Levels.AddOrUpdate(key, 1, (_, level) => level + 1) : 0;

    internal static bool SkipsScripts(string url) => Level(url) >= 1;
}
