using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace Lorrolix.Shell;

/// <summary>
/// The little orthographic theatre: a painted wall, a ground line, and whatever the
/// scene's draw callback puts on it.
///
/// Frames, not rigging. Every frame is the whole man, posed in <see cref="CaveMan"/>,
/// and the stage clears and redraws a dozen times a second.
///
/// <see cref="Moving"/> freezes the stage, and it also stands still while hidden,
/// while shell motion is off, and under the reduce-motion switch.
/// </summary>
public sealed class CaveStage : Canvas
{
    /// <summary>
    /// This interval is about 83 ms, 12 frames a second. Background priority lets input and layout
    /// go ahead of a tick.
    /// </summary>
    private readonly DispatcherTimer timer = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromMilliseconds(1000.0 / 12),
    };

    private readonly Action<CaveStage> draw;
    private bool moving = true;

    private static ImageSource? sleepingMark;
    private static ImageSource? sleeping;
    private static readonly Dictionary<string, Brush> walls = new();

    internal double ManScale { get; init; } = 0.7;

    internal CaveStage(double width, double height, double ground,
        Action<CaveStage> draw, string? painting = "bhimbetka-hunt.jpg")
    {
        Width = width;
        Height = height;
        Ground = ground;
        this.draw = draw;
        ClipToBounds = true;
        // The stage takes no clicks, so they pass through to whatever lies beneath it.
        IsHitTestVisible = false;
        if (painting is not null) Background = Wall(painting);

        timer.Tick += (_, _) => { Tick++; Redraw(); };
        IsVisibleChanged += (_, _) => Update();
        // Loaded goes through Update again, so a reattached stage resumes only if it still may
        // move.
        Unloaded += (_, _) => timer.Stop();
        Loaded += (_, _) => Update();
    }

    internal double Ground { get; }

    /// <summary>Which frame we are on; the draw callback poses by it.</summary>
    internal int Tick { get; set; }

    /// <summary>Every other frame -- six beats a second.</summary>
    internal int Two => Tick / 2;

    internal bool Moving { get => moving; set { moving = value; Update(); } }

    private void Update()
    {
        // All four conditions must hold for the timer to run. A change to any of them that doesn't
        // come through Moving, visibility or Loaded only takes effect at the next Update.
        var run = moving && IsVisible && ShellMotion.Enabled && !ShellMotion.GetReduceMotion(this);
        if (run && !timer.IsEnabled) timer.Start();
        else if (!run) timer.Stop();
        // This redraws even when frozen, so a paused or reduced-motion stage still shows its
        // current frame.
        if (IsVisible) Redraw();   // a fresh frame whenever it shows; the timer stops behind a closed window
    }

    internal void Redraw()
    {
        // Each frame starts empty, so the draw callback must add everything it wants seen, every
        // time.
        Children.Clear();
        draw(this);
    }

    internal void Add(UIElement element, double x, double y)
    {
        SetLeft(element, x);
        SetTop(element, y);
        Children.Add(element);
    }

    /// <summary>The dressed man, feet on the ground, optionally lifted above the shadow.</summary>
    /// <param name="scale">This scene's man scale; defaults to the stage's <see cref="ManScale"/>.</param>
    internal void Man(CavePose pose, double feetX, double lift = 0, bool left = false, double? scale = null)
    {
        var s = scale ?? ManScale;
        // The shadow is centred under feetX and stays on the ground while lift raises only the
        // man. At scale 0.7 it is 54.6 wide, starting 27.3 left of the feet.
        Add(new Ellipse { Width = 78 * s, Height = 10 * s, Fill = Shadow }, feetX - 39 * s, Ground - 5 * s);
        var man = new Image
        {
            Source = Dressed(pose, left),
            Width = CaveMan.Frame.Width * s, Height = CaveMan.Frame.Height * s, Stretch = Stretch.Fill,
        };
        RenderOptions.SetBitmapScalingMode(man, BitmapScalingMode.HighQuality);
        Add(man, feetX + CaveMan.Frame.Left * s, Ground + CaveMan.Frame.Top * s - lift);
    }

    /// <summary>The brushes to dress this stage's man in instead of his own; null keeps his own.</summary>
    internal (Brush Fur, Brush Mark, Brush Hair)? Furs { get; init; }

    /// <summary>A pose drawn in this stage's <see cref="Furs"/>.</summary>
    internal ImageSource Picture(CavePose pose, bool left = false) => Dressed(pose, left);

    /// <summary>The dressed frame -- the furs are swapped in for the one drawing, then put back.</summary>
    private ImageSource Dressed(CavePose pose, bool left)
    {
        if (Furs is not { } f) return CaveMan.Draw(pose, left);
        var keep = (CaveMan.Fur, CaveMan.FurMark, CaveMan.Hair);
        (CaveMan.Fur, CaveMan.FurMark, CaveMan.Hair) = f;
        // The furs are static on CaveMan, so they are swapped in only for this one Draw call; the
        // finally puts his own back even if Draw throws, so stages without Furs never draw in
        // another stage's colours.
        try { return CaveMan.Draw(pose, left); }
        finally { (CaveMan.Fur, CaveMan.FurMark, CaveMan.Hair) = keep; }
    }

    /// <summary>The fire: crossed logs, flames that flicker every other frame.</summary>
    internal void Fire(double x, double size, double flame = 1)
    {
        // Seeded from Two, so two consecutive ticks draw the same flames and the fire flickers at
        // six beats a second. Ticks 6 and 7 both give Two 3, a seed of 42 plus x. The x term keeps
        // two fires on one stage out of step.
        var r = new Random(Two * 13 + 3 + (int)x);
        double J(double range) => (r.NextDouble() - 0.5) * range;

        // The log path is 60 units wide, so shifting by 30 × size centres the scaled logs on x.
        Add(new Path
        {
            Data = Geometry.Parse("M0,10 L60,0 M0,0 L60,10 M8,13 L52,12"),
            Stroke = CaveMan.Wood, StrokeThickness = 5,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            RenderTransform = new ScaleTransform(size, size),
        }, x - 30 * size, Ground - 10 * size);

        if (flame <= 0) return;   // ashes -- the fire has died, the logs remain

        // three flames and a core, each tip jittered on its own
        foreach (var (dx, h, brush) in new[] { (-13.0, 0.68, Ember), (13.0, 0.74, Ember), (0.0, 1.0, Ember), (0.0, 0.55, FlameCore) })
        {
            // The flame height grows with flame and each sheet's share h. With flame 1, h 1 and
            // size 1 it is 80; with flame 0.5 it is 50.
            var lick = (20 + 60 * flame) * h * size;
            var cx = x + dx * size;
            // Only the core has h below 0.6, so only it is narrowed, to 10.2 at size 1.
            var half = 17 * size * (h < 0.6 ? 0.6 : 1);   // thinner sheet for the core
            var tip = new Point(cx + J(9 * size), Ground - 4 - lick + J(8 * size));
            var shape = new PathFigure
            {
                StartPoint = new Point(cx - half, Ground - 3),
                Segments = { new BezierSegment(new Point(cx - half - 3, Ground - lick * 0.45),
                                               new Point(tip.X - 5, tip.Y + lick * 0.3), tip, true),
                             new BezierSegment(new Point(tip.X + 5, tip.Y + lick * 0.3),
                                               new Point(cx + half + 3, Ground - lick * 0.45),
                                               new Point(cx + half, Ground - 3), true) },
                IsClosed = true,
            };
            Children.Add(new Path { Fill = brush, Data = new PathGeometry(new[] { shape }) });
        }
    }

    internal static readonly Brush Ochre = Solid("#D98D5C");
    internal static readonly Brush OchreDark = Solid("#A7562F");
    internal static readonly Brush Cream = Solid("#EFE5C8");
    internal static readonly Brush Ember = Solid("#EC8A42");
    internal static readonly Brush FlameCore = Solid("#F7C55A");
    internal static readonly Brush StoneGrey = Solid("#8E867B");
    internal static readonly Brush Dark = Solid("#CC14100D");   // the wall when no picture loads
    internal static readonly Brush Shadow = Solid("#70000000");

    /// <summary>Six sets of fur, mark and hair brushes; the first is the man's own.</summary>
    internal static readonly (Brush Fur, Brush Mark, Brush Hair)[] Wardrobe =
    {
        (CaveMan.Fur, CaveMan.FurMark, CaveMan.Hair),
        (Solid("#7C7F86"), Solid("#3E4046"), Solid("#2E2622")),
        (Solid("#C9A368"), Solid("#8A6228"), Solid("#A8642E")),
        (Solid("#5B4236"), Solid("#2C1D16"), Solid("#8D8579")),
        (Solid("#D8CDB8"), Solid("#9B8C70"), Solid("#4B3222")),
        (Solid("#8C3F2C"), Solid("#4A1C12"), Solid("#1F1A17")),
    };


    /// <summary>A worn stone: the shape is the mark, not a rectangle with whiskers.</summary>
    internal static Polygon Rock(int seed, double size, Brush fill)
    {
        var r = new Random(seed * 31 + 7);
        var pts = new PointCollection();
        for (var i = 0; i < 7; i++)
        {
            var angle = i * Math.PI * 2 / 7;
            // Each point lies between 0.72 and 1.06 of the half-size from the centre, so a stone
            // can spill slightly past its size box. The same seed always gives the same stone.
            var reach = size / 2 * (0.72 + r.NextDouble() * 0.34);
            pts.Add(new Point(size / 2 + Math.Cos(angle) * reach, size / 2 + Math.Sin(angle) * reach * 0.82));
        }
        return new Polygon { Points = pts, Fill = fill,
            Stroke = Solid("#66000000"), StrokeThickness = 1, StrokeLineJoin = PenLineJoin.Round };
    }

    /// <summary>Clip a wall to its own top-left corner radius, following its size.</summary>
    internal static void RoundCorners(Border wall)
    {
        // Before the first layout ActualWidth is 0 and the clip is left off. SizeChanged sets it
        // once there is a size. The top-left radius is used for every corner.
        void set() => wall.Clip = wall.ActualWidth > 0
            ? new RectangleGeometry(new Rect(0, 0, wall.ActualWidth, wall.ActualHeight),
                wall.CornerRadius.TopLeft, wall.CornerRadius.TopLeft) : null;
        wall.SizeChanged += (_, _) => set();
        set();
    }

    internal static double Ease(double k)
    {
        k = Math.Clamp(k, 0, 1);
        // This is a cubic ease-out, with k clamped to 0..1 first. A k of 0.5 gives 0.875.
        return 1 - Math.Pow(1 - k, 3);
    }

    private static Brush Solid(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Frozen, so one brush can be shared by every stage and the static fields.
        brush.Freeze();
        return brush;
    }

    /// <summary>A photograph of rock art, decoded small and darkened, cached per file.</summary>
    internal static Brush Wall(string file)
    {
        // Only a successful load is cached. A failed file returns Dark uncached and is tried again
        // on the next call.
        if (walls.TryGetValue(file, out var brush)) return brush;
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "assets", "backgrounds", file));
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 480;   // decoded at the stage's size, not the photograph's
            image.EndInit();
            image.Freeze();

            // the photograph's colours at the stage's darkness, as a brush, so the
            // people drawn over it decide the drama rather than the stone
            var group = new DrawingGroup();
            // The height keeps the photograph's aspect at 480 wide: a 1200×800 photograph gives
            // 480×320.
            group.Children.Add(new ImageDrawing(image, new Rect(0, 0, 480, 480.0 * image.PixelHeight / image.PixelWidth)));
            group.Children.Add(new GeometryDrawing(Solid("#6E0C0907"), null,
                new RectangleGeometry(new Rect(0, 0, 480, 480.0 * image.PixelHeight / image.PixelWidth))));
            group.Freeze();
            // UniformToFill fills the stage and crops what doesn't fit.
            var tiled = new DrawingBrush(group) { Stretch = Stretch.UniformToFill };
            tiled.Freeze();
            return walls[file] = tiled;
        }
        catch (Exception exc) when (exc is IOException or NotSupportedException)
        {
            return Dark;   // a wall with no picture -- the scenes stand over their own darkness
        }
    }

    /// <summary>The small mark: the slumped man beside a burning fire.</summary>
    public static ImageSource SleepingMark
    {
        get
        {
            if (sleepingMark is not null) return sleepingMark;
            var drawing = new DrawingGroup();
            // The transparent rectangle fixes the image's bounds at 150×96 whatever the man and
            // fire cover.
            drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 150, 96))));
            // the slump pose, feet on the bottom edge

            drawing.Children.Add(new ImageDrawing(CaveMan.Draw(CavePoses.Slump()), new Rect(-14, 96 + CaveMan.Frame.Top, CaveMan.Frame.Width, CaveMan.Frame.Height)));
            var fire = new Pen(CaveMan.Wood, 9) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            drawing.Children.Add(new GeometryDrawing(null, fire, Geometry.Parse("M100,92 L146,82 M100,82 L146,92")));
            drawing.Children.Add(new GeometryDrawing(Ember, null, Geometry.Parse("M110,84 C106,70 120,66 122,52 C132,64 140,70 134,84 Z")));
            drawing.Children.Add(new GeometryDrawing(FlameCore, null, new EllipseGeometry(new Point(122, 79), 6, 7)));
            drawing.Freeze();
            var image = new DrawingImage(drawing);
            image.Freeze();
            return sleepingMark = image;
        }
    }

    /// <summary>The sleeping scene: the slumped man by a low fire, three Z's rising over him.</summary>
    public static ImageSource Sleeping
    {
        get
        {
            if (sleeping is not null) return sleeping;
            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 300, 120))));
            // the slump pose at two thirds size

            var bedded = CaveMan.Draw(CavePoses.Slump());
            // The slump pose is scaled to 0.66 with the feet on y = 112, the same line as the
            // bottom of the logs.
            drawing.Children.Add(new ImageDrawing(bedded, new Rect(70, 112 + CaveMan.Frame.Top * 0.66, CaveMan.Frame.Width * 0.66, CaveMan.Frame.Height * 0.66)));

            // the low fire
            var fire = new Pen(CaveMan.Wood, 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            drawing.Children.Add(new GeometryDrawing(null, fire, Geometry.Parse("M184,112 L222,104 M184,104 L222,112")));
            drawing.Children.Add(new GeometryDrawing(Ember, null, Geometry.Parse("M196,105 C194,98 202,97 203,90 C208,97 212,99 209,106 Z")));
            drawing.Children.Add(new GeometryDrawing(FlameCore, null, new EllipseGeometry(new Point(203, 103), 3, 4)));

            // three Z's, each larger and higher than the last
            var smoke = new Pen(Cream, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            drawing.Children.Add(new GeometryDrawing(null, smoke,
                Geometry.Parse("M150,44 L158,44 L150,54 L158,54 M164,26 L174,26 L164,38 L174,38 M181,8 L193,8 L181,22 L193,22")));
            drawing.Freeze();
            var image = new DrawingImage(drawing);
            image.Freeze();
            return sleeping = image;
        }
    }
}
