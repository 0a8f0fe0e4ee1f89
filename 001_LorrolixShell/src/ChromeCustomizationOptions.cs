/*
 * Immutable chrome appearance settings; callers override chosen values through object initializers
 * or with-expressions, keeping the other defaults.
 */
namespace Lorrolix.Shell;

public sealed record ChromeCustomizationOptions()
{
    public string Font { get; init; } = "modern";

    /// <summary>
    /// These string settings start as empty strings.
    /// </summary>
    public string Background { get; init; } = "";
    public string Input { get; init; } = "";
    public string Text { get; init; } = "";

    /// <summary>
    /// Radii and sizes are plain doubles with no range checks.
    /// </summary>
    public double ButtonRadius { get; init; } = 8;
    public double AddressRadius { get; init; } = 16;

    public string Hover { get; init; } = "";
    public string Menu { get; init; } = "";
    public string Divider { get; init; } = "";
    public string SelectedTab { get; init; } = "";

    public string Density { get; init; } = "normal";

    public double IconSize { get; init; } = 16;
    public double TextSize { get; init; } = 12;
}
