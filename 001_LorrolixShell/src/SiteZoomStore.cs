using System.IO;

namespace Lorrolix.Shell;

/// <summary>
/// Page zoom remembered per site (host) for ordinary tabs, in site-zoom.json. 100% is the default
/// and is not stored. Changes are written in the background; FlushAsync waits for the last write.
/// </summary>
internal sealed class SiteZoomStore
{
    private const string FileName = "site-zoom.json";
    private const int MaximumSites = 2000;
    private readonly object gate = new();
    private Dictionary<string, int> levels = new(StringComparer.Ordinal);
    private Task saving = Task.CompletedTask;

    internal SiteZoomStore()
    {
        try
        {
            foreach (var (site, percent) in ProfileJson.Read<Dictionary<string, int>>(FileName, 256 * 1024) ?? [])
                if (SiteKey("https://" + site + "/") == site && percent is >= 50 and <= 300) levels[site] = percent;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { LoadError = exception.Message; }
    }

    internal string? LoadError { get; private set; }
    internal string? SaveError { get; private set; }
    /// <summary>Raised with the site key whose zoom changed.</summary>
    internal event Action<string>? Changed;

    /// <summary>The host of an http or https address, or null for pages that have no site.</summary>
    internal static string? SiteKey(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0
            ? uri.IdnHost.ToLowerInvariant() : null;

    internal int Get(string url)
    {
        lock (gate) return SiteKey(url) is { } key && levels.TryGetValue(key, out var percent) ? percent : 100;
    }

    internal void Set(string url, int percent)
    {
        var key = SiteKey(url) ?? throw new ArgumentException("Only websites remember their zoom.");
        if (percent is < 50 or > 300) throw new ArgumentOutOfRangeException(nameof(percent), "Zoom runs from 50% to 300%.");
        lock (gate)
        {
            if (percent == 100) levels.Remove(key);
            else if (levels.Count < MaximumSites || levels.ContainsKey(key)) levels[key] = percent;
            QueueSave();
        }
        Changed?.Invoke(key);
    }

    /// <summary>Forgets every site. This also replaces a file that could not be read.</summary>
    internal void Clear()
    {
        string[] sites;
        lock (gate)
        {
            sites = [.. levels.Keys];
            levels.Clear();
            LoadError = null;
            QueueSave();
        }
        foreach (var site in sites) Changed?.Invoke(site);
    }

    internal Task FlushAsync() { lock (gate) return saving; }

    /// <summary>Runs under the gate. A file that failed to load is kept until Clear.</summary>
    private void QueueSave()
    {
        if (LoadError is null) saving = saving.ContinueWith(_ => Save(), TaskScheduler.Default);
    }

    private void Save()
    {
        Dictionary<string, int> snapshot;
        lock (gate) snapshot = new(levels, StringComparer.Ordinal);
        try { ProfileJson.Write(FileName, snapshot, 256 * 1024); SaveError = null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException) { SaveError = exception.Message; }
    }
}
