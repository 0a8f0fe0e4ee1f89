using System.IO;
using System.Windows.Media.Imaging;

namespace Lorrolix.Shell;

internal sealed partial class ModsManagerWindow
{
    /// <summary>
    /// Shows the saved wallpaper. A picture or GIF (its first frame) fills the preview; a video or
    /// the cave wallpaper shows only the hint. previewBackground remembers the file shown, so a
    /// change to another setting does not decode the same picture again.
    /// </summary>
    private void RefreshPreview()
    {
        string name = settings.Current.ModBackground;
        if (name == previewBackground) return;
        previewBackground = name;
        wallpaperPreview.Source = null;
        try
        {
            Uri? source = ModsMediaStore.Resolve(name);
            if (source is null) { previewHint.Text = "Cave wallpaper (default)."; return; }
            if (Path.GetExtension(name).ToLowerInvariant() is ".mp4" or ".webm")
            {
                previewHint.Text = "Muted video wallpaper · it plays on the visible homepage.";
                return;
            }
            // OnLoad reads the whole file at EndInit, so the file is not held open afterwards.
            var image = new BitmapImage();
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelHeight = 190; image.UriSource = source;
            image.EndInit(); image.Freeze();
            wallpaperPreview.Source = image;
            previewHint.Text = "Homepage wallpaper preview.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            previewHint.Text = "The wallpaper preview could not be shown: " + ex.Message;
        }
    }
}
