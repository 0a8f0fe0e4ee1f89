/*
 * Shows the saved startup snapshot over the first ordinary main window of the run. The file for
 * the current profile is decrypted for this Windows user, decoded into a frozen bitmap, and shown
 * in an owned, borderless window that takes no focus or clicks, placed over the owner's bounds.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Lorrolix.Shell;

internal static partial class StartupSnapshot
{
    private static bool shown;

    /// <summary>Runs for every new window; only the first ordinary one of the run gets the cover.</summary>
    internal static void WindowShown()
    {
        // A private or missing main window returns before shown is set, so a later ordinary window
        // still gets its turn.
        if (shown || Application.Current?.MainWindow is not MainWindow { IsPrivateWindow: false } owner) return;
        // Set before any file work, so a missing or unreadable file also uses up the run's single
        // attempt.
        shown = true;
        var path = PathFor(ProfilePaths.CurrentId);
        try
        {
            ProfilePaths.AssertNoLinks(path);
            if (!File.Exists(path)) return;
            var picture = new BitmapImage();
            picture.BeginInit();
            // OnLoad decodes the whole stream during EndInit.
            picture.CacheOption = BitmapCacheOption.OnLoad;
            picture.StreamSource = new MemoryStream(ProtectedData.Unprotect(
                File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
            picture.EndInit();
            picture.Freeze();
            cover = new Window
            {
                Owner = owner, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false, ShowActivated = false, Focusable = false, IsHitTestVisible = false,
                Content = new Image { Source = picture, Stretch = System.Windows.Media.Stretch.Fill },
            };
            cover.Show();
            MediaWindowGeometry.Apply(cover, MediaWindowGeometry.WindowBounds(owner));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            CryptographicException or NotSupportedException or ArgumentException)
        {
            CrashLog.Write("Startup snapshot not shown", error);
            // Closes a cover window already created when a later step throws.
            Dismiss();
        }
    }
}
