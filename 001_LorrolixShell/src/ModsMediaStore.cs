/*
 * Imports user-chosen image, animation or audio files into the profile's media folder under a
 * content-addressed name (lowercase SHA-256 hex of the bytes plus the lowercase extension), and
 * resolves such names back to file URIs. Import runs under one lock, checks the extension and
 * size, rejects links on the file and on the folder's ancestors, hashes, returns early for
 * identical content, enforces folder-wide limits, then copies. The validation class checks stored
 * preference values, with asset names expected in the same hex-plus-extension form.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace Lorrolix.Shell;

internal static class ModsMediaStore
{
    /// <summary>
    /// Serializes imports within the process so the duplicate check, folder limits and CreateNew
    /// copy see the folder without other imports interleaving.
    /// </summary>
    private static readonly object ImportGate = new();

    internal static string DirectoryPath => ProfilePaths.FilePath("Mods", "Media");

    internal static string Import(string source, bool audio, CancellationToken cancellation = default)
    {
        lock (ImportGate) return ImportCore(source, audio, cancellation);
    }

    private static string ImportCore(string source, bool audio, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        string extension = Path.GetExtension(source).ToLowerInvariant();
        // Audio takes only .mp3. Backgrounds take png, jpg, jpeg, gif or webm, so .mp4 throws
        // here.
        if (audio ? extension != ".mp3" : extension is not (".png" or ".jpg" or ".jpeg" or ".gif" or ".webm"))
            throw new ArgumentException("MP4 wallpaper must first be converted through Lorrolix Mods.");

        var candidate = new FileInfo(source);
        // The limit is 200 MiB for .webm, 100 MiB for audio and 25 MiB for other images. A 30 MiB
        // .gif fails, while a 30 MiB .webm passes.
        long maximum = extension == ".webm" ? 200L * 1024 * 1024 : audio ? 100L * 1024 * 1024 : 25L * 1024 * 1024;
        if (!candidate.Exists || candidate.Length == 0 || candidate.Length > maximum || candidate.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new ArgumentException("The selected media is empty, linked, or above its size limit.");

        // Missing path components are skipped, so this first pass checks the existing ancestors
        // before anything is created. The second pass also covers the folder itself once it
        // exists.
        RejectLinkedAncestors(DirectoryPath);
        Directory.CreateDirectory(DirectoryPath);
        RejectLinkedAncestors(DirectoryPath);
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is rechecked on the opened stream because the file can change after FileInfo
        // read it.
        if (input.Length == 0 || input.Length > maximum) throw new ArgumentException("The selected file exceeds its media size limit.");
        // Hashing reads the stream to its end, which is why Position is reset before copying.
        string hash = Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
        cancellation.ThrowIfCancellationRequested();
        string name = hash + extension;
        string target = Path.Combine(DirectoryPath, name);
        // Identical content is already stored, so the name is returned without copying and without
        // counting against the limits.
        if (File.Exists(target)) return name;

        const int AssetLimit = 32;
        const long BundleLimit = 512L * 1024 * 1024;
        FileInfo[] existing = new DirectoryInfo(DirectoryPath).GetFiles();
        // Every file in the folder counts. With 32 files any new asset fails, and the size sum
        // uses the FileInfo length of the candidate.
        if (existing.Length >= AssetLimit || existing.Sum(file => file.Length) + candidate.Length > BundleLimit)
            throw new IOException("This profile has reached its Mods limit (32 assets or 512 MB). Remove unused files from its Mods/Media folder before importing more.");

        input.Position = 0;
        // CreateNew throws if the target appeared in the meantime instead of overwriting it.
        using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
            }
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file. Otherwise a truncated
            // file would later satisfy the File.Exists shortcut under its hash name.
            output.Close();
            File.Delete(target);
            throw;
        }

        return name;
    }

    internal static Uri? Resolve(string name)
    {
        // An empty name means no asset is selected.
        if (string.IsNullOrEmpty(name)) return null;
        RejectLinkedAncestors(DirectoryPath);
        string path = Path.Combine(DirectoryPath, name);
        if (!File.Exists(path) || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint) ||
            File.GetAttributes(DirectoryPath).HasFlag(FileAttributes.ReparsePoint))
            return null;
        return new Uri(path);
    }

    /// <summary>
    /// Walks from the path up to its root and throws at the first reparse point. Missing components
    /// are ignored, so this works before the folder exists.
    /// </summary>
    internal static void RejectLinkedAncestors(string path)
    {
        DirectoryInfo? directory = new(path);
        while (directory is not null)
        {
            try
            {
                if (File.GetAttributes(directory.FullName).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("Mods cannot use a linked media folder.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            directory = directory.Parent;
        }
    }
}

internal static class ModsPreferenceValidation
{
    internal static string RequireBackground(object? value) => RequireAsset(value, audio: false);
    internal static string RequireTrack(object? value) => RequireAsset(value, audio: true);

    private static string RequireAsset(object? value, bool audio)
    {
        if (value is not string text) throw new ArgumentException("A media asset name is required.");
        // An empty name is accepted as-is and clears the selection.
        if (text.Length == 0) return text;

        string extension = Path.GetExtension(text).ToLowerInvariant();
        bool validFormat = audio
            ? extension == ".mp3"
            : extension is ".png" or ".jpg" or ".jpeg" or ".gif" or ".mp4" or ".webm";
        // The name must be a bare file name of 64 hex characters followed by its extension. It is
        // returned lowercased.
        bool managedFile = Path.GetFileName(text) == text &&
            text.Length == 64 + extension.Length &&
            text.Take(64).All(Uri.IsHexDigit);
        if (!managedFile || !validFormat)
            throw new ArgumentException("Select a local media file through Lorrolix Mods.");
        return text.ToLowerInvariant();
    }

    internal static double RequireVolume(object? value)
    {
        // Only these boxed numeric types pass, so numeric strings are rejected.
        if (value is not (double or float or decimal or int or long))
            throw new ArgumentException("Volume must be a number.");
        double volume = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        if (!double.IsFinite(volume) || volume is < 0 or > 1)
            throw new ArgumentException("Volume must be between zero and one.");
        return volume;
    }

    internal static string RequireScope(object? value) =>
        value is string text && (text is "all" or "home" or "hosts")
            ? text
            : throw new ArgumentException("Choose all sites, homepage, or selected hosts for audio.");

    internal static string[] RequireHosts(object? value)
    {
        if (value is not IEnumerable<string> sequence)
            throw new ArgumentException("A list of host names is required.");
        // Trimming, lowercasing and de-duplication happen before the count check, so " Example.COM
        // " and "example.com" count once.
        var hosts = sequence.Select(host => host.Trim().ToLowerInvariant()).Distinct(StringComparer.Ordinal).ToArray();
        if (hosts.Length > 32 || hosts.Any(host => host.Length == 0 || host.Length > 253 || Uri.CheckHostName(host) == UriHostNameType.Unknown || host.Contains('/') || host.Contains(':')))
            throw new ArgumentException("Enter up to 32 host names, such as example.com, without addresses or paths.");
        return hosts;
    }

    internal static string RequireAccent(object? value) =>
        value is string text && (text.Length == 0 || (text.Length == 7 && text[0] == '#' && text.Skip(1).All(Uri.IsHexDigit)))
            ? text.ToUpperInvariant()
            : throw new ArgumentException("The UI accent must be #RRGGBB or empty.");
}
