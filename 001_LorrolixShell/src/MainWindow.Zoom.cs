namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>The app menu's zoom buttons step the active page's zoom down or up by one step.</summary>
    private void AdjustZoom(int change)
    {
        ChangeZoom(Math.Sign(change));
        UpdateZoom();
    }
}
