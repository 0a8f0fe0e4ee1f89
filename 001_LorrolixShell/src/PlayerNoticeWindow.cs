using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>A short notice with one OK button, for the media player and the card flow.</summary>
internal sealed class PlayerNoticeWindow : LorrolixStyledWindow
{
    protected override bool CanEscape => true;

    internal PlayerNoticeWindow(MainWindow owner, string heading, string text) : base(owner, heading, 460, 280, "bhimbetka-hunt.jpg")
    {
        var layout = new StackPanel { Margin = new Thickness(36, 4, 36, 24) };
        layout.Children.Add(Heading(heading, 22));
        layout.Children.Add(Body(text, Muted, 13.5));
        var ok = Primary("OK", Close);
        ok.IsDefault = true;
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Margin = new Thickness(0, 22, 0, 0);
        layout.Children.Add(ok);
        Show(layout, true);
        Loaded += (_, _) => ok.Focus();
    }
}
