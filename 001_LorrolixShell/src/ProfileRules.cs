/*
 * Keeps each profile's rules (a PIN, a list of turned-off features and blocked sites), plus a
 * manager PIN and a startup choice, in one JSON file encrypted with DPAPI for the current user and
 * shared between processes. Reads go through Read, which caches the parsed Saved for up to one
 * second and reopens the file only when its write-time and length stamp changes. Every change to
 * the file goes through Update, which takes a cross-process lock file, applies the change to a
 * fresh copy read from disk, writes a temporary file, moves it into place and refreshes the cache.
 * Check verifies PINs with PBKDF2 and imposes a 30-second wait after five wrong codes.
 */
namespace Lorrolix.Shell;

using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static class ProfileRules
{
    /// <summary>
    /// The Manage key addresses the manager PIN kept in Saved.Manage, not an entry in Profiles.
    /// </summary>
    internal const string Manage = "manage";
    internal const string Default = "default";
    internal const string Ask = "ask";
    internal const int MaximumSites = 100;
    /// <summary>
    /// Saved pins do not record this count, so changing it makes every existing PIN stop matching.
    /// </summary>
    const int Iterations = 300_000;

    /// <summary>
    /// SetLimit accepts only these names; Refuses gives any name outside its listed cases the
    /// clearing message.
    /// </summary>
    internal static readonly string[] Limits = { "private", "downloads", "extensions", "hunting", "shield", "clear" };

    /// <summary>
    /// Used by both Protect and Unprotect, so changing it makes the existing file unreadable.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Lorrolix.ProfileRules.v1");
    static readonly Saved Empty = new(1, Default, null, []);
    static readonly object gate = new();
    /// <summary>
    /// Cache state for Read: looked is the tick of the last check, and MinValue forces one. Stamp
    /// is -1 until a read succeeds and -2 after a first failure has been logged.
    /// </summary>
    static Saved known = Empty;
    static long looked = long.MinValue;
    static long stamp = -1;

    internal static event Action<string>? Refused;
    static string FilePath => Path.Combine(ProfilePaths.LorrolixDirectory, "profile-rules.bin");

    internal static string KeyFor(string? profileId) => profileId ?? Default;
    /// <summary>
    /// An unknown profile gets an empty rule, so it has no PIN, no limits and no blocked sites.
    /// </summary>
    static Rule RuleFor(string key) => Read().Profiles.TryGetValue(key, out var rule) ? rule : new(null, [], []);
    internal static string Startup => Read().Startup;
    internal static bool HasPin(string key) => key == Manage ? Read().Manage is not null : RuleFor(key).Pin is not null;
    internal static string[] OffFor(string key) => RuleFor(key).Off;
    internal static string[] SitesFor(string key) => RuleFor(key).Sites;
    internal static bool IsOff(string limit) => RuleFor(KeyFor(ProfilePaths.CurrentId)).Off.Contains(limit);

    internal static bool Refuses(string limit)
    {
        if (!IsOff(limit)) return false;
        Refused?.Invoke(limit switch
        {
            "private" => "Private browsing is off in this profile.",
            "downloads" => "Downloads are off in this profile.",
            "extensions" => "Extensions can't be added or changed in this profile.",
            "hunting" => "AI Hunting is off in this profile.",
            "shield" => "Shield can't be turned off in this profile.",
            _ => "Browsing data can't be cleared in this profile.",
        });
        return true;
    }

    internal static bool Blocks(string address)
    {
        var sites = RuleFor(KeyFor(ProfilePaths.CurrentId)).Sites;
        // Only absolute http and https addresses are checked, and nothing is blocked when the list
        // is empty.
        if (sites.Length == 0 || !Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not "http" and not "https")
            return false;
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        // The dot prefix keeps the match to whole labels: a site of example.com blocks example.com
        // and a.example.com but not badexample.com.
        return sites.Any(site => host == site || host.EndsWith("." + site, StringComparison.Ordinal));
    }

    internal static void SayBlocked(string address) => Refused?.Invoke(Uri.TryCreate(address, UriKind.Absolute, out var uri) ? uri.IdnHost + " is blocked in this profile." : "This site is blocked in this profile.");

    internal static string? Check(string key, string code)
    {
        // Returns null when the code is accepted or when there is no PIN to check, and otherwise
        // returns a message.
        var pin = key == Manage ? Read().Manage : RuleFor(key).Pin;
        if (pin is null) return null;
        var wait = pin.RetryAfter - DateTimeOffset.UtcNow;
        // The shown wait is capped at 30 and rounded up, so 12.3 seconds left reads as 13.
        if (wait > TimeSpan.Zero) return "Too many wrong PINs. Try again in " + Math.Ceiling(Math.Min(wait.TotalSeconds, 30)) + " seconds.";
        var derived = Derive(code, pin.Salt);
        bool match;
        try { match = CryptographicOperations.FixedTimeEquals(derived, pin.Hash); }
        finally { CryptographicOperations.ZeroMemory(derived); }
        // Failures counts consecutive wrong codes. The fifth wrong code (4 saved, so 5 here)
        // resets the counter to 0 and sets RetryAfter 30 seconds ahead. A right code is saved only
        // if earlier failures need clearing.
        var failures = match ? 0 : pin.Failures + 1;
        if (!match || pin.Failures != 0)
            try { Put(key, pin with { Failures = failures >= 5 ? 0 : failures, RetryAfter = failures >= 5 ? DateTimeOffset.UtcNow.AddSeconds(30) : default }); }
            catch (IOException) when (match) { /* Leave the saved wait alone; this attempt still succeeded. */ }
        if (match) return null;
        return failures < 5
            ? "That PIN is wrong."
            : "Too many wrong PINs. Try again in 30 seconds.";
    }

    /// <summary>
    /// IsAsciiDigit rejects non-ASCII digits, so only 0 to 9 count.
    /// </summary>
    internal static bool IsValidPin(string code) => code.Length is >= 4 and <= 8 && code.All(char.IsAsciiDigit);

    internal static void SetPin(string key, string code)
    {
        if (!IsValidPin(code)) throw new ArgumentException("A PIN is 4 to 8 digits.");
        // A fresh 16-byte salt is drawn for each PIN, and the new pin starts with no failures and
        // no wait.
        var salt = RandomNumberGenerator.GetBytes(16);
        Put(key, new(salt, Derive(code, salt), 0, default));
        // A saved backup was encrypted without knowing this PIN, so it cannot be opened.
        if (key == Manage) return;
        // The default profile's snapshot path is looked up with a null id, and a file that cannot
        // be deleted is ignored.
        try { File.Delete(StartupSnapshot.PathFor(key == Default ? null : key)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// For profile keys this goes through Change, so an invalid key throws.
    /// </summary>
    internal static void RemovePin(string key) => Put(key, null);

    internal static void SetLimit(string key, string limit, bool off)
    {
        if (!Limits.Contains(limit)) throw new ArgumentException("Unknown limit.");
        // Distinct stops a limit that is turned off twice from being stored twice.
        Change(key, rule => rule with
        {
            Off = off
                ? [.. rule.Off.Append(limit).Distinct()]
                : [.. rule.Off.Where(item => item != limit)],
        });
    }

    internal static void SetSites(string key, string text)
    {
        var sites = new List<string>();
        foreach (var item in text.Split(['\n', '\r', ',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var host = TrackerProtection.GetSiteKey(item.Contains("://", StringComparison.Ordinal) ? item : "https://" + item);
            // The first bad entry throws before anything is saved, and the message cuts the entry
            // to 60 characters.
            if (host is null) throw new ArgumentException($"\"{(item.Length > 60 ? item[..60] : item)}\" is not a website.");
            var normalized = host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
            if (!normalized.Contains('.')) throw new ArgumentException($"\"{normalized}\" is not a website.");
            if (!sites.Contains(normalized)) sites.Add(normalized);
        }
        // The 100-site limit is checked after duplicates are removed.
        if (sites.Count > MaximumSites) throw new ArgumentException("A profile can block up to " + MaximumSites + " websites.");
        Change(key, rule => rule with { Sites = [.. sites] });
    }

    internal static void SetStartup(string choice)
    {
        if (choice != Default && choice != Ask && !ProfileCatalog.Read().Any(profile => profile.Id == choice)) throw new ArgumentException("That profile no longer exists.");
        Update(saved => saved with { Startup = choice });
    }

    internal static void Forget(string key) => Update(saved =>
    {
        // Every profile-derived setting lives under this id; removing only the
        // profile would leave a quiet orphan store behind.
        var profiles = new Dictionary<string, Rule>(saved.Profiles, StringComparer.Ordinal);
        profiles.Remove(key);
        // If startup pointed at the removed profile, it falls back to Default.
        return saved with { Profiles = profiles, Startup = saved.Startup == key ? Default : saved.Startup };
    });

    static void Put(string key, Pin? pin)
    {
        if (key == Manage) Update(saved => saved with { Manage = pin });
        else Change(key, rule => rule with { Pin = pin });
    }

    static void Change(string key, Func<Rule, Rule> change)
    {
        // Only Default or a non-empty 32-hex-digit GUID is accepted, so Manage or Ask can never
        // become a profile entry.
        if (key != Default && (!Guid.TryParseExact(key, "N", out var id) || id == Guid.Empty)) throw new ArgumentException("Unknown profile.");
        Update(saved =>
        {
            // The dictionary is copied so that the shared Empty instance, which Update passes in
            // when the file is missing, is never changed.
            var copy = saved with { Profiles = new Dictionary<string, Rule>(saved.Profiles, StringComparer.Ordinal) };
            copy.Profiles[key] = change(saved.Profiles.TryGetValue(key, out var rule) ? rule : new(null, [], []));
            return copy;
        });
    }

    static byte[] Derive(string code, byte[] salt)
    {
        var bytes = Encoding.UTF8.GetBytes(code);
        // The result is a 32-byte PBKDF2-SHA256 key, and the UTF-8 bytes of the code are zeroed
        // afterwards.
        try { return Rfc2898DeriveBytes.Pbkdf2(bytes, salt, Iterations, HashAlgorithmName.SHA256, 32); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    static Saved Read()
    {
        lock (gate)
        {
            var now = Environment.TickCount64;
            // Within 1000 ms of the last check the cache is returned without touching the disk.
            if (looked != long.MinValue && now - looked < 1_000) return known;
            looked = now;
            try
            {
                var file = new FileInfo(FilePath);
                // Other Lorrolix processes update this shared file. Checking it is cheap and avoids
                // holding another browser profile's manager settings forever.
                var change = file.Exists ? file.LastWriteTimeUtc.Ticks ^ file.Length : 0;
                if (change == stamp) return known;
                known = file.Exists ? Open() : Empty;
                stamp = change;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or CryptographicException or InvalidDataException)
            {
                // Once a read has succeeded, later errors keep the last good rules. Only the first
                // failure is logged, and -2 stops it being logged again.
                if (stamp != -1) return known;
                stamp = -2;
                if (ProfilePaths.IsConfigured) CrashLog.Write("Profile rules could not be read", error);
            }
            return known;
        }
    }

    static Saved Open()
    {
        ProfilePaths.AssertNoLinks(FilePath);
        // Files over 256 KiB are refused before they are decrypted.
        if (new FileInfo(FilePath).Length > 262_144) throw new InvalidDataException("The profile rules are too large.");
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
        var saved = JsonSerializer.Deserialize<Saved>(plain);
        if (saved is null || saved.SchemaVersion != 1 || saved.Profiles is null || saved.Startup is null)
            throw new InvalidDataException("The profile rules are unreadable.");
        // Null rule entries are dropped so that later lookups never return a null Rule.
        var profiles = saved.Profiles.Where(pair => pair.Value is not null).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        return saved with { Profiles = profiles };
    }

    static void Update(Func<Saved, Saved> change)
    {
        lock (gate)
        {
            // The gate lock only covers this process. The lock file opened with FileShare.None
            // covers other processes: it is retried every 40 ms and the IOException is rethrown
            // after 3 seconds.
            ProfilePaths.AssertNoLinks(FilePath);
            // The app directory does not exist before first creation.
            Directory.CreateDirectory(ProfilePaths.LorrolixDirectory);
            var wait = Stopwatch.StartNew();
            FileStream guard;
            while (true)
            {
                try { guard = new(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); break; }
                catch (IOException) when (wait.Elapsed < TimeSpan.FromSeconds(3)) { Thread.Sleep(40); }
            }
            using (guard)
            {
                // The change is applied to the file as it is now on disk, not to the cache, so
                // edits made by other processes are kept.
                var saved = change(File.Exists(FilePath) ? Open() : Empty);
                var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temporary, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(saved), Entropy, DataProtectionScope.CurrentUser));
                    // Writing a temporary file and then moving it over the original means readers
                    // never see a half-written file, and the finally block removes the temporary
                    // file if either step fails.
                    File.Move(temporary, FilePath, true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
                known = saved;
                var written = new FileInfo(FilePath);
                // The stamp is recomputed the same way Read does, so the next Read does not reopen
                // the file it just wrote.
                stamp = written.LastWriteTimeUtc.Ticks ^ written.Length;
                looked = Environment.TickCount64;
            }
        }
    }

    internal sealed record Pin(byte[] Salt, byte[] Hash, int Failures, DateTimeOffset RetryAfter);

    internal sealed record Rule(Pin? Pin, string[] Off, string[] Sites);

    /// <summary>
    /// These property names and shapes are the JSON format of the file, and Open accepts only
    /// SchemaVersion 1.
    /// </summary>
    sealed record Saved(int SchemaVersion, string Startup, Pin? Manage, Dictionary<string, Rule> Profiles);
}
