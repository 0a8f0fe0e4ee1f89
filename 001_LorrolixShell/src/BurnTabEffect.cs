using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Lorrolix.Shell;

/// <summary>
/// A single element that animates a burn front chewing its way across
/// whatever element it is layered over (the close button). A torn scorch
/// band is painted first, then an ember-coloured edge, then the near-black
/// char, all clipped to the element's own rounded rect so nothing strays
/// into the surrounding UI. Stray embers ride just ahead of the front.
/// While the burn is still under way and the intensity is noticeable,
/// flame tongues rise from the front and ash drifts upward behind it.
/// </summary>
public sealed class BurnTabEffect : FrameworkElement
{
    public static readonly DependencyProperty IsBurningProperty =
        DependencyProperty.Register(
            nameof(IsBurning),
            typeof(bool),
            typeof(BurnTabEffect),
            new FrameworkPropertyMetadata(false, OnBurnChanged));

    public static readonly DependencyProperty EmberColorProperty =
        DependencyProperty.Register(
            nameof(EmberColor),
            typeof(Color),
            typeof(BurnTabEffect),
            new FrameworkPropertyMetadata(
                Color.FromRgb(0xFF, 0x6A, 0x00),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty EmberIntensityProperty =
        DependencyProperty.Register(
            nameof(EmberIntensity),
            typeof(double),
            typeof(BurnTabEffect),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CharProgressProperty =
        DependencyProperty.Register(
            nameof(CharProgress),
            typeof(double),
            typeof(BurnTabEffect),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Brush Char = Fixed(Color.FromRgb(0x10, 0x0D, 0x0C));
    private static readonly Brush Scorch = Fixed(Color.FromRgb(0x3A, 0x20, 0x12));
    private static readonly Brush Core = Fixed(Color.FromRgb(0xFF, 0xDE, 0x8C));
    private static readonly Brush Ash = Fixed(Color.FromRgb(0x78, 0x70, 0x6A));

    public bool IsBurning { get => (bool)GetValue(IsBurningProperty); set => SetValue(IsBurningProperty, value); }

    public Color EmberColor { get => (Color)GetValue(EmberColorProperty); set => SetValue(EmberColorProperty, value); }

    public double EmberIntensity { get => (double)GetValue(EmberIntensityProperty); set => SetValue(EmberIntensityProperty, value); }

    public double CharProgress { get => (double)GetValue(CharProgressProperty); set => SetValue(CharProgressProperty, value); }

    public BurnTabEffect()
    {
        // Tongues and ash are drawn after the rounded clip is popped, so this bounds clip is what
        // keeps them inside the element.
        ClipToBounds = true;
    }

    private static void OnBurnChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        var effect = (BurnTabEffect)target;
        // IsBurning has no AffectsRender flag, so this handler has to invalidate the visual
        // itself. Stopping also clears the animations.
        if (!(bool)args.NewValue)
        {
            effect.ResetVisualState();
        }
        effect.InvalidateVisual();
    }

    /// <summary>
    /// Hands the animated properties back to their XAML bindings and
    /// restores their resting idle values, so the effect shows nothing
    /// the moment burning stops.
    /// </summary>
    internal void ResetVisualState()
    {
        // Each animation is removed first, or it would keep overriding the values set below.
        // SetCurrentValue then writes them without replacing bindings.
        BeginAnimation(EmberColorProperty, null);
        BeginAnimation(EmberIntensityProperty, null);
        BeginAnimation(CharProgressProperty, null);
        // Keep this colour equal to the EmberColor default in its registration.
        SetCurrentValue(EmberColorProperty, Color.FromRgb(0xFF, 0x6A, 0x00));
        SetCurrentValue(EmberIntensityProperty, 0.0);
        SetCurrentValue(CharProgressProperty, 0.0);
    }

    private static SolidColorBrush Fixed(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes are immutable, so the static ones can be shared by every instance.
        brush.Freeze();
        return brush;
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        if (!IsBurning || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }
        double width = ActualWidth, height = ActualHeight;
        double intensity = Math.Clamp(EmberIntensity, 0, 1);
        double burn = Math.Clamp(CharProgress, 0, 1);
        // The radius is capped at half the height, so a short element never gets corners larger
        // than itself.
        double radius = Math.Min(9, height / 2);
        // The frontier runs from -12 at burn 0 to width + 12 at burn 1, so the jagged edge starts
        // off the left side and ends past the right. For width 100 and burn 0.5 it sits at 50.
        double frontier = -12 + (width + 24) * burn;
        // A new brush on each render picks up an animated EmberColor.
        Brush ember = Fixed(EmberColor);
        // Noise is keyed by this step, so the jitter moves in discrete jumps from 0 to 34 rather
        // than every frame. Burn 0.5 gives 17.
        int step = (int)(burn * 34);
        /// Nothing may spill past the element's rounded edge.
        drawing.PushClip(new RectangleGeometry(new Rect(0, 0, width, height), radius, radius));
        // The widest fill is drawn first and each later fill covers it up to its own edge. This
        // leaves a 4.5 px scorch band, then a 4 px ember band, with char behind, so the order
        // matters.
        drawing.DrawGeometry(Scorch, null, Edge(frontier + 7, height, step));
        drawing.DrawGeometry(ember, null, Edge(frontier + 2.5, height, step));
        drawing.DrawGeometry(Char, null, Edge(frontier - 1.5, height, step));
        /// The burn frontier is never a clean line, so a little heat rides just ahead of it.
        for (int i = 0; i < 10; i++)
        {
            // Seed 1 fixes each ember's x for the whole burn. Distance is measured back from the
            // frontier, and only 6 to 70 px is drawn.
            double x = Noise(i, 1) * width;
            double distance = frontier - x;
            if (distance < 6 || distance > 70)
            {
                continue;
            }
            // Opacity falls linearly with distance and flickers between half and full strength at
            // each step. At 35 px it ranges from 0.25 to 0.5.
            drawing.PushOpacity((1 - distance / 70) * (0.5 + 0.5 * Noise(i, step)));
            drawing.DrawRectangle(ember, null,
                new Rect(x, 4 + Noise(i, 2) * (height - 8), 1.5 + Noise(i, 3) * 2.5, 1.4));
            drawing.Pop();
        }
        drawing.Pop();
        // Once fully charred, or with intensity at or below 0.02, tongues and ash are skipped.
        if (burn >= 1 || intensity <= 0.02)
        {
            return;
        }
        /// Flame tongues rising from the frontier, each with a bright core.
        for (int i = 0; i < 5; i++)
        {
            // The feet sit at 98, 78, 58, 38 and 18 percent of the height.
            double foot = height * (0.98 - i * 0.2);
            // This uses the same Bite and step as Edge, so each tongue stands on the drawn edge.
            double x = frontier + Bite(foot / height, step);
            if (x < -4 || x > width + 4)
            {
                continue;
            }
            // Height is 7 to 16 px, scaled by 0.5 to 1 with intensity. Noise 0.5 at intensity 0.5
            // gives 11.5 × 0.75 ≈ 8.6 px.
            double tall = (7 + 9 * Noise(i, step)) * (0.5 + 0.5 * intensity);
            // The negative lean tips the tip 3 to 7 px toward the charred side.
            drawing.DrawGeometry(ember, null, Tongue(x, foot, 4.6, tall, -3 - 4 * Noise(i, step + 9)));
            drawing.DrawGeometry(Core, null, Tongue(x, foot, 2.2, tall * 0.55, -2));
        }
        /// Ash drifting upward behind the frontier.
        for (int i = 0; i < 7; i++)
        {
            // Each fleck's phase cycles 2.6 times over the burn, and offsets of 0.143 (about a
            // seventh) spread the seven flecks apart. At burn 0.5, fleck 0 has phase 0.3.
            double local = (burn * 2.6 + i * 0.143) % 1;
            double x = frontier - 8 - Noise(i, 5) * 26 + Math.Sin(local * 6 + i) * 3;
            // As the phase goes from 0 to 1, y rises from 0.7 of the height to 0.3 of it above the
            // top, while opacity fades to 0.
            double y = height * 0.7 - local * height;
            if (x < 0 || x > width)
            {
                continue;
            }
            drawing.PushOpacity(1 - local);
            // Flecks 0, 3 and 6 use the ember colour.
            drawing.DrawRectangle(i % 3 == 0 ? ember : Ash, null,
                new Rect(x, y, 2.2, 1.6));
            drawing.Pop();
        }
    }

    /// <summary>Dependency-free pseudo-random value in [0, 1), deterministic per seed,
    /// for the ember, tongue and ash placement (sine-hash; avoids a Random instance per frame).</summary>
    private static double Noise(int a, int b)
    {
        double value = Math.Sin(a * 127.1 + b * 311.7 + 11) * 43758.5453;
        return value - Math.Floor(value);
    }

    /// <summary>Horizontal offset of the burn frontier at a relative height: a gentle sine
    /// plus noise, so the frontier meanders like edge fire instead of cutting a straight line.</summary>
    private static double Bite(double at, int step)
    {
        // Since at lies in [0, 1], the noise seed changes only in seven height bands. Dividing
        // step by 2 makes the shape shift half as often. The total offset stays within ±5.5 px.
        return Math.Sin(at * 9 + 1) * 3 + (Noise((int)(at * 6), step / 2) - 0.5) * 5;
    }

    private static Geometry Edge(double x, double height, int step)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            const int n = 8;
            // Starting and closing at x = -20 makes the fill cover everything left of the jagged
            // line. Eight segments give nine points from top to bottom.
            context.BeginFigure(new Point(-20, 0), true, true);
            for (int i = 0; i <= n; i++)
            {
                context.LineTo(new Point(x + Bite((double)i / n, step), height * i / n), true, true);
            }
            context.LineTo(new Point(-20, height), true, true);
        }
        geometry.Freeze();
        return geometry;
    }

    private static Geometry Tongue(double x, double foot, double half, double tall, double lean)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // Two Béziers run from the left foot up to the leaning tip and back to the right foot.
            // The base is 2 × half wide.
            context.BeginFigure(new Point(x - half, foot), true, true);
            context.BezierTo(new Point(x - half - 1, foot - tall * 0.5),
                new Point(x + lean - 1, foot - tall * 0.7), new Point(x + lean, foot - tall), true, true);
            context.BezierTo(new Point(x + lean + 2, foot - tall * 0.6),
                new Point(x + half + 1, foot - tall * 0.4), new Point(x + half, foot), true, true);
        }
        geometry.Freeze();
        return geometry;
    }
}
