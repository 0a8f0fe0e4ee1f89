using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Lorrolix.Shell;

/// <summary>A short burst of sparks played when Count changes. Sparks are painted rather than built from elements.</summary>
public sealed class WakeSpark : FrameworkElement
{
    static readonly Brush Hot = Brushes.Moccasin;
    static readonly Brush Ember = Brushes.DarkOrange;

    /// <summary>
    /// Count only triggers the burst. Any change to a non-zero value starts it, and setting the
    /// same value does nothing. A spark not yet loaded, such as a new tab header taking its first
    /// value, plays none.
    /// </summary>
    public static readonly DependencyProperty CountProperty =
        DependencyProperty.Register(nameof(Count), typeof(int), typeof(WakeSpark), new(0, Woken));
    /// <summary>
    /// The default of 1 means idle and draws nothing. AffectsRender repaints on every animation
    /// tick.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(WakeSpark),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public int Count { get => (int)GetValue(CountProperty); set => SetValue(CountProperty, value); }
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }

    static void Woken(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if ((int)args.NewValue == 0 || !ShellMotion.Enabled || !((WakeSpark)target).IsLoaded)
        {
            return;
        }
        ((WakeSpark)target).BeginAnimation(ProgressProperty, new DoubleAnimation(0, 1,
            TimeSpan.FromMilliseconds(620)) { FillBehavior = FillBehavior.Stop });
    }

    protected override void OnRender(DrawingContext drawing)
    {
        if (Progress >= 1 || ActualHeight <= 0)
        {
            return;
        }
        // Ease-out movement: a Progress of 0.5 gives a distance of 0.75.
        double distance = 1 - Math.Pow(1 - Progress, 2);
        var point = new Point(16, ActualHeight / 2);
        drawing.PushOpacity(1 - Progress);
        // Nine sparks 40 degrees apart, offset by 0.3 radians. Their reach grows from 5 to 17, 22
        // or 27, and their length shrinks from 4 to 1.5.
        for (int i = 0; i < 9; i++)
        {
            double angle = (i * 40) * Math.PI / 180 + .3;
            double r = 5 + distance * (12 + i % 3 * 5), length = 4 - 2.5 * Progress;
            drawing.PushTransform(new RotateTransform(angle * 180 / Math.PI, point.X, point.Y));
            drawing.DrawRectangle(i % 2 == 0 ? Hot : Ember, null,
                new Rect(point.X + r, point.Y - .8, length, 1.6));
            drawing.Pop();
        }
        drawing.Pop();
    }
}
