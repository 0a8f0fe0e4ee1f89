namespace Lorrolix.Shell;

/// <summary>Keyboard steps through a list of tabs: Ctrl+Tab and Ctrl+1 … Ctrl+9.</summary>
internal static class TabNavigation
{
    /// <summary>
    /// The index one step in direction from current, wrapping at both ends. With no current index
    /// (-1) a forward step gives the first entry and a backward step the last. -1 for an empty list.
    /// </summary>
    internal static int GetRelativeIndex(int count, int current, int direction)
    {
        if (count <= 0) return -1;
        if (current < 0 || current >= count) return direction < 0 ? count - 1 : 0;
        return ((current + Math.Sign(direction)) % count + count) % count;
    }

    /// <summary>Ctrl+1 to Ctrl+8 pick that tab when it exists; Ctrl+9 always picks the last one.</summary>
    internal static int GetNumberedIndex(int count, int number) =>
        count <= 0 || number is < 1 or > 9 ? -1
        : number == 9 ? count - 1
        : number <= count ? number - 1 : -1;
}
