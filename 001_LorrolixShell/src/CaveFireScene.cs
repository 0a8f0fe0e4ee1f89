using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lorrolix.Shell
{
    /// <summary>
    /// A campsite picture: a figure sleeping by a small fire, who gives way to dancers around
    /// the flames when the work is done.
    /// <para>
    /// The two states cross-fade through a single 0..1 level; with Motion off the scene
    /// freezes in the state it is currently entering.
    /// </para>
    /// </summary>
    internal sealed class CaveFireScene : Canvas
    {
        const double Ground = 196;          // the line everyone stands on, and rests on
        const double FireX = 300;
        static readonly Brush Ochre = Frozen("#C9582F");
        static readonly Brush OchreDark = Frozen("#8E3A1E");

        readonly bool motion;
        /// <summary>
        /// A fixed seed makes the spark pattern repeat from run to run.
        /// </summary>
        readonly Random random = new(7);
        double level;                        // 0 lying .. 1 celebrating, eased toward target
        double target;
        double time;
        TimeSpan last;

        /// <summary>
        /// Separate canvases let one opacity fade a whole group of figures.
        /// </summary>
        readonly Canvas lying = new(), party = new();
        readonly List<Path> flames = new();
        readonly List<(Ellipse spark, double x, double y, double age, double rise)> embers = new();
        readonly Ellipse glow;
        readonly Stickman leader, dancerA, dancerB;
        readonly Line lyingChest;

        internal CaveFireScene(bool motion)
        {
            this.motion = motion;
            Width = 600; Height = 220;
            ClipToBounds = true;

            // Sand under everything, ochre-dark, opacity lowered, never competing with the ochre.
            foreach (var (a, b, y) in new[] { (40.0, 250.0, 197.0), (270.0, 560.0, 198.0), (120.0, 330.0, 203.0) })
                Children.Add(new Line { X1 = a, X2 = b, Y1 = y, Y2 = y + 1, Stroke = OchreDark,
                    StrokeThickness = 2, Opacity = 0.55, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });

            // The glow behind the fire, drawn first so flames and everything crisp lie on top.
            glow = new Ellipse { Width = 260, Height = 170,
                Fill = new RadialGradientBrush(Color.FromArgb(150, 242, 140, 60), Color.FromArgb(0, 242, 140, 60)),
                RenderTransformOrigin = new Point(0.5, 0.75) };
            // The glow is centred on the fire (300 - 130 with width 260). Its origin puts the
            // swell's pivot at y 183.5, near the fire's base.
            SetLeft(glow, FireX - 130); SetTop(glow, 56);
            Children.Add(glow);

            // Two logs crossed under the flames.
            foreach (var (a, b, c, d) in new[] { (270.0, Ground, 330.0, 184.0), (270.0, 184.0, 330.0, Ground) })
                Children.Add(new Line { X1 = a, Y1 = b, X2 = c, Y2 = d, Stroke = OchreDark,
                    StrokeThickness = 6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });

            // Five flames, each a rounded lick swayed from its base.
            foreach (var (dx, h, width, colorHex, opacity) in new[]
                     { (0.0, 58.0, 30.0, "#D9622A", 0.95), (-14.0, 34.0, 16.0, "#D9622A", 0.9), (15.0, 38.0, 17.0, "#D9622A", 0.9),
                       (0.0, 40.0, 19.0, "#F09A3E", 0.95), (1.0, 22.0, 10.0, "#FFD27A", 0.9) })
            {
                var flame = new Path { Data = Flame(width, h), Fill = Frozen(colorHex), Opacity = opacity,
                    RenderTransformOrigin = new Point(0.5, 1) };
                flame.RenderTransform = new TransformGroup { Children =
                    { new ScaleTransform(), new SkewTransform() } };
                // A top of 188 - h puts every flame's base at y 188.
                SetLeft(flame, FireX + dx - width / 2); SetTop(flame, 188 - h);
                flames.Add(flame);
                Children.Add(flame);
            }
            for (int i = 0; i < 18; i++)
            {
                var spark = new Ellipse { Width = 3, Height = 3, Fill = Frozen("#FFB561"), Opacity = 0 };
                embers.Add((spark, FireX, 176, 0, 0));
                Children.Add(spark);
            }

            // The lying figure by the fire.
            lyingChest = OchreLine(120, 185, 166, 188); lying.Children.Add(lyingChest);
            lying.Children.Add(OchreLine(126, 185, 108, 169));
            lying.Children.Add(OchreLine(108, 169, 101, 183));
            lying.Children.Add(OchreLine(166, 188, 184, 166));
            lying.Children.Add(OchreLine(184, 166, 198, 192));
            lying.Children.Add(OchreLine(166, 188, 206, 192));
            lying.Children.Add(OchreLine(140, 186, 150, 194));
            lying.Children.Add(Club(150, 194, Ground, 196.5));
            var head = new Ellipse { Width = 15, Height = 15, Fill = Ochre };
            Canvas.SetLeft(head, 104); Canvas.SetTop(head, 176); lying.Children.Add(head);
            Children.Add(lying);

            // The dancers, hidden until the work is done.
            leader = new Stickman(party, Ochre, true);
            dancerA = new Stickman(party, Ochre, false);
            dancerB = new Stickman(party, Ochre, true);
            party.Opacity = 0;
            Children.Add(party);

            Render(0);
            // CompositionTarget.Rendering is a static event, so it is hooked only while loaded.
            // With Motion off it is never hooked, and Render runs only from the constructor and
            // SetCelebrating.
            Loaded += (_, _) => { if (this.motion) CompositionTarget.Rendering += Tick; };
            Unloaded += (_, _) => CompositionTarget.Rendering -= Tick;
        }

        internal void SetCelebrating(bool celebrating)
        {
            target = celebrating ? 1 : 0;
            // Tick never runs without Motion, so the level jumps straight to the target and the
            // scene redraws once.
            if (!motion) { level = target; Render(0); } // freeze in the entered state
        }

        void Tick(object? sender, EventArgs e)
        {
            TimeSpan t = ((RenderingEventArgs)e).RenderingTime;
            // Delta is measured before the repeat check below. The first tick assumes one 60 Hz
            // frame, and the clamp caps a stall at 0.1 s so nothing leaps after a pause.
            double delta = last == TimeSpan.Zero ? 0.016 : Math.Clamp((t - last).TotalSeconds, 0, 0.1);
            // Rendering can fire more than once with the same frame time, so repeats are skipped
            // and time and easing advance once per frame.
            if (t == last) return;
            last = t;
            time += delta;
            // Exponential ease. At 60 fps each tick closes about 4% of the gap (0.016 * 2.6). With
            // delta capped at 0.1 the factor is at most 0.26, so level never overshoots.
            level += (target - level) * Math.Min(1, delta * 2.6); // ease the crossfade
            Render(delta);
        }

        void Render(double delta)
        {
            double t = time;
            // The fire: the flames sway from their bases and grow with the level; the glow
            // pulses and swells with it.
            double life = 1 + 0.75 * level;
            for (int i = 0; i < flames.Count; i++)
            {
                // These casts rely on the order built in the constructor: scale at index 0, skew
                // at 1.
                var tg = (TransformGroup)flames[i].RenderTransform;
                var scale = (ScaleTransform)tg.Children[0];
                var skew = (SkewTransform)tg.Children[1];
                // Per-flame frequencies and offsets keep the flames out of step, and wobble stays
                // within ±1.
                double wobble = motion ? Math.Sin(t * (7.1 + i * 1.7) + i * 1.3) * 0.5 + Math.Sin(t * (11.3 + i) + i) * 0.5 : 0;
                scale.ScaleY = life * (1 + 0.12 * wobble);
                scale.ScaleX = (1 + 0.35 * level) * (1 - 0.06 * wobble);
                skew.AngleX = motion ? Math.Sin(t * (3.1 + i * 0.7) + i * 2) * (5 + 3 * level) : 0;
            }
            double pulse = (1 + 0.45 * level) * (motion ? 1 + 0.04 * Math.Sin(t * 9.3) : 1);
            glow.RenderTransform = new ScaleTransform(pulse, pulse);
            glow.Opacity = 0.55 + 0.4 * level;

            // Sparks rise out of the fire and fade, more of them as the level rises; only
            // with Motion on.
            if (motion) for (int i = 0; i < embers.Count; i++)
            {
                var (spark, x, y, age, rise) = embers[i];
                if (age <= 0)
                {
                    // An idle spark respawns with probability delta * (2.5 + 14 * level), about 4%
                    // per tick at rest and 26% at full celebration at 60 fps.
                    if (random.NextDouble() > delta * (2.5 + 14 * level)) { spark.Opacity = 0; continue; }
                    x = FireX + (random.NextDouble() - 0.5) * (20 + 30 * level);
                    y = 166 - random.NextDouble() * 10;
                    age = 1.0;
                    rise = 30 + random.NextDouble() * (40 + 50 * level);
                }
                y -= rise * delta;
                x += Math.Sin(t * 3.0 + i) * 12 * delta;
                // Age falls 0.7 per second, so a spark lives about 1.4 s and its opacity fades
                // with it.
                age -= delta * 0.7;
                spark.Opacity = Math.Max(0, age);
                SetLeft(spark, x); SetTop(spark, y);
                // The list holds value tuples, so the updated copy must be written back or the
                // spark never moves.
                embers[i] = (spark, x, y, age, rise);
            }

            // The sleeper breathes through the chest line; with Motion off it stays still.
            // The lying figure and the dancers cross-fade with the level.
            lyingChest.Y1 = 185 - (motion ? Math.Max(0, Math.Sin(t * 1.6)) * 1.2 : 0);
            lying.Opacity = 1 - level;
            party.Opacity = level;
            // Dancers are not posed while nearly invisible. Until the level first passes 0.01
            // their lines keep default coordinates, hidden by the party's opacity.
            if (level > 0.01)
            {
                leader.Pose(185, Ground, t, 0, level, true);
                dancerA.Pose(410, Ground, t, 1.9, level, false);
                dancerB.Pose(470, Ground, t, 3.4, level, true);
            }
        }

        // --- shapes ---
        static Path Club(double x1, double y1, double x2, double y2)
        {
            // A tapered club with a rounded head, as one outlined path.
            double dx = x2 - x1, dy = y2 - y1, len = Math.Sqrt(dx * dx + dy * dy);
            // This is the unit normal to the club's axis. The two endpoints must differ, or len is
            // zero and every point becomes NaN.
            double nx = -dy / len, ny = dx / len;
            var fig = new PathFigure { StartPoint = new Point(x1 + nx * 1.5, y1 + ny * 1.5), IsClosed = true };
            fig.Segments.Add(new LineSegment(new Point(x2 + nx * 4.5, y2 + ny * 4.5), true));
            // The arc radius equals the 4.5 half-width, giving a round head, and the handle end is
            // 3 wide, so the club tapers.
            fig.Segments.Add(new ArcSegment(new Point(x2 - nx * 4.5, y2 - ny * 4.5), new Size(4.5, 4.5), 0, false, SweepDirection.Clockwise, true));
            fig.Segments.Add(new LineSegment(new Point(x1 - nx * 1.5, y1 - ny * 1.5), true));
            return new Path { Data = new PathGeometry { Figures = { fig } }, Fill = Ochre };
        }

        /// <summary>
        /// Invariant formatting keeps '.' as the decimal separator, since a culture that writes
        /// commas would break the path parse.
        /// </summary>
        static Geometry Flame(double width, double height) => Geometry.Parse(FormattableString.Invariant(
            $"M{width / 2},0 C{width * 0.62},{height * 0.28} {width},{height * 0.45} {width},{height * 0.72} C{width},{height * 0.9} {width * 0.78},{height} {width / 2},{height} C{width * 0.22},{height} 0,{height * 0.9} 0,{height * 0.72} C0,{height * 0.48} {width * 0.36},{height * 0.36} {width / 2},0 Z"));

        static Brush Frozen(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        internal static Line OchreLine(double x1, double y1, double x2, double y2, double thickness = 3.4) =>
            new() { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = Ochre, StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };

        /// <summary>
        /// One dancer, drawn into the shared party canvas as nine limb lines, a head and an
        /// optional club: it hops and sways, legs bending with the jump, arms waving.
        /// </summary>
        sealed class Stickman
        {
            readonly Line body, armL, armR, foreL, foreR, thighL, thighR, shinL, shinR;
            readonly Ellipse head;
            readonly Path? club;

            internal Stickman(Canvas host, Brush brush, bool hasClub)
            {
                static Line Bone(Canvas host, Brush brush)
                {
                    var line = new Line { Stroke = brush, StrokeThickness = 3.4,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                    host.Children.Add(line);
                    return line;
                }
                body = Bone(host, brush); armL = Bone(host, brush); armR = Bone(host, brush);
                foreL = Bone(host, brush); foreR = Bone(host, brush); thighL = Bone(host, brush);
                thighR = Bone(host, brush); shinL = Bone(host, brush); shinR = Bone(host, brush);
                head = new Ellipse { Width = 15, Height = 15, Fill = brush };
                host.Children.Add(head);
                // The club is added after the bones, so it draws on top of them.
                if (hasClub) { club = new Path { Fill = brush }; host.Children.Add(club); }
            }

            // Hop and sway around x; the club, if any, swings from the raised hand.
            internal void Pose(double x, double ground, double t, double phase, double energy, bool clubHigh)
            {
                double celebrate = t * 5.2 + phase;
                double jump = Math.Max(0, Math.Sin(celebrate)) * 16 * energy;
                // This runs at half the jump rate, so one sideways sway spans two hops.
                double hop = Math.Sin(celebrate * 0.5) * 4 * energy;
                // The legs reach 34 down from the hip to the ground. At the top of a jump with
                // energy 1 the foot is 16 + 10 = 26 above the ground.
                double ox = x + hop, hip = ground - 34 - jump;

                double backX = ox + hop * 0.3, shoulderY = hip - 26;
                Set(body, ox, hip, backX, shoulderY);
                CanvasPlace(head, backX - 7.5, shoulderY - 17);   // head sits above the shoulders

                // Push-off bend: dipping with the jump.
                double bend = Math.Max(0, Math.Sin(celebrate)) * 10 * energy;
                Set(thighL, ox, hip, ox - 8, hip + 17 - bend * 0.4);
                Set(shinL, ox - 8, hip + 17 - bend * 0.4, ox - 11, hip + 34 - bend);
                Set(thighR, ox, hip, ox + 8, hip + 17 - bend * 0.4);
                Set(shinR, ox + 8, hip + 17 - bend * 0.4, ox + 12, hip + 34 - bend);

                // raise stays within ±0.5, so Arm gets 0..1 and each upper arm sits 35° to 60° off
                // vertical, mirrored by side.
                double raise = Math.Sin(celebrate * 1.3) * 0.5; // the celebrate arm wave (0.5 phase)
                var (elbowLX, elbowLY) = Arm(1, 0.5 + raise);
                var (elbowRX, elbowRY) = Arm(-1, 0.5 - raise);
                Set(armL, backX, shoulderY + 3, elbowLX, elbowLY);
                Set(armR, backX, shoulderY + 3, elbowRX, elbowRY);
                // handR is the right forearm's end, where the club attaches.
                var (handL, handR) = (new { X = elbowLX - 4, Y = elbowLY - 13 }, new { X = elbowRX + 4, Y = elbowRY - 13 });
                Set(foreL, elbowLX, elbowLY, handL.X, handL.Y);
                Set(foreR, elbowRX, elbowRY, handR.X, handR.Y);

                if (club != null)
                {
                    // The club's angle from straight up, leaning right, is 15 ± 12 degrees for a
                    // high carry and 40 ± 12 for a low swing.
                    double sway = (clubHigh ? 15 : 40) + Math.Sin(celebrate * 2) * 12; // high carry or low swing
                    double ang = (-90 + sway) * Math.PI / 180;
                    club.Data = ClubShape(handR.X, handR.Y, handR.X + Math.Cos(ang) * 30, handR.Y + Math.Sin(ang) * 30).Data;
                }
                (double, double) Arm(double side, double raise)
                {
                    double ang = (-90 - side * (35 + 25 * raise)) * Math.PI / 180;
                    return (backX + Math.Cos(ang) * 15, shoulderY + 3 + Math.Sin(ang) * 15);
                }
            }

            static Path ClubShape(double x1, double y1, double x2, double y2) => Club(x1, y1, x2, y2);

            static void Set(Line line, double x1, double y1, double x2, double y2)
                => (line.X1, line.Y1, line.X2, line.Y2) = (x1, y1, x2, y2);

            static void CanvasPlace(UIElement element, double left, double top)
            {
                Canvas.SetLeft(element, left);
                Canvas.SetTop(element, top);
            }
        }
    }
}
