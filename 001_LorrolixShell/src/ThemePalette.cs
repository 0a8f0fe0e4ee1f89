namespace Lorrolix.Shell;

/// <summary>The chrome colour presets.</summary>
internal static class ThemePalette
{
    private static readonly string[] Presets = ["charcoal", "black", "stone", "light"];

    /// <summary>A known preset as it is; anything else (an old or damaged setting) becomes charcoal.</summary>
    internal static string NormalizePreset(string? preset) =>
        Presets.FirstOrDefault(known => string.Equals(known, preset?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "charcoal";
}
