/*
 * Immutable per-element style values; defaults are fully opaque, shown, with zero background
 * opacity.
 */
namespace Lorrolix.Shell;

public sealed record CanvasElementStyle(
    string Id,
    string Color = "#F5F5F5",
    double FontSize = 16,
    double Opacity = 1,
    string Font = "inherit",
    string Background = "#181818",
    double BackgroundOpacity = 0,
    double Radius = 12,
    bool Hidden = false
);
