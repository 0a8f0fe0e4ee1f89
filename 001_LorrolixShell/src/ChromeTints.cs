using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>The chrome tint setting: "none", or a #RRGGBB colour washed lightly over the chrome surfaces.</summary>
internal static class ChromeTints
{
    /// <summary>A light theme takes less of the tint, so text keeps its contrast. Anything but a #RRGGBB tint leaves color as it is.</summary>
    internal static Color Mix(Color color, string? tint, bool light)
    {
        if (tint is not { Length: 7 } || tint[0] != '#' || !int.TryParse(tint.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out var rgb))
            return color;
        double share = light ? .08 : .14;
        byte Blend(byte from, int to) => (byte)Math.Round(from + (to - from) * share);
        return Color.FromArgb(color.A, Blend(color.R, rgb >> 16 & 0xFF), Blend(color.G, rgb >> 8 & 0xFF), Blend(color.B, rgb & 0xFF));
    }
}
