/*
 * Records holding user-chosen shell visuals (shortcut appearance, toolbar icon slots, tab
 * background skins and clock widget options), of which only the clock options can be checked as a
 * whole, through Validate.
 */
using System;


namespace Lorrolix.Shell;

public sealed record ShortcutVisual(
    string Id,
    string Shape = "",
    string Kind = "inherit",
    string AssetId = null,
    double? FocalX = null,
    double? FocalY = null,
    double? Zoom = null);

public sealed record ToolbarIconAssignment(string Slot, string Asset);

public sealed record TabSkinOptions(string Image = "", string Video = "", double Dim = 0.65d);

/// <summary>Versioned visual options for the built-in clock widget.</summary>
public sealed record ClockCustomizationOptions
{
    public ClockCustomizationOptions() { }
    public string Style { get; init; } = "digital";
    public string FaceAsset { get; init; } = "";
    public double Size { get; init; } = 200d;
    public bool ShowNumbers { get; init; } = true;
    public bool ShowSeconds { get; init; } = true;
    public bool SmoothHands { get; init; } = true;
    public string FaceColor { get; init; } = "#181818";
    public string HandColor { get; init; } = "#F5F5F5";
    public string AccentColor { get; init; } = "#A77348";
    public double FaceOpacity { get; init; } = 1d;

    /// <summary>
    /// Accepts only "#" followed by exactly six hex digits, so "#A77348" passes while "#FFF",
    /// "#A77348FF" and null fail.
    /// </summary>
    internal static bool Color(string? value) => value is not null && System.Text.RegularExpressions.Regex.IsMatch(value, "^#[0-9a-fA-F]{6}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Rejects the whole object with one ArgumentException when any rule fails; IsFinite runs
    /// before each range test because NaN fails both comparisons and would otherwise pass, e.g.
    /// Size 96 or 360 passes but 95.9 fails.
    /// </summary>
    internal static void Validate(ClockCustomizationOptions? o)
    { if (o is null || o.Style is not ("digital" or "watch" or "wall") || !ModsCustomizationOptions.Asset(o.FaceAsset, new[] { "png", "jpg", "jpeg", "gif" }) || !double.IsFinite(o.Size) || o.Size is < 96 or > 360 || !double.IsFinite(o.FaceOpacity) || o.FaceOpacity is < 0 or > 1 || !Color(o.FaceColor) || !Color(o.HandColor) || !Color(o.AccentColor)) throw new ArgumentException("Choose a supported clock style, local face and readable colors."); }
}
