using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Lorrolix.Shell;

/// <summary>
/// Cover artwork painted on a round grinding stone, which turns slowly while music plays. Same
/// calls as VinylArtworkView.
/// </summary>
internal sealed class StoneArtworkView : Viewbox, IDisposable
{
    private static readonly Brush Bare = LorrolixStyledWindow.Frozen("#FF6F675D");
    private readonly Ellipse face = new() { Width = 120, Height = 120, Fill = Bare };
    private readonly RotateTransform rotation = new();
    private bool spinning;

    internal StoneArtworkView()
    {
        Stretch = Stretch.Uniform;
        var stone = new Grid { Width = 168, Height = 168, RenderTransformOrigin = new Point(.5, .5), RenderTransform = rotation };
        stone.Children.Add(new Ellipse
        {
            Fill = new RadialGradientBrush(Color.FromRgb(142, 134, 123), Color.FromRgb(64, 58, 52)),
            Stroke = CaveStage.Dark, StrokeThickness = 2,
        });
        stone.Children.Add(face);
        stone.Children.Add(new Ellipse { Width = 12, Height = 12, Fill = CaveStage.Dark });
        Child = stone;
        // Stops the endless animation once the view leaves the tree.
        Unloaded += (_, _) => SetSpinning(false);
    }

    internal void SetArtwork(ImageSource? image) =>
        face.Fill = image is null ? Bare : new ImageBrush(image) { Stretch = Stretch.UniformToFill };

    /// <summary>Stays still while animation is off or high contrast is on.</summary>
    internal void SetSpinning(bool enabled)
    {
        enabled &= ShellMotion.Enabled;
        if (spinning == enabled) return;
        spinning = enabled;
        var angle = rotation.Angle % 360;
        rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        rotation.Angle = angle;
        // One turn every 12 seconds, continuing from where the stone stopped.
        if (enabled)
            rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(angle, angle + 360, TimeSpan.FromSeconds(12)) { RepeatBehavior = RepeatBehavior.Forever });
    }

    public void Dispose()
    {
        SetSpinning(false);
        SetArtwork(null);
    }
}
