/*
 * Draws a vinyl record from vector shapes and can spin it and show cover artwork. The record can
 * optionally sit half under a square sleeve. The constructor builds every shape once, and later
 * calls only swap brushes or restart the rotation animation on the shared RotateTransform. A
 * single image source feeds both the sleeve and the centre label. Spinning stops when the view
 * unloads or is disposed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Lorrolix.Shell;

/// <summary>Vector LP record with an optional sleeve that shows the cover artwork.</summary>
internal sealed class VinylArtworkView : Viewbox, IDisposable
{
    private readonly ImageBrush sleeveCover = new() { Stretch = Stretch.UniformToFill };
    private readonly ImageBrush labelCover = new() { Stretch = Stretch.UniformToFill };
    private readonly Border sleeve;
    private readonly Ellipse label;
    /// <summary>
    /// Attached to the record canvas as its RenderTransform around the centre, and SetSpinning
    /// animates its Angle.
    /// </summary>
    private readonly RotateTransform rotation = new();
    private bool spinning;

    internal ImageSource? Artwork => sleeveCover.ImageSource;
    internal bool IsSpinning => spinning;

    internal VinylArtworkView(bool withSleeve)
    {
        Stretch = Stretch.Uniform;
        // With a sleeve the canvas is 254 wide: the sleeve spans 0 to 168 and the 164-wide record
        // starts at 88, ending at 252, so it tucks under the sleeve's right half. Without a sleeve
        // the canvas is 168 wide and the record starts at 2.
        var canvas = new Canvas { Width = withSleeve ? 254 : 168, Height = 184 };
        var record = new Canvas
        {
            Width = 164, Height = 164,
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = rotation
        };
        Canvas.SetLeft(record, withSleeve ? 88 : 2);
        Canvas.SetTop(record, 10);
        record.Children.Add(new Ellipse
        {
            Width = 164, Height = 164,
            Fill = new RadialGradientBrush(Color.FromRgb(36, 36, 38), Color.FromRgb(7, 7, 8)),
            Stroke = new SolidColorBrush(Color.FromRgb(76, 76, 80)), StrokeThickness = 1
        });
        // Draws ten grooves, sized from 148 down to 76 in steps of 8. Each is centred by (164 -
        // size) / 2, so 148 is offset by 8.
        for (var size = 148; size >= 74; size -= 8)
        {
            var groove = new Ellipse { Width = size, Height = size };
            groove.Stroke = new SolidColorBrush(Color.FromArgb(75, 106, 106, 110));
            groove.StrokeThickness = .7;
            Canvas.SetLeft(groove, (164 - size) / 2.0);
            Canvas.SetTop(groove, (164 - size) / 2.0);
            record.Children.Add(groove);
        }
        record.Children.Add(new Path
        {
            Data = Geometry.Parse("M16,52 A72,72 0 0 1 52,16 M20,59 A66,66 0 0 1 59,20 M112,149 A72,72 0 0 1 149,112"),
            Stroke = new SolidColorBrush(Color.FromArgb(65, 235, 235, 245)), StrokeThickness = 3
        });
        // The 57-wide label at 53.5 and the 7-wide hole at 78.5 both centre on 82, the middle of
        // the 164-wide record.
        label = new Ellipse
        {
            Width = 57, Height = 57,
            Fill = new SolidColorBrush(Color.FromRgb(232, 224, 213)),
            Stroke = new SolidColorBrush(Color.FromRgb(11, 11, 12)), StrokeThickness = 1
        };
        Canvas.SetLeft(label, 53.5); Canvas.SetTop(label, 53.5);
        record.Children.Add(label);
        var hole = new Ellipse
        {
            Width = 7, Height = 7, Fill = Brushes.Black,
            Stroke = new SolidColorBrush(Color.FromRgb(193, 189, 183)), StrokeThickness = 1
        };
        Canvas.SetLeft(hole, 78.5); Canvas.SetTop(hole, 78.5);
        record.Children.Add(hole);
        canvas.Children.Add(record);
        // The stock sleeve is printed; a real cover replaces the print.
        var handle = new Grid();
        handle.Children.Add(new Border
        {
            Background = new LinearGradientBrush(Color.FromRgb(45, 42, 39), Color.FromRgb(19, 18, 17), 45)
        });
        handle.Children.Add(new TextBlock
        {
            Text = "LORROLIX\nRECORDS", FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center,
            Opacity = .75
        });
        // Added after the record, so it draws on top of it. It is still built when collapsed, so
        // SetArtwork can always use it.
        sleeve = new Border
        {
            Width = 168, Height = 168, Child = handle,
            BorderBrush = new SolidColorBrush(Color.FromRgb(94, 88, 80)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Visibility = withSleeve ? Visibility.Visible : Visibility.Collapsed,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 4, Opacity = .5 }
        };
        Canvas.SetTop(sleeve, 8);
        canvas.Children.Add(sleeve);
        Child = canvas;
        // Stops the animation when the view leaves the tree.
        Unloaded += (_, _) => SetSpinning(false);
    }

    internal void SetArtwork(ImageSource? image)
    {
        // Both brushes share one image, and Artwork reads it back from the sleeve brush.
        sleeveCover.ImageSource = labelCover.ImageSource = image;
        sleeve.Background = image == null ? null : sleeveCover;
        if (sleeve.Child is UIElement decoration)
        {
            // Hidden rather than Collapsed keeps the print's layout while the cover shows through
            // the sleeve's background.
            decoration.Visibility = image == null ? Visibility.Visible : Visibility.Hidden;
        }
        // A null image restores the plain cream label.
        label.Fill = image == null
            ? new SolidColorBrush(Color.FromRgb(232, 224, 213)) : labelCover;
    }

    internal void SetSpinning(bool enabled)
    {
        // A request to spin is dropped when the system turns off client-area animation or uses
        // high contrast, so the call then acts as a stop.
        enabled &= SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;
        // An unchanged state returns early, so repeated calls do not restart the turn.
        if (spinning == enabled)
        {
            return;
        }
        spinning = enabled;
        // Angle returns the animated value. After the animation is removed, storing angle % 360 as
        // the base keeps the record where it stopped; for example 450 becomes 90, and the next
        // turn runs from 90 to 450.
        var angle = rotation.Angle;
        rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        rotation.Angle = angle % 360;
        if (enabled)
        {
            // One full turn every 8 seconds, which is 7.5 turns a minute, repeated forever.
            rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(
                rotation.Angle, rotation.Angle + 360, TimeSpan.FromSeconds(8))
            { RepeatBehavior = RepeatBehavior.Forever });
        }
    }

    public void Dispose()
    {
        // Stops the spin and clears both brushes, so the stock sleeve print and cream label
        // return.
        SetSpinning(false);
        SetArtwork(null);
    }
}
