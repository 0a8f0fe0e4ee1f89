using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;

namespace Lorrolix.Shell;

/// <summary>Durably owns per-site Shield preferences and the fail-closed load error.</summary>
internal sealed class ShieldPreferencesStore
{
    internal const string DefaultPolicyKey = "$default";
    private readonly string filePath = ProfilePaths.FilePath("shield-sites.json");
    private readonly object saveLock = new();
    /// <summary>
    /// The map is replaced whole and never mutated after publishing, so lock-free readers always
    /// see a complete map.
    /// </summary>
    private Dictionary<string, bool> preferences = new(StringComparer.Ordinal);
    // Stored atomically separately from the map so that explicit cross-thread
    // reads of LoadError never observe a half-published failure object.
    private Exception loadError;

    public ShieldPreferencesStore()
    {
        // On an IO failure or a damaged file the map stays empty and the error is kept, so every
        // site gets the caller's fallback until a save succeeds.
        try { preferences = ReadPreferences(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { loadError = exception; }
    }

    public Exception LoadError => Volatile.Read(ref loadError);

    /// <summary>
    /// Sites with no saved entry return the fallback.
    /// </summary>
    public bool GetEnabled(string siteKey, bool fallback = true) =>
        Volatile.Read(ref preferences).TryGetValue(siteKey, out var enabled) ? enabled : fallback;

    public void SetEnabled(string siteKey, bool enabled)
    {
        // The lock serialises read-modify-write, so two concurrent saves cannot drop each other's
        // site.
        lock (saveLock)
        {
            var current = Volatile.Read(ref preferences);
            // Repair the disk state before changing only the requested policy; a repaired failure
            // may recover an unrelated saved policy, but never discards it through an in-memory empty map.
            if (loadError is not null) current = ReadPreferences();
            var next = new Dictionary<string, bool>(current, StringComparer.Ordinal) { [siteKey] = enabled };
            // Disk is written before memory is published; if the write throws, the map and
            // LoadError stay as they were.
            WritePreferences(next);
            Volatile.Write(ref preferences, next);
            Volatile.Write(ref loadError, null);
        }
    }

    /// <summary>Fails closed instead of silently reverting all sites to compiled defaults.</summary>
    private Dictionary<string, bool> ReadPreferences()
    {
        string json;
        try { json = File.ReadAllText(filePath); }
        // No site has ever been saved, so defaults are the explicit, stable starting state.
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return new(StringComparer.Ordinal); }

        Dictionary<string, bool> decoded;
        // A literal JSON null is treated as an error, not as an empty map.
        try { decoded = JsonSerializer.Deserialize<Dictionary<string, bool>>(json) ?? throw new InvalidDataException("Saved shield site preferences are empty."); }
        catch (JsonException exception) { throw new InvalidDataException("Saved shield site preferences are invalid.", exception); }

        var normalized = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var (host, value) in decoded)
        {
            // The default key is kept verbatim, since host normalisation below would reject it.
            if (host == DefaultPolicyKey) { normalized[DefaultPolicyKey] = value; continue; }
            var key = NormalizeSavedHost(host);
            // Unrecognised hosts are dropped; when two saved hosts normalise to one key, the later
            // in file order wins.
            if (key is not null) normalized[key] = value;
        }
        return normalized;
    }

    /// <summary>Rejects ports, credentials, paths, queries, and fragments.</summary>
    private static string NormalizeSavedHost(string host)
    {
        if (IPAddress.TryParse(host, out var address)) return address.ToString().ToLowerInvariant();
        // The host is embedded in an https URL, and anything that adds a port, user info, path,
        // query or fragment rejects it.
        if (!Uri.TryCreate("https://" + host + "/", UriKind.Absolute, out var uri)
            || uri.UserInfo.Length != 0 || !uri.IsDefaultPort
            || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            return null;
        return TrackerProtection.GetSiteKey(uri.AbsoluteUri);
    }

    private void WritePreferences(Dictionary<string, bool> next)
    {
        var directory = Path.GetDirectoryName(filePath);
        Directory.CreateDirectory(directory);
        var temp = Path.Combine(directory, ".shield-sites-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Indented output keeps the file readable by hand.
                JsonSerializer.Serialize(stream, next, new JsonSerializerOptions { WriteIndented = true });
                stream.Flush(true);
            }
            File.Move(temp, filePath, true);
        }
        finally
        {
            try { File.Delete(temp); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
