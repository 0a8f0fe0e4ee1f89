using System.IO;

namespace Lorrolix.Shell;

/// <summary>Imports the local media of the Mods editor into the profile, each under the hash of its content.</summary>
internal static class AppearanceMediaStore
{
    /// <summary>Music (MP3) or a wallpaper picture into the Mods media folder.</summary>
    internal static string Import(string path) =>
        ModsMediaStore.Import(path, Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase));

    /// <summary>A clock face picture; an animated GIF stays animated.</summary>
    internal static string ImportClockFace(string path) =>
        ToolbarIconStore.ImportImage(path, ModsMediaStore.DirectoryPath, maxWidth: 1024, maxHeight: 1024, animated: true);

    /// <summary>A picture or GIF shown in place of the LORROLIX letters.</summary>
    internal static string ImportWordmark(string path) => WordmarkPictureStore.Import(path, CancellationToken.None);

    /// <summary>A toolbar icon (at most 512 pixels a side) or, for a tab, a tab background picture.</summary>
    internal static string ImportToolbarIcon(string path, bool tab) => tab
        ? TabSkinStore.ImportImage(path)
        : ToolbarIconStore.ImportImage(path, ToolbarIconStore.DirectoryPath, 2L * 1024 * 1024, 512, 512);
}
