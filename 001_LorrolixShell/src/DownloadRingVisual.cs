using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>The colour of the download progress ring and bars, from the appearance setting.</summary>
internal static class DownloadRingVisual
{
    /// <summary>A frozen brush of a #RRGGBB setting; anything else gives the default red.</summary>
    internal static Brush ColorBrush(string? hex)
    {
        Color color;
        try { color = hex is { Length: 7 } && hex[0] == '#' ? (Color)ColorConverter.ConvertFromString(hex) : Color.FromRgb(0xE5, 0x39, 0x35); }
        catch (FormatException) { color = Color.FromRgb(0xE5, 0x39, 0x35); }
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
