using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>
/// The profile button's face: the profile picture cut to a circle, or, without one, an outlined
/// head and shoulders in the button's text colour.
/// </summary>
public sealed class ProfileAvatar : FrameworkElement
{
    public static readonly DependencyProperty PictureProperty =
        DependencyProperty.Register(nameof(Picture), typeof(ImageSource), typeof(ProfileAvatar),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Geometry Person = Geometry.Parse("M8,1 A3,3 0 1 1 8,7 A3,3 0 1 1 8,1 Z M2,15 L2,12 C2,9 14,9 14,12 L14,15");

    static ProfileAvatar() =>
        TextElement.ForegroundProperty.AddOwner(typeof(ProfileAvatar),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public ImageSource? Picture
    {
        get => (ImageSource?)GetValue(PictureProperty);
        set => SetValue(PictureProperty, value);
    }

    protected override void OnRender(DrawingContext drawing)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        var bounds = new Rect((ActualWidth - size) / 2, (ActualHeight - size) / 2, size, size);
        if (Picture is { } picture)
        {
            drawing.DrawEllipse(new ImageBrush(picture) { Stretch = Stretch.UniformToFill }, null,
                new Point(bounds.X + size / 2, bounds.Y + size / 2), size / 2, size / 2);
            return;
        }
        // The 16-unit person outline is scaled to the element.
        var person = Person.Clone();
        person.Transform = new MatrixTransform(size / 16, 0, 0, size / 16, bounds.X, bounds.Y);
        drawing.DrawGeometry(null, new Pen(TextElement.GetForeground(this), 1.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, person);
    }
}
