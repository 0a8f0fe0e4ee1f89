namespace Lorrolix.Shell;

/// <summary>
/// Design choices fixed for this build. Each names a variant the interface code can draw; the
/// values below are the ones this build ships with.
/// </summary>
internal static class UiOptions
{
    /// <summary>Hides the player, music and dock buttons by default as well.</summary>
    internal static readonly bool FewerToolbarIcons = false;
    /// <summary>Reordered tabs slide to their new places.</summary>
    internal static readonly bool TabSlide = true;
    /// <summary>A chip in the address bar names the search note the typed text matches.</summary>
    internal static readonly bool NoteChip = true;
    /// <summary>The empty bookmarks bar shows a quiet italic hint instead of a button.</summary>
    internal static readonly bool PlainBookmarksHint = false;
    /// <summary>Private windows use the charred torch palette instead of the neutral one.</summary>
    internal static readonly bool PrivateTorchChrome = false;
    /// <summary>The default theme uses warm browns instead of neutral greys.</summary>
    internal static readonly bool WarmChrome = false;
}
