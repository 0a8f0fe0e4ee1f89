using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>Base for the payment-card windows: the styled dialog over the boar painting.</summary>
internal class VaultWindow : LorrolixStyledWindow
{
    internal VaultWindow(Window owner, string title, double width, double height)
        : base(owner, title, width, height, "bhimbetka-boar.jpg") { }

    /// <summary>Small muted text, top pixels below what precedes it.</summary>
    protected static TextBlock Small(string text, int top)
    {
        var small = Body(text, Muted, 12.5);
        small.Margin = new Thickness(0, top, 0, 0);
        return small;
    }
}
