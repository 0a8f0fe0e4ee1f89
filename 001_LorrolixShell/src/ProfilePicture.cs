/*
 * Stores, reads and resets one 128×128 PNG per profile, named profile-picture.png, in that
 * profile's data directory. For the selected profile the directory comes from the configured data
 * directory; other ids go through DirectoryFor. Read checks the size and signature of the file,
 * decodes it, and caches the result by path, last write time and length, so an unchanged file is
 * decoded once. Import checks the limits of the source, center-crops it and scales it to 128×128,
 * then writes the new file to a temporary name and moves it into place. Import and Reset both
 * clear the cache entry and raise the static Changed event.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lorrolix.Shell;

/// A user-selected local picture for one profile.
sealed record ProfilePicture(BitmapSource Image, string DataUri);

/// Reads, imports and resets the picture of a profile, kept as a PNG in that
/// profile's data directory.
sealed class ProfilePictureStore(Func<string?, string>? directoryFor = null) {
  /// <summary>
  /// Static, so handlers hear about changes made through any store instance; the argument is the
  /// profile id, with null meaning the default profile.
  /// </summary>
  internal static event Action<string?>? Changed;
  const int MaximumSourceBytes = 4 * 1024 * 1024;
  const int MaximumSavedBytes = 128 * 1024;
  /// <summary>
  /// The eight-byte PNG file signature that ReadPng requires at the start of every file.
  /// </summary>
  static readonly byte[] Signature = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10];
  readonly Func<string?, string> directoryFor = directoryFor ?? (id =>
    ProfilePaths.Matches(id) ? ProfilePaths.DataDirectory : ProfilePaths.DirectoryFor(id));
  /// <summary>
  /// A null Picture is cached as well, so a file that is invalid but unchanged is not decoded
  /// again.
  /// </summary>
  readonly ConcurrentDictionary<string, (long Time, long Size, ProfilePicture? Picture)> cache
    = new(StringComparer.OrdinalIgnoreCase);

  string PicturePath(string? id) {
    // The id must be the exact lowercase "N" form: an uppercase id parses, but it differs from
    // guid.ToString("N"), so it is rejected.
    if (id is not null && (!Guid.TryParseExact(id, "N", out var guid) || guid == Guid.Empty || id != guid.ToString("N")))
      throw new ArgumentException("Invalid profile identifier.");
    var full = Path.Combine(directoryFor(id), "profile-picture.png");
    ProfilePaths.AssertNoLinks(full);
    return full;
  }

  internal ProfilePicture? Read(string? id) {
    try {
      var path = PicturePath(id);
      var info = new FileInfo(path);
      // The size checks run before the file is opened; a file larger than 128 KB is never read.
      if (!info.Exists || info.Length <= 0 || info.Length > MaximumSavedBytes) return null;
      if (cache.TryGetValue(path, out var cached) && cached.Time == info.LastWriteTimeUtc.Ticks && cached.Size == info.Length)
        return cached.Picture;
      ProfilePicture? picture = null;
      using (var stream = File.OpenRead(path)) {
        var bytes = ReadPng(stream, MaximumSavedBytes);
        using var source = new MemoryStream(bytes);
        // OnLoad decodes the frame while the memory stream is still open, so the frame can outlive
        // the stream.
        var frame = new PngBitmapDecoder(source, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad).Frames[0];
        // Any size other than 128×128 yields null, and that null is cached too.
        if (frame.PixelWidth == 128 && frame.PixelHeight == 128) {
          frame.Freeze();
          picture = new ProfilePicture(frame, "data:image/png;base64," + Convert.ToBase64String(bytes));
        }
      }
      cache[path] = (info.LastWriteTimeUtc.Ticks, info.Length, picture);
      return picture;
    } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
      or NotSupportedException or ArgumentException or FormatException) {
      return null;
    }
  }

  /// Decoding happens before replacing the profile file, so an unreadable or malformed
  /// PNG cannot destroy the previous valid picture.
  internal void Import(string? id, string source) {
    var path = PicturePath(id);
    if (!string.Equals(Path.GetExtension(source), ".png", StringComparison.OrdinalIgnoreCase))
      throw new ArgumentException("Choose a PNG picture, up to 4 MB.");
    // Links on the source path are rejected before it is opened.
    ProfilePaths.AssertNoLinks(source);
    byte[] png;
    try {
      using (var file = File.OpenRead(source))
      using (var input = new MemoryStream(ReadPng(file, MaximumSourceBytes))) {
        var original = new PngBitmapDecoder(input, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad).Frames[0];
        // Both limits apply: 4096×4096 passes the side check but gives 16,777,216 pixels, which is
        // over 16,000,000, so it is rejected.
        if (original.PixelWidth is < 16 or > 4096 || original.PixelHeight is < 16 or > 4096
          || (long)original.PixelWidth * original.PixelHeight > 16_000_000)
          throw new ArgumentException("Choose a PNG between 16 and 4096 pixels per side, up to 16 megapixels.");
        // Center-cropped to a square and scaled to 128×128, the only size Read accepts.
        var directSide = Math.Min(original.PixelWidth, original.PixelHeight);
        // For a 300×200 source the side is 200, so the crop starts at x 50 and y 0.
        var cropped = new CroppedBitmap(original, new Int32Rect((original.PixelWidth - directSide) / 2,
          (original.PixelHeight - directSide) / 2, directSide, directSide));
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
          drawing.DrawImage(cropped, new Rect(0, 0, 128, 128));
        var rendered = new RenderTargetBitmap(128, 128, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rendered.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rendered));
        using MemoryStream output = new();
        encoder.Save(output);
        png = output.ToArray();
        // Even after scaling, the encoded file must fit the 128 KB limit that Read enforces.
        if (png.Length > MaximumSavedBytes) throw new ArgumentException("The PNG picture exceeds the saved size limit.");
      }
    } catch (Exception exception) when (exception is NotSupportedException or FormatException) {
      // Decoder errors are turned into ArgumentException, so bad input of any kind reaches callers
      // as that one type; ArgumentExceptions from the checks pass through unchanged.
      throw new ArgumentException("This file could not be read as a PNG picture.", exception);
    }
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    // The unique suffix, together with CreateNew, means an existing file is never overwritten by
    // the temporary write.
    var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
        output.Write(png);
        // The data is flushed to disk before the move, so the file that replaces the old picture
        // is complete.
        output.Flush(true);
      }
      // The target is checked for links again just before the move that replaces it.
      ProfilePaths.AssertNoLinks(path);
      File.Move(temporary, path, overwrite: true);
      cache.TryRemove(path, out _);
    } finally {
      // After a successful move the temporary file no longer exists; on failure it is removed
      // here.
      if (File.Exists(temporary)) File.Delete(temporary);
    }
    // Listeners are told only after the new file is in place.
    Changed?.Invoke(id);
  }

  internal void Reset(string? id) {
    var path = PicturePath(id);
    File.Delete(path);
    cache.TryRemove(path, out _);
    Changed?.Invoke(id);
  }

  /// <summary>
  /// The length is taken from input.Length, so the stream must be seekable; the content must be
  /// longer than the 8-byte signature and no longer than the limit.
  /// </summary>
  static byte[] ReadPng(Stream input, int limit) {
    if (input.Length <= Signature.Length || input.Length > limit)
      throw new ArgumentException("Choose a PNG picture within the displayed size limit.");
    var bytes = new byte[(int)input.Length];
    input.ReadExactly(bytes);
    if (!bytes.AsSpan(0, Signature.Length).SequenceEqual(Signature))
      throw new ArgumentException("Choose a genuine PNG image.");
    return bytes;
  }
}
