namespace Lorrolix.Shell;

/// <summary>Bounded shortcut identity; keys, domains and paths are excluded from the model.</summary>
internal sealed record ShortcutAppearance
{
    /// <summary>
    /// A bare instance gets these defaults: an icon at zoom 1 with automatic, repeating playback.
    /// </summary>
    public string Kind { get; init; } = "icon";
    public string? AssetId { get; init; }
    public double FocalX { get; init; } = 0.5;
    public double FocalY { get; init; } = 0.5;
    public double Zoom { get; init; } = 1;
    public string Playback { get; init; } = "automatic";
    public bool Repeat { get; init; } = true;
}
