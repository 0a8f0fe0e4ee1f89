namespace Lorrolix.Shell;

/// <summary>
/// What the caveman holds. None is 0, so a CavePose whose Tool is never set holds nothing.
/// </summary>
public enum CaveTool { None, Club, Spear, Stone, Slab, Brush, Torch }
