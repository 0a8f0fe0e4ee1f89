/*
 * Keeps a content-addressed library of cover pictures and short animations in the profile's
 * Mods/ShortcutMedia folder. An import copies a picked local file into a private staging folder
 * and normalizes it: stills are re-encoded to PNG, and animations go through ModsVideoConverter
 * into a cover PNG plus a WebM clip. The results are hashed with SHA-256 and published under that
 * digest with a JSON metadata file. Resolve re-checks metadata and file sizes on every lookup, and
 * lookups, publishing and removal all run under shortcuts.Gate. A per-id lease count, together
 * with shortcut references and ExtraReference, stops RemoveUnused from deleting an asset still in
 * use.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lorrolix.Shell;

/// <summary>Private validated pictures and short animations, never a caller-supplied path.</summary>
sealed class ShortcutMediaStore
{
    readonly HomeShortcutStore shortcuts;
    /// <summary>
    /// Cap on the summed size of every file in the media folder, checked only when a new asset is
    /// published.
    /// </summary>
    const long LibraryBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Optional extra check used by RemoveUnused; returning true for an id blocks its removal.
    /// </summary>
    internal Func<string, bool>? ExtraReference { get; set; }
    /// <summary>
    /// Lets only one import run at a time, because copying and conversion happen outside Gate.
    /// </summary>
    readonly SemaphoreSlim imports = new(1, 1);
    /// <summary>
    /// Open lease count per asset id, read and written only under Gate; an id with no entry has
    /// zero leases.
    /// </summary>
    readonly Dictionary<string, int> leases = new(StringComparer.Ordinal);
    public ShortcutMediaStore(HomeShortcutStore shortcuts)
    {
        this.shortcuts = shortcuts;
        // Hands Resolve to the shortcut store as its AssetResolver, so it shares this class's
        // validation.
        shortcuts.AssetResolver = Resolve;
    }
    internal string DirectoryPath => ProfilePaths.FilePath("Mods", "ShortcutMedia");
    string StagingPath => ProfilePaths.FilePath("Mods", "ShortcutImport");
    /// <summary>
    /// Ids must be exactly 64 lowercase hex characters, the form of the digest import produces, so
    /// an id cannot contain path separators before it is joined into file names.
    /// </summary>
    internal static bool ValidAssetId(string? id) => id != null && Regex.IsMatch(id, "^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Returns null rather than throwing for a bad id, unreadable or oversized metadata,
    /// inconsistent fields, missing or oversized files, or a byte total that does not match.
    /// </summary>
    public ShortcutAsset? Resolve(string? id)
    {
        lock (shortcuts.Gate)
        {
            if (!ValidAssetId(id)) return null;
            try
            {
                string metaPath = ProfilePaths.FilePath("Mods", "ShortcutMedia", id + ".json");
                // Metadata is read only if it is between 1 and 8192 bytes.
                if (!File.Exists(metaPath) || new FileInfo(metaPath).Length is 0 or > 8192) return null;
                var asset = JsonSerializer.Deserialize<ShortcutAsset>(File.ReadAllBytes(metaPath), HomeShortcutStore.Json);
                // A still needs no clip and a zero duration, within 512x512. An animation needs
                // the clip id.webm, at most 256x256, and a duration above 0 and up to 10 seconds.
                // Both kinds must declare 1 byte to 5 MiB in total.
                if (asset == null || asset.Id != id || asset.Kind is not ("image" or "animation")
                    || asset.Width is < 1 or > 512 || asset.Height is < 1 or > 512 || !double.IsFinite(asset.Duration)
                    || asset.Duration is < 0 or > 10 || asset.Bytes is <= 0 or > 5 * 1024L * 1024
                    || asset.CoverFile != id + ".png"
                    || (asset.Kind == "animation"
                        && (asset.ClipFile != id + ".webm" || asset.Width > 256 || asset.Height > 256 || asset.Duration <= 0))
                    || (asset.Kind == "image" && (asset.ClipFile != null || asset.Duration != 0))) return null;
                string coverPath = ProfilePaths.FilePath("Mods", "ShortcutMedia", asset.CoverFile);
                // Cover limit depends on kind: 2 MiB for a still, 512 KiB for an animation's
                // cover.
                if (!File.Exists(coverPath) || new FileInfo(coverPath).Length <= 0
                    || new FileInfo(coverPath).Length > (asset.Kind == "image" ? 2L * 1024 * 1024 : 512L * 1024))
                    return null;
                long total = new FileInfo(coverPath).Length;
                if (asset.ClipFile is { } clip)
                {
                    string clipPath = ProfilePaths.FilePath("Mods", "ShortcutMedia", clip);
                    if (!File.Exists(clipPath) || new FileInfo(clipPath).Length is <= 0 or > 4L * 1024 * 1024) return null;
                    total += new FileInfo(clipPath).Length;
                }
                // Declared Bytes must equal the real sizes, e.g. a 300000-byte cover plus a
                // 1200000-byte clip must be recorded as 1500000; any change to either file makes
                // the asset unavailable.
                return total == asset.Bytes ? asset : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
                // These failures are logged and treated the same as a missing asset.
                Trace.TraceWarning("Shortcut media unavailable: {0}", e.Message);
                return null;
            }
        }
    }
    /// <summary>
    /// Builds file URIs for the cover and clip from the asset's file names; it takes no lock and
    /// does no validation of its own.
    /// </summary>
    public object Describe(ShortcutAsset asset) => new
    {
        asset.Id, asset.Kind, asset.Width, asset.Height, asset.Duration, asset.Bytes,
        coverUrl = new Uri(ProfilePaths.FilePath("Mods", "ShortcutMedia", asset.CoverFile)).AbsoluteUri,
        clipUrl = asset.ClipFile is { } clip
            ? new Uri(ProfilePaths.FilePath("Mods", "ShortcutMedia", clip)).AbsoluteUri : null
    };
    public IReadOnlyList<ShortcutAsset> List()
    {
        lock (shortcuts.Gate)
        {
            // At most 65 metadata files are examined, and each goes through Resolve, so invalid
            // entries are silently dropped; the nested lock inside Resolve is re-entered by the
            // same thread.
            return Directory.Exists(DirectoryPath)
                ? new DirectoryInfo(DirectoryPath).GetFiles("*.json").Take(65)
                    .Select(file => Resolve(Path.GetFileNameWithoutExtension(file.Name))).OfType<ShortcutAsset>().ToArray()
                : Array.Empty<ShortcutAsset>();
        }
    }
    public ShortcutMediaImport Acquire(string? id)
    {
        // Throws IOException for an unresolvable id. Otherwise it adds one lease that is released
        // only when the AssetLease passed into the returned import is disposed.
        lock (shortcuts.Gate) return LeaseAsset(Resolve(id) ?? throw new IOException("This cover is missing or damaged."));
    }
    public void RemoveUnused(string? id)
    {
        string? staged = null;
        lock (shortcuts.Gate)
        {
            var asset = Resolve(id) ?? throw new IOException("This cover is missing or damaged.");
            // Removal is refused while a shortcut refers to the id, ExtraReference claims it, or
            // any lease is still open.
            if (shortcuts.IsReferenced(id!) || ExtraReference?.Invoke(id!) == true || leases.GetValueOrDefault(id!) != 0)
                throw new InvalidOperationException(
                    "This cover is used by a shortcut or open editor. Reset its artwork and close editors before removing it.");
            // Files are moved, not deleted, into a uniquely named holding folder while Gate is
            // held. Once the cover has moved, Resolve already reports the asset as missing.
            staged = Path.Combine(StagingPath, "remove-" + Guid.NewGuid().ToString("N"));
            ProfilePaths.AssertNoLinks(staged);
            Directory.CreateDirectory(staged);
            string[] files = asset.ClipFile is null ? new[] { asset.CoverFile, id + ".json" }
                : new[] { asset.CoverFile, asset.ClipFile, id + ".json" };
            var moved = new List<(string Original, string Held)>();
            try
            {
                foreach (string file in files)
                {
                    string original = ProfilePaths.FilePath("Mods", "ShortcutMedia", file), held = Path.Combine(staged, file);
                    File.Move(original, held);
                    moved.Add((original, held));
                }
            }
            catch
            {
                // On any failure, files already moved are put back in reverse order, and the
                // original error is rethrown.
                foreach (var item in moved.AsEnumerable().Reverse()) File.Move(item.Held, item.Original);
                throw;
            }
        }
        // Deletion of the held files happens after Gate is released; failures are only logged,
        // leaving the holding folder behind.
        try
        {
            ProfilePaths.AssertNoLinks(staged!);
            Directory.Delete(staged!, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Removed cover cleanup: {0}", e.Message);
        }
    }
    public async Task<ShortcutMediaImport> ImportAsync(string? pickedSource, ShortcutImportOptions options,
        IProgress<string> progress, CancellationToken cancellation)
    {
        // The wait comes before the try, so a cancelled wait never reaches the Release in finally.
        await imports.WaitAsync(cancellation).ConfigureAwait(false);
        string? staging = null;
        try
        {
            string extension = Path.GetExtension(pickedSource)!.ToLowerInvariant();
            if (extension is not (".png" or ".jpg" or ".jpeg" or ".gif" or ".mp4" or ".webm"))
                throw new ArgumentException("Choose PNG/JPG, GIF, MP4 or WebM.");
            // Videos may be up to 200 MiB, while stills and GIFs may be up to 25 MiB.
            long limit = extension is ".mp4" or ".webm" ? 200L * 1024 * 1024 : 25L * 1024 * 1024;
            string source = Path.GetFullPath(pickedSource!);
            // Network (UNC) paths are rejected, and the source must pass the link check before it
            // is opened.
            if (new Uri(source).IsUnc) throw new ArgumentException("Choose a regular local file.");
            ProfilePaths.AssertNoLinks(source);
            staging = Path.Combine(StagingPath, Guid.NewGuid().ToString("N"));
            ProfilePaths.AssertNoLinks(staging);
            Directory.CreateDirectory(staging);
            string copy = Path.Combine(staging, "source" + extension), cover = Path.Combine(staging, "cover.png");
            await using (FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true))
            {
                // Size is checked on the opened stream, and the copy uses CreateNew, so an
                // existing file in the staging folder is never overwritten.
                if (input.Length <= 0 || input.Length > limit) throw new ArgumentException($"Choose a file up to {limit / 1024 / 1024} MB.");
                await using FileStream output = new(copy, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true);
                await input.CopyToAsync(output, cancellation).ConfigureAwait(false);
            }
            // GIFs count as animations and go through the video converter, which writes both
            // clip.webm and cover.png.
            bool animation = extension is ".gif" or ".mp4" or ".webm";
            int width; int height; double duration = 0; string? clip = null;
            if (animation)
            {
                clip = Path.Combine(staging, "clip.webm");
                progress.Report("Preparing a muted cover, at most 10 seconds, 256 pixels and 24 fps.");
                var converted = await ModsVideoConverter.ConvertShortcutAsync(copy, clip, cover, options, progress, cancellation)
                    .ConfigureAwait(false);
                width = converted.Width; height = converted.Height; duration = converted.Duration;
            }
            else
            {
                progress.Report("Preparing picture cover…");
                (width, height) = await Task.Run(() => NormalizeImage(copy, cover, cancellation), cancellation).ConfigureAwait(false);
            }
            cancellation.ThrowIfCancellationRequested();
            string digest;
            // The digest covers the cover bytes, then the clip bytes, so identical normalized
            // output always maps to the same id.
            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                foreach (string file in clip == null ? new[] { cover } : new[] { cover, clip })
                {
                    using FileStream input = File.OpenRead(file);
                    var bytes = new byte[65536];
                    int n;
                    while ((n = input.Read(bytes)) > 0) { cancellation.ThrowIfCancellationRequested(); hash.AppendData(bytes, 0, n); }
                }
                digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }
            long total = new FileInfo(cover).Length + (clip == null ? 0 : new FileInfo(clip).Length);
            var asset = new ShortcutAsset(digest, animation ? "animation" : "image", width, height, duration, total,
                digest + ".png", clip == null ? null : digest + ".webm");
            lock (shortcuts.Gate)
            {
                // Last cancellation point; once publishing starts, it is not interrupted by
                // cancellation.
                cancellation.ThrowIfCancellationRequested();
                // An asset with the same digest that already exists is reused and leased; the new
                // staged files are discarded in finally.
                if (Resolve(digest) is { } existing) return LeaseAsset(existing);
                Directory.CreateDirectory(DirectoryPath);
                ProfilePaths.AssertNoLinks(DirectoryPath);
                var existingFiles = new DirectoryInfo(DirectoryPath).GetFiles();
                byte[] payload = JsonSerializer.SerializeToUtf8Bytes(asset, HomeShortcutStore.Json);
                // Allows up to 64 metadata files and caps the folder at 128 MiB, counting existing
                // files, the new files and the metadata. For example, 120 MiB already stored plus
                // a 9 MiB import is refused.
                if (existingFiles.Count(file => file.Extension == ".json") >= 64
                    || existingFiles.Sum(file => file.Length) + total + payload.Length > LibraryBytes)
                    throw new IOException("The cover library has reached 64 sets or 128 MB. Remove unused covers before importing another.");
                // The metadata is written last, so Resolve cannot find the asset until its media
                // files are in place. On failure, the media files already moved are deleted.
                var published = new List<string>();
                try
                {
                    string target = ProfilePaths.FilePath("Mods", "ShortcutMedia", asset.CoverFile);
                    File.Move(cover, target);
                    published.Add(target);
                    if (clip != null)
                    {
                        target = ProfilePaths.FilePath("Mods", "ShortcutMedia", asset.ClipFile!);
                        File.Move(clip, target);
                        published.Add(target);
                    }
                    HomeShortcutStore.AtomicWrite(ProfilePaths.FilePath("Mods", "ShortcutMedia", digest + ".json"), payload);
                    // The new asset is leased before Gate is released, so RemoveUnused cannot
                    // remove it in between.
                    return LeaseAsset(asset);
                }
                catch
                {
                    foreach (var file in published) if (File.Exists(file)) File.Delete(file);
                    throw;
                }
            }
        }
        finally
        {
            // Staging is cleaned up on every path, including reuse and failure, and the semaphore
            // is always released afterwards.
            if (staging != null)
                try
                {
                    ProfilePaths.AssertNoLinks(staging); if (Directory.Exists(staging)) Directory.Delete(staging, true);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Trace.TraceWarning("Cover staging cleanup: {0}", e.Message);
                }
            imports.Release();
        }
    }
    /// <summary>
    /// Callers must hold Gate, because the count is changed without taking the lock here.
    /// </summary>
    ShortcutMediaImport LeaseAsset(ShortcutAsset asset)
    {
        leases[asset.Id] = leases.GetValueOrDefault(asset.Id) + 1;
        return new ShortcutMediaImport(asset, new AssetLease(() =>
        {
            lock (shortcuts.Gate)
            {
                int count = leases.GetValueOrDefault(asset.Id);
                // When the last lease is released the entry is removed, keeping the dictionary
                // limited to ids with open leases.
                if (count <= 1) leases.Remove(asset.Id);
                else leases[asset.Id] = count - 1;
            }
        }));
    }
    sealed class AssetLease(Action release) : IDisposable
    {
        Action? callback = release;
        /// <summary>
        /// Interlocked.Exchange clears the callback, so repeated or concurrent Dispose calls
        /// release the count only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref callback, null)?.Invoke();
    }
    static (int Width, int Height) NormalizeImage(string source, string target, CancellationToken cancellation)
    {
        using FileStream input = File.OpenRead(source);
        var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.None);
        // The decoder is chosen from the file's content, so a file with a .png or .jpg name that
        // holds another format is rejected here.
        if (decoder is not (PngBitmapDecoder or JpegBitmapDecoder)) throw new ArgumentException("Choose a valid PNG or JPEG picture.");
        if (decoder.Frames.Count != 1) throw new ArgumentException("Choose a still PNG or JPEG picture.");
        var frame = decoder.Frames[0];
        // Width and height are multiplied as long to avoid overflow; 16 million decoded pixels is
        // the limit.
        if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 || (long)frame.PixelWidth * frame.PixelHeight > 16_000_000)
            throw new ArgumentException("The picture exceeds the 16 megapixel decoded limit.");
        cancellation.ThrowIfCancellationRequested();
        // Longer side is scaled down to at most 512, e.g. 2048x1024 gives a scale of 0.25 and
        // 512x256. Smaller pictures keep a scale of 1 and are used unchanged.
        double scale = Math.Min(1, 512d / Math.Max(frame.PixelWidth, frame.PixelHeight));
        BitmapSource normalized = scale < 1 ? new TransformedBitmap(frame, new ScaleTransform(scale, scale)) : frame;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(normalized));
        // CreateNew refuses to overwrite, and Flush(true) pushes the PNG to disk before its length
        // is compared with the 2 MiB still limit that Resolve also enforces.
        using (var output = new FileStream(target, FileMode.CreateNew))
        {
            encoder.Save(output); output.Flush(true);
            long written = output.Length;
            if (written is <= 0 or > 2L * 1024 * 1024)
                throw new IOException("The normalized picture exceeds 2 MB. Choose a simpler picture.");
        }
        cancellation.ThrowIfCancellationRequested();
        // The size returned is that of the normalized bitmap, which is what the metadata records.
        return (normalized.PixelWidth, normalized.PixelHeight);
    }
}
