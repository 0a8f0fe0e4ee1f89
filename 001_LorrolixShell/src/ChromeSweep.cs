using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Lorrolix.Shell;

/// <summary>
/// A cover laid over a browser window while its chrome changes underneath, so the change shows as
/// one smooth step instead of a flicker of half-laid-out views. Fade lifts it in place; Sweep wipes
/// it away to the side, for a theme change.
/// </summary>
internal sealed class ChromeSweep
{
    private readonly Window cover;

    private ChromeSweep(Window cover) => this.cover = cover;

    /// <summary>Null when motion is off or the window is not on screen; the change then simply happens.</summary>
    internal static ChromeSweep? Cover(Window owner, bool motion = true)
    {
        if (!motion || !owner.IsVisible || owner.WindowState == WindowState.Minimized || owner.ActualWidth < 1
            || PresentationSource.FromVisual(owner)?.CompositionTarget is not { } target) return null;
        var origin = target.TransformFromDevice.Transform(owner.PointToScreen(new Point(0, 0)));
        var cover = new Window
        {
            Owner = owner, WindowStyle = WindowStyle.None, AllowsTransparency = true, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, ShowActivated = false, Focusable = false, Left = origin.X, Top = origin.Y,
            Width = owner.ActualWidth, Height = owner.ActualHeight,
            Background = owner.TryFindResource("ChromeBackground") as Brush ?? owner.Background ?? Brushes.Black,
            RenderTransform = new TranslateTransform(),
        };
        cover.Show();
        return new ChromeSweep(cover);
    }

    internal void Fade() => Animate(cover, UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)));

    internal void Sweep() => Animate(cover.RenderTransform, TranslateTransform.XProperty,
        new DoubleAnimation(cover.Width, TimeSpan.FromMilliseconds(280)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } });

    private void Animate(IAnimatable target, DependencyProperty property, DoubleAnimation animation)
    {
        // The animation starts after the changed chrome has had a frame to lay out.
        animation.BeginTime = TimeSpan.FromMilliseconds(40);
        animation.Completed += (_, _) => cover.Close();
        target.BeginAnimation(property, animation);
    }
}
