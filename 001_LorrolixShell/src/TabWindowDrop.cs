namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// How a window drag by a tab ended: cancelled, or let go; Target is the other window's tab
    /// strip it was let go over, if any. Nested because TabDropTarget is private to the window.
    /// </summary>
    private readonly record struct TabWindowDrop(bool Cancelled, TabDropTarget? Target = null);
}
