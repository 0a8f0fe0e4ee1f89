/*
 * Checks a chosen wordmark picture and imports it, returning the string from the import call. The
 * picture must have an allowed extension, contain no links and be 1 byte to 20 MiB. Still images
 * go to ToolbarIconStore.ImportImage with 1920-pixel and 512-MiB limits. GIFs are checked frame by
 * frame and then passed to ModsMediaStore.Import.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;

namespace Lorrolix.Shell;

/// <summary>
/// Imports image or GIF letters with a 512-MiB decode bound and caps animated
/// letters by both frame count and frame size.
/// </summary>
internal static class WordmarkPictureStore
{
    internal static string Import(string source, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var extension = Path.GetExtension(source).ToLowerInvariant();
        if (extension is not (".png" or ".jpg" or ".jpeg" or ".gif"))
        {
            throw new ArgumentException("Choose a local PNG, JPG or GIF for the LORROLIX letters.");
        }

        ProfilePaths.AssertNoLinks(source);
        var info = new FileInfo(source);
        // The limit is 20 × 1024 × 1024 = 20,971,520 bytes, and empty files are refused.
        if (!info.Exists || info.Length <= 0 || info.Length > 20L * 1024 * 1024)
        {
            throw new ArgumentException("Wordmark pictures must be smaller than 20 MB.");
        }
        if (extension != ".gif")
        {
            return ToolbarIconStore.ImportImage(source, ModsMediaStore.DirectoryPath, 20L * 1024 * 1024, 1920, 1920, false, 512L * 1024 * 1024);
        }

        using (var stream = File.OpenRead(source))
        {
            // DelayCreation defers building frames, so the check reads only the frame count and
            // the pixel sizes.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            var frames = decoder.Frames.Count;
            // For example, a 301-frame GIF or a frame 1,921 pixels wide is rejected.
            if (frames is < 1 or > 300 || decoder.Frames.Any(frame => frame.PixelWidth is < 1 or > 1920 || frame.PixelHeight is < 1 or > 1920))
            {
                throw new ArgumentException("Wordmark GIFs support up to 300 frames at 1920 pixels per side.");
            }
        }

        // The using block has already closed the file before it is opened again here.
        return ModsMediaStore.Import(source, false, cancellation);
    }
}
