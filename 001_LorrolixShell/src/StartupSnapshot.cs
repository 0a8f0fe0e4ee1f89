using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;

namespace Lorrolix.Shell;

/// <summary>
/// The startup splash: a picture of the last ordinary window of a profile whose startup is
/// "restore" and which has no PIN, taken as that window closes and kept encrypted for this Windows
/// user. At the next start it covers the first ordinary window from the moment the window appears
/// until its first page has loaded, so the session seems to be there at once.
/// </summary>
internal static partial class StartupSnapshot
{
    private static Window? cover;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PrintWindow(nint window, nint context, uint flags);

    internal static string PathFor(string? profile) =>
        Path.Combine(ProfilePaths.DirectoryFor(profile), "startup-snapshot.bin");

    /// <summary>
    /// Saves the window's picture, or deletes any saved one when save is false. Failures are only
    /// logged: the next start then opens without a splash.
    /// </summary>
    internal static void SaveOrClear(Window window, bool save)
    {
        var path = PathFor(ProfilePaths.CurrentId);
        try
        {
            ProfilePaths.AssertNoLinks(path);
            var bounds = MediaWindowGeometry.WindowBounds(window);
            if (!save || bounds.Width < 1 || bounds.Height < 1)
            {
                File.Delete(path);
                return;
            }
            using var bitmap = new System.Drawing.Bitmap((int)bounds.Width, (int)bounds.Height);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                var context = graphics.GetHdc();
                // PW_RENDERFULLCONTENT also captures the composited Chromium content.
                try { PrintWindow(new WindowInteropHelper(window).Handle, context, 2); }
                finally { graphics.ReleaseHdc(context); }
            }
            using var png = new MemoryStream();
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, ProtectedData.Protect(png.ToArray(), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            CryptographicException or ExternalException or ArgumentException)
        {
            CrashLog.Write("Startup snapshot not saved", error);
        }
    }

    /// <summary>Called from Chromium's thread when a main frame finishes loading.</summary>
    internal static void PageLoaded() => Application.Current?.Dispatcher.BeginInvoke(Dismiss);

    internal static void Dismiss()
    {
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(Dismiss);
            return;
        }
        var closing = cover;
        cover = null;
        closing?.Close();
    }
}
