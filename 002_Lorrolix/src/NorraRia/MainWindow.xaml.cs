/*
 * Drives an updater window through its screens: on load it shows an update passed in by the
 * caller, or else runs a check. Go moves between the check, available, progress, finish and error
 * panels. One 33 ms DispatcherTimer powers both the looking animation and the progress scene.
 * OnTick eases _percent toward _target, which the download callback and UpdateAsync's later steps
 * raise, and UpdateHunt and UpdateSteps draw that value. The flags _busy, _installing, _finished
 * and _looking are shared by the tick, cancel, Enter-key and closing handlers. When
 * SystemParameters.ClientAreaAnimation is false, the code snaps to final values or skips the
 * motion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Lorrolix.Shell;
using Brushes = System.Windows.Media.Brushes;
using Path = System.Windows.Shapes.Path;

namespace NorraRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by ShowAvailable and read by UpdateAsync and ShowUpdated; while it is null,
        /// UpdateAsync returns without doing anything.
        /// </summary>
        private Lorrolix.Shell.AutomaticUpdateManifest? _manifest;
        private readonly UpdaterEngine _engine;
        /// <summary>
        /// The update handed to the constructor; when it is non-null, Loaded shows it directly and
        /// skips the check.
        /// </summary>
        private readonly Lorrolix.Shell.AutomaticUpdateManifest? _found;
        /// <summary>
        /// Replaced at the start of each check and each update, and cancelled by OnCancel and
        /// OnClosing. Its token reaches the engine calls and the waits in UpdateAsync.
        /// </summary>
        private CancellationTokenSource? _work;
        /// <summary>
        /// The panel now on screen. It starts as CheckPanel, so the first Go(CheckPanel) in
        /// CheckAsync returns at once.
        /// </summary>
        private Grid _current;
        /// <summary>
        /// _percent is the value on screen and _target is where it is heading, both on a 0 to 100
        /// scale that the step points in _steps share.
        /// </summary>
        private double _percent;
        private double _target;
        /// <summary>
        /// Counts ticker ticks and is reset to 0 when an update starts; pose cycling, dust timing
        /// and lean re-rolls all derive from it.
        /// </summary>
        private int _tick;

        // The updating scene: the trail both figures run along, plus the
        // kicked-up dust.
        private double _huntWidth = -1;
        /// <summary>
        /// Its Rect is widened each frame so the painted trail shows only up to just ahead of the
        /// hunter.
        /// </summary>
        private readonly RectangleGeometry _trailClip = new RectangleGeometry();
        /// <summary>
        /// Each dust dot paired with its age in ticks; AgeDust advances the ages and drops a dot
        /// once it passes 16.
        /// </summary>
        private readonly List<(Ellipse dot, int age)> _dust = new List<(Ellipse, int)>();
        /// <summary>
        /// Counts ticks after the finished update has settled at 100. It times the cheer cycle and
        /// the deer running off, and ShowUpdated follows once it passes 34.
        /// </summary>
        private int _doneTicks;
        /// <summary>
        /// Skew angles in degrees, re-rolled every sixth tick, within ±1.6 for the hunter and ±1.3
        /// for the deer.
        /// </summary>
        private double _boilHunter, _boilDeer;
        /// <summary>
        /// Read once when the window is built. False turns off dust, the eased percent, fades,
        /// slides and the cave drift.
        /// </summary>
        private readonly bool _motion = SystemParameters.ClientAreaAnimation;
        /// <summary>
        /// 33 ms gives roughly 30 ticks a second, and UpdateHunt redraws on every other one.
        /// </summary>
        private readonly DispatcherTimer _ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };

        // The cave behind the hunt, reeling through the paintings.
        private readonly DispatcherTimer _caveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        /// <summary>
        /// Index into Caves of the picture now shown; the cave timer moves it forward and wraps it
        /// back to 0.
        /// </summary>
        private int _cave;

        /// <summary>
        /// Resource names loaded through pack URIs at the application root by ShowCave.
        /// </summary>
        private static readonly string[] Caves =
        {
            "cave-hunt.jpg", "cave-horse.jpg", "cave-boar.jpg",
        };

        // The hunter's head and body.
        private static readonly Geometry HunterBodyShape = Geometry.Parse(
            "M20,7 A4,4 0 1 0 28,7 A4,4 0 1 0 20,7 Z M18,12 L30,12 L24,21 Z M24,21 L19,29 L29,29 Z");

        // Limbs alone, in four running poses.
        private static readonly Geometry[] HunterRun =
        {
            Geometry.Parse("M20,14 L13,20 M28,14 L35,13 M12,20 L46,8 M21,29 L15,37 L9,44 M27,29 L33,36 L40,37"),
            Geometry.Parse("M20,14 L14,21 M28,14 L35,14 M12,21 L46,10 M22,29 L21,37 L18,46 M26,29 L28,37 L31,46"),
            Geometry.Parse("M20,14 L13,20 M28,14 L35,13 M12,20 L46,8 M21,29 L17,37 L12,39 M27,29 L31,38 L35,46"),
            Geometry.Parse("M20,14 L14,21 M28,14 L35,14 M12,21 L46,10 M22,29 L21,37 L18,46 M26,29 L28,37 L31,46"),
        };

        /// <summary>
        /// Pixels of lift for each of the four carry poses, indexed the same way as ManCarry, so
        /// the body bobs on every other pose.
        /// </summary>
        private static readonly double[] HunterLift = { 3.5, 0, 3.5, 0 };

        // Arms up with the spear raised, for the finish.
        private static readonly Geometry HunterCheer = Geometry.Parse(
            "M20,13 L14,3 M28,13 L34,3 M34,3 L36,-16 M21,29 L17,46 M27,29 L31,46");

        // The deer's body and head.
        private static readonly Geometry DeerBodyShape = Geometry.Parse(
            "M9,19 C11,13 20,12 28,13 C32,13 35,14 36,16 C35,21 30,22 24,22 C18,22 12,23 9,19 Z " +
            "M33,15 C35,11 37,8 39,6 L44,7.5 C45,8 44.5,9 43.5,9 L41,10 C39,13 38,16 36,19 Z " +
            "M39,6.5 L37.5,3 L40.8,5.3 Z");

        // Antlers, tail and legs in four gallop poses.
        private static readonly Geometry[] DeerGallop =
        {
            Geometry.Parse("M39.5,6 C38.5,3 37,1 35,0 M38.2,3 L35.5,3.6 M40.8,5.6 C42,3 43.5,1 45.5,0.3 M42.4,3 L45,3.6 M9.5,17 L6,14 M33,20 L38,26 L44,28 M31,21 L35,28 L40,31 M13,20 L7,26 L1,27 M15,21 L10,28 L5,31"),
            Geometry.Parse("M39.5,6 C38.5,3 37,1 35,0 M38.2,3 L35.5,3.6 M40.8,5.6 C42,3 43.5,1 45.5,0.3 M42.4,3 L45,3.6 M9.5,17 L6,14 M33,20 L34,28 L31,34 M31,21 L31,29 L29,35 M13,20 L15,28 L18,34 M15,21 L17,29 L20,35"),
            Geometry.Parse("M39.5,6 C38.5,3 37,1 35,0 M38.2,3 L35.5,3.6 M40.8,5.6 C42,3 43.5,1 45.5,0.3 M42.4,3 L45,3.6 M9.5,17 L6,14 M33,20 L35,29 L36,38 M31,21 L32,30 L33,38 M13,20 L10,27 L6,31 M15,21 L12,28 L9,33"),
            Geometry.Parse("M39.5,6 C38.5,3 37,1 35,0 M38.2,3 L35.5,3.6 M40.8,5.6 C42,3 43.5,1 45.5,0.3 M42.4,3 L45,3.6 M9.5,17 L6,14 M33,20 L37,27 L41,32 M31,21 L34,28 L37,33 M13,20 L12,29 L11,38 M15,21 L15,30 L16,38"),
        };

        // How far each gallop pose lifts the body.
        private static readonly double[] DeerLift = { 9, 3, 0, 0 };
        /// <summary>
        /// Scale about the feet for each hunter pose: a little taller and narrower on the lifted
        /// poses, wider and shorter on the grounded ones.
        /// </summary>
        private static readonly (double sx, double sy)[] HunterSquash =
        {
            (0.97, 1.04), (1.04, 0.95), (0.97, 1.04), (1.04, 0.95),
        };
        /// <summary>
        /// Scale about the feet for each deer pose, indexed by the deer's own pose, which runs one
        /// step ahead of the hunter's.
        /// </summary>
        private static readonly (double sx, double sy)[] DeerSquash =
        {
            (1.07, 0.95), (1.0, 1.0), (0.95, 1.05), (1.02, 0.98),
        };
        /// <summary>
        /// UpdateHunt indexes this with values 0 to 3 from _tick / 4 % 4.
        /// </summary>
        private static readonly Lorrolix.Shell.CavePose[] ManCarry = CavePoses.Carry();
        private static readonly Lorrolix.Shell.CavePose ManCheer = CavePoses.Cheer();
        private static readonly Lorrolix.Shell.CavePose ManCrouch = CavePoses.CheerCrouch();
        /// <summary>
        /// Static, so every rendered pose image is kept for the life of the process and shared by
        /// all windows; SetMan fills it on demand.
        /// </summary>
        private static readonly Dictionary<Lorrolix.Shell.CavePose, ImageSource> ManCache = new Dictionary<Lorrolix.Shell.CavePose, ImageSource>();

        private const double Ground = 108;
        /// <summary>
        /// Applied last in Pose and UpdateLook, so squash and lean are worked out in unscaled
        /// figure units.
        /// </summary>
        private const double Scale = 1.45;
        private const string DeerHead =
            "M39.5,6 C38.5,3 37,1 35,0 M38.2,3 L35.5,3.6 M40.8,5.6 C42,3 43.5,1 45.5,0.3 M42.4,3 L45,3.6 " +
            "M9.5,17 L6,14 ";

        // The looking scene: the caveman in four frames.
        private static readonly ImageSource[] LookArt =
        {
            CaveMan.Draw(CavePoses.Look(false), false),
            CaveMan.Draw(CavePoses.Look(true), false),
            CaveMan.Draw(CavePoses.Look(false), true),
            CaveMan.Draw(CavePoses.Look(true), true),
        };

        /// <summary>
        /// Called with the engine and an update that may already have been found; a null update
        /// makes the window check for itself once it has loaded.
        /// </summary>
        internal MainWindow(UpdaterEngine engine, Lorrolix.Shell.AutomaticUpdateManifest found)
        {
            _engine = engine;
            _found = found;
            InitializeComponent();
            // Must be set before any Go call, because Go reads _current as the panel to fade out.
            _current = CheckPanel;
            Title = TitleText.Text = engine.Target.AppName + " Updater";
            PreviewBadge.Visibility = engine.Preview ? Visibility.Visible : Visibility.Collapsed;
            // WindowFrame.Apply runs on SourceInitialized, which fires once the native window
            // handle exists.
            SourceInitialized += (_, _) => WindowFrame.Apply(this);
            _ticker.Tick += OnTick;
            _tipTimer.Tick += (_, _) => NextTip();
            Closing += OnClosing;
            // Enter closes the window only when no check or update is running, on whatever panel
            // is showing.
            KeyDown += (_, e) => { if (e.Key == Key.Enter && !_busy) Close(); };
            // StartAmbient and BuildWordmark run before ShowAvailable because ShowAvailable
            // animates the letters the wordmark builder adds.
            Loaded += (_, _) =>
            {
                StartAmbient();
                BuildWordmark();
                if (_found is not null) ShowAvailable(_found);
                else CheckAsync();
            };
        }

        /// <summary>
        /// The installed version as display text, worked out again on every read.
        /// </summary>
        private string Current { get => UpdaterTarget.Display(_engine.Target.Current); }

        // ---------- hunt ----------

        private void BuildTrail(double width)
        {
            // Recorded so UpdateHunt rebuilds only when the stage width really changes.
            _huntWidth = width;
            // The fixed seed gives the same strokes on every rebuild, so only the width changes
            // what is drawn.
            var random = new Random(8);
            var paint = new GeometryGroup { FillRule = FillRule.Nonzero };
            // A faint guide line that samples TrailY every 6 px across the full width, drawn
            // unfilled and open.
            var ghost = new StreamGeometry();
            using (var context = ghost.Open())
            {
                context.BeginFigure(new Point(0, TrailY(0)), false, false);
                for (double x = 6; x <= width; x += 6)
                {
                    context.LineTo(new Point(x, TrailY(x)), true, false);
                }
            }

            // Strokes fall every 5 to 8 px. Each one is 6 to 12 px long and 2.4 to 4.6 thick,
            // tilted up to ±9 degrees and nudged up to ±1.2 px off the curve.
            for (double x = 2; x < width - 4; x += 5 + random.NextDouble() * 3)
            {
                var length = 6 + random.NextDouble() * 6;
                var thickness = 2.4 + random.NextDouble() * 2.2;
                var angle = (random.NextDouble() - 0.5) * 18;
                var y = TrailY(x) + (random.NextDouble() - 0.5) * 2.4;
                paint.Children.Add(new EllipseGeometry(new Point(x + length / 2, y), length / 2, thickness / 2)
                {
                    Transform = new RotateTransform(angle, x + length / 2, y),
                });
                // About one stroke in fourteen also gets two small dots painted 10 to 18 px above
                // the trail.
                if (random.NextDouble() < 0.07)
                {
                    paint.Children.Add(new EllipseGeometry(new Point(x + 3, y - 10 - random.NextDouble() * 6), 1.6, 1.6));
                    paint.Children.Add(new EllipseGeometry(new Point(x + 9, y - 12 - random.NextDouble() * 6), 1.3, 1.3));
                }
            }

            // Frozen geometry cannot change again, which lets WPF render it without tracking
            // changes.
            paint.Freeze();
            ghost.Freeze();
            TrailPaint.Data = paint;
            TrailGhost.Data = ghost;
            TrailPaint.Clip = _trailClip;
            // The percent label sits 34 px in from the right edge, below the trail.
            Canvas.SetLeft(ProgressPercent, width - 34);
            Canvas.SetTop(ProgressPercent, 116);
            HunterBody.Data = HunterBodyShape;
            DeerBody.Data = DeerBodyShape;
            // Dust from the old width would sit at stale positions, so it is cleared both on
            // screen and in the list.
            Dust.Children.Clear();
            _dust.Clear();
        }

        /// <summary>
        /// A baseline of 107 with two sine ripples keeps the trail within about 3.4 px of it; at x
        /// = 0 both sines are 0, giving 107.
        /// </summary>
        private static double TrailY(double x) => 107 + 2.2 * Math.Sin(x / 37) + 1.2 * Math.Sin(x / 11);

        private void UpdateHunt()
        {
            // Before layout, ActualWidth is 0, so nothing is drawn until the stage has a size.
            var width = HuntStage.ActualWidth;
            if (width <= 0)
            {
                return;
            }

            // The first call always rebuilds, because _huntWidth starts at -1 and is reset to -1
            // when an update begins.
            var rebuilt = Math.Abs(width - _huntWidth) > 0.5;
            if (rebuilt)
            {
                BuildTrail(width);
            }

            // Odd ticks are skipped unless the trail was just rebuilt, so the scene and its dust
            // move at about 15 frames a second.
            if (_tick % 2 == 1 && !rebuilt)
            {
                return;
            }

            // The hunter travels width - 62 px. For a 462 px stage, run is 400, so at 50 percent x
            // is 200.
            var run = width - 62;
            var x = Math.Round(_percent / 100 * run);
            // The clip runs 16 px past the hunter's x, and its 160 px height covers the whole
            // stage.
            _trailClip.Rect = new Rect(0, 0, Math.Max(0, x + 16), 160);
            // Floor keeps 99.9 showing as 99 until OnTick snaps _percent to exactly 100.
            ProgressPercent.Text = Math.Floor(_percent) + "%";
            if (_tick % 6 == 0)
            {
                // Seeding with _tick makes the lean depend only on the tick number, and it changes
                // only when _tick is a multiple of 6.
                var random = new Random(_tick);
                _boilHunter = (random.NextDouble() - 0.5) * 3.2;
                _boilDeer = (random.NextDouble() - 0.5) * 2.6;
            }

            double hunterLift, deerX, deerLift;
            (double, double) hunterSquash, deerSquash;
            if (_percent >= 100)
            {
                // Each cheer cycle lasts 12 done-ticks. The first quarter (ticks 0 to 2) is a
                // crouch, and the rest is a sine hop that peaks at 11 px.
                var phase = _doneTicks % 12 / 12.0;
                SetMan(phase < 0.25 ? ManCrouch : ManCheer);
                // Worked case: at _doneTicks 7, phase is 0.583, so (0.583 - 0.25) / 0.75 = 0.444
                // and sin(0.444π) × 11 ≈ 10.8 px. That is above 6, so the stretched (0.95, 1.06)
                // squash is used.
                hunterLift = phase < 0.25 ? 0 : Math.Sin((phase - 0.25) / 0.75 * Math.PI) * 11;
                hunterSquash = phase < 0.25 ? (1.07, 0.92) : hunterLift > 6 ? (0.95, 1.06) : (1.0, 1.0);
                var pose = _tick / 4 % 4;
                DeerLegs.Data = DeerGallop[pose];
                // The deer pulls away faster and faster; at _doneTicks 10 it is 0.35 × 100 + 60 =
                // 95 px further out than at the start.
                deerX = x + 84 + _doneTicks * _doneTicks * 0.35 + _doneTicks * 6;
                deerLift = DeerLift[pose] * 1.6;
                deerSquash = DeerSquash[pose];
                // In both branches the deer and its shadow are kept at zero opacity while still
                // being posed and placed.
                DeerShadow.Opacity = Deer.Opacity = 0;
            }
            else
            {
                // The pose advances every 4 ticks and cycles through four poses.
                var pose = _tick / 4 % 4;
                SetMan(ManCarry[pose]);
                hunterLift = HunterLift[pose];
                hunterSquash = HunterSquash[pose];
                // Only the first tick of each odd pose kicks dust, which comes to one puff every 8
                // ticks, 10 px ahead of the hunter's left edge.
                if (pose % 2 == 1 && _tick % 4 == 0)
                {
                    KickDust(x + 10, 107, 0.9);
                }

                // The deer's pose index runs one ahead of the hunter's, so their strides are out
                // of step.
                var deerPose = (_tick / 4 + 1) % 4;
                DeerLegs.Data = DeerGallop[deerPose];
                // The deer keeps about 82 px ahead and sways ±10 px on a sine whose period is
                // about 88 ticks (2π × 14).
                deerX = Math.Round(x + 82 + Math.Sin(_tick / 14.0) * 10);
                deerLift = DeerLift[deerPose];
                deerSquash = DeerSquash[deerPose];
                DeerShadow.Opacity = Deer.Opacity = 0;
            }

            // The pivots (24, 46) and (24, 38) are the feet in figure units, so squash and lean
            // keep the feet planted.
            Pose(Hunter, hunterSquash, _boilHunter, 24, 46);
            Pose(Deer, deerSquash, _boilDeer, 24, 38);
            Canvas.SetLeft(Hunter, x - 14);
            // Lift is subtracted from the top offset, so a larger lift raises the figure.
            Canvas.SetTop(Hunter, 41.3 - hunterLift);
            // 34.8 is the feet x of 24 times Scale 1.45, which centres the shadow under the scaled
            // feet.
            PlaceShadow(HunterShadow, x - 14 + 34.8, hunterLift);
            Canvas.SetLeft(Deer, deerX);
            Canvas.SetTop(Deer, 52.9 - deerLift);
            PlaceShadow(DeerShadow, deerX + 34.8, deerLift);
            // Dust ages only on the frames that redraw, so its 16-step life lasts about 32 ticks.
            AgeDust();
        }

        private static void Pose(Canvas figure, (double sx, double sy) squash, double lean, double feetX, double feetY)
        {
            // A new group is built on every call. Squash and skew act about the feet before the
            // uniform Scale, which scales about the canvas origin.
            figure.RenderTransform = new TransformGroup
            {
                Children =
                {
                    new ScaleTransform(squash.sx, squash.sy, feetX, feetY),
                    new SkewTransform(lean, 0, feetX, feetY),
                    new ScaleTransform(Scale, Scale),
                },
            };
        }

        private static void PlaceShadow(Ellipse shadow, double centreX, double lift)
        {
            // The shadow shrinks as the figure rises, down to no less than 0.55. A lift of 11
            // gives 0.5, which is clamped to 0.55; grounded, the scale is 1.
            var scale = Math.Max(0.55, 1 - lift / 22);
            shadow.RenderTransform = new ScaleTransform(scale, scale, shadow.Width / 2, shadow.Height / 2);
            Canvas.SetLeft(shadow, centreX - shadow.Width / 2);
            // Every shadow sits at a fixed top of 109, just under the trail's baseline.
            Canvas.SetTop(shadow, 109);
        }

        private void KickDust(double x, double y, double strength)
        {
            // With animations off, no dust is made at all, so _dust stays empty.
            if (!_motion)
            {
                return;
            }

            var dot = new Ellipse
            {
                Width = 6,
                Height = 4,
                Fill = new SolidColorBrush(Color.FromArgb(112, 239, 233, 222)),
                RenderTransformOrigin = new Point(0.5, 0.5),
                Tag = strength,
            };
            // Offsets by half of the 6 × 4 size so the dot is centred on (x, y).
            Canvas.SetLeft(dot, x - 3);
            Canvas.SetTop(dot, y - 2);
            Dust.Children.Add(dot);
            _dust.Add((dot, 0));
        }

        private void AgeDust()
        {
            // The loop walks backwards so RemoveAt does not shift dots that have not been visited
            // yet.
            for (var i = _dust.Count - 1; i >= 0; i--)
            {
                var (dot, age) = _dust[i];
                age++;
                // A dot survives 16 ages and is removed on the call that would make it 17.
                if (age > 16)
                {
                    Dust.Children.Remove(dot);
                    _dust.RemoveAt(i);
                    continue;
                }

                // The list holds value tuples, so the new age has to be written back into the
                // slot.
                _dust[i] = (dot, age);
                // Worked case: strength 0.9 at age 8 gives 1 + 8 × 0.18 × 0.9 ≈ 2.3 times the
                // size.
                var grow = 1 + age * 0.18 * (double)dot.Tag;
                dot.RenderTransform = new TransformGroup
                {
                    Children =
                    {
                        new ScaleTransform(grow, grow),
                        new TranslateTransform(-age * 0.8, -age * 0.5),
                    },
                };
                // Fades linearly from full to nothing, reaching 0 at age 16 just before removal.
                dot.Opacity = 1 - age / 16.0;
            }
        }

        private void SetMan(Lorrolix.Shell.CavePose pose)
        {
            // The first call hides the vector children and adds one Image; later calls find that
            // Image and only swap its Source.
            var art = Hunter.Children.OfType<Image>().FirstOrDefault();
            if (art is null)
            {
                foreach (UIElement child in Hunter.Children)
                {
                    child.Visibility = Visibility.Collapsed;
                }

                // The image is 0.44 of the CaveMan frame and is offset from the (24, 46) feet
                // anchor by the frame's scaled origin.
                art = new Image
                {
                    Width = CaveMan.Frame.Width * 0.44,
                    Height = CaveMan.Frame.Height * 0.44,
                    Stretch = Stretch.Fill,
                };
                RenderOptions.SetBitmapScalingMode(art, BitmapScalingMode.HighQuality);
                Canvas.SetLeft(art, 24 + CaveMan.Frame.Left * 0.44);
                Canvas.SetTop(art, 46 + CaveMan.Frame.Top * 0.44);
                Hunter.Children.Add(art);
            }

            // Each pose is drawn once and then served from the static cache.
            if (!ManCache.TryGetValue(pose, out var source))
            {
                source = CaveMan.Draw(pose, false);
                ManCache[pose] = source;
            }

            art.Source = source;
        }

        // ---------- check ----------

        private async Task CheckAsync()
        {
            // _busy blocks Enter-to-close and a second check or update, and _looking makes OnTick
            // run only the looking animation.
            _busy = true;
            _looking = true;
            _work = new CancellationTokenSource();
            CheckTitle.Text = "Looking for updates";
            CheckSub.Text = _engine.Target.AppName + " " + Current + " is on this PC";
            LookerArt.Source = LookArt[0];
            // false makes the check panel slide in from the left instead of the right.
            Go(CheckPanel, false);
            _ticker.Start();
            try
            {
                // A null manifest means no newer version was found.
                var manifest = await _engine.CheckAsync(_work.Token);
                _looking = false;
                _ticker.Stop();
                _busy = false;
                if (manifest is null) ShowUpToDate();
                else ShowAvailable(manifest);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The flags are cleared and the ticker stopped before the error shows, so the
                // error panel can close with Enter.
                _looking = false;
                _ticker.Stop();
                _busy = false;
                ShowError("Couldn't check for updates", Friendly(ex));
            }
        }

        // The caveman looks about: the art turns every few frames and he
        // leans a little, never settling.
        private void UpdateLook()
        {
            // The picture changes every 22 ticks, about 0.7 s, and cycles through the four frames.
            LookerArt.Source = LookArt[_tick / 22 % 4];
            // The lean is re-rolled only on every sixth tick, within ±1.5 degrees, using the tick
            // number as the seed.
            if (_tick % 6 != 0) return;
            var amount = (new Random(_tick).NextDouble() - 0.5) * 3;
            Looker.RenderTransform = new TransformGroup
            {
                Children =
                {
                    new SkewTransform(amount, 0, 24, 46),
                    new ScaleTransform(Scale, Scale),
                },
            };
        }

        private void BuildWordmark() =>
            BravaNix.WordmarkLetters.Build(Wordmark, 58);

        private void ShowAvailable(Lorrolix.Shell.AutomaticUpdateManifest manifest)
        {
            _manifest = manifest;
            // manifest.Version must parse as a System.Version; UpdaterTarget.Display turns it into
            // the text shown.
            var newVersion = UpdaterTarget.Display(Version.Parse(manifest.Version));
            // The edition line says where we are going; the spelling up
            // top already says what this is.
            var edition = _engine.Target.AppName.Length > 9 ? "  ·  " + _engine.Target.AppName.Substring(9) : "";
            // When AppName is longer than nine characters, the edition suffix is everything from
            // its tenth character on, after a dot separator.
            EditionText.Text = Current + "  →  " + newVersion + edition;
            TaglineText.Text = "A new Lorrolix is ready.";
            // Bytes are shown as whole mebibytes; for example, 94,371,840 bytes shows as "90 MB".
            WelcomeFoot.Text = (manifest.ByteLength / 1_048_576.0).ToString("0") + " MB. Checked against Lorrolix's signature " +
                "before it installs. Your tabs and settings stay.";
            Go(AvailablePanel);
            var back = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 };
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // The logo fades in over 450 ms after 120 ms while BackEase makes its scale overshoot
            // slightly.
            Fade(WelcomeLogo, 1, 450, 120);
            Animate(LogoScale, ScaleTransform.ScaleXProperty, 1, 650, 120, back);
            Animate(LogoScale, ScaleTransform.ScaleYProperty, 1, 650, 120, back);
            // Letters start at 260 ms and are staggered 45 ms apart. The copy follows 80 ms after
            // the last letter and the buttons 320 ms after. For example, with eight letters the copy
            // starts at 700 ms and the buttons at 940 ms.
            var delay = 260;
            // Each letter's RenderTransform must be a TranslateTransform, or the cast below
            // throws.
            foreach (UIElement letter in Wordmark.Children)
            {
                Fade(letter, 1, 320, delay);
                Animate((TranslateTransform)letter.RenderTransform, TranslateTransform.YProperty, 0, 400, delay, ease);
                delay += 45;
            }

            Fade(WelcomeCopy, 1, 600, delay + 80);
            Animate(WelcomeCopyShift, TranslateTransform.YProperty, 0, 700, delay + 80, ease);
            Fade(WelcomeActions, 1, 500, delay + 320);
            Animate(WelcomeActionsShift, TranslateTransform.YProperty, 0, 600, delay + 320, ease);
            // Focus goes to the update button and the window is brought forward once the
            // animations are queued.
            UpdateButton.Focus();
            Activate();
        }

        private void OnUpdateNow(object? sender, RoutedEventArgs e)
        {
            // The task is not awaited. The handler returns at once, and UpdateAsync carries on
            // through its awaits on the UI thread.
            UpdateAsync();
        }

        // ---------- download, then install ----------

        private async Task UpdateAsync()
        {
            // Guards against starting twice and against starting before any update was offered.
            if (_manifest is null || _busy)
            {
                return;
            }

            // A local copy keeps this run on the same manifest even if _manifest is set again.
            var manifest = _manifest;
            var newVersion = UpdaterTarget.Display(Version.Parse(manifest.Version));
            _busy = true;
            _finished = false;
            _work = new CancellationTokenSource();
            _steps.Clear();
            // Each step's number is the percent at which UpdateSteps counts it done. The download
            // fills 0 to 62, and later steps set _target to their points.
            _steps.Add(("Downloading the update", 62));
            _steps.Add(("Checking Lorrolix's signature", 68));
            _steps.Add(("Closing Lorrolix", 72));
            _steps.Add(("Installing " + newVersion, 96));
            _steps.Add(("Opening Lorrolix", 100));
            BuildStepRows();
            ProgressTitle.Text = "Updating " + _engine.Target.AppName;
            ProgressFiles.Text = "Starting the download";
            CancelButton.IsEnabled = true;
            CancelButton.Visibility = Visibility.Visible;
            CloseLorrolixButton.Visibility = Visibility.Collapsed;
            _percent = 0;
            _target = 0;
            _tick = 0;
            _doneTicks = 0;
            // -1 forces BuildTrail on the first frame of the new run.
            _huntWidth = -1;
            _tipIndex = 0;
            TipText.Text = Tips[0];
            Go(ProgressPanel);
            _ticker.Start();
            _tipTimer.Start();

            try
            {
                // Progress<T> captures the UI context it is created on, so the callback can touch
                // controls. For example, 30 of 60 MB sets _target to 31.
                var progress = new Progress<(long Read, long Total)>(p =>
                {
                    // Math.Max(1, Total) avoids dividing by zero when the total is reported as 0.
                    _target = 62.0 * p.Read / Math.Max(1, p.Total);
                    ProgressFiles.Text = (p.Read / 1_048_576.0).ToString("0") + " of " +
                        (p.Total / 1_048_576.0).ToString("0") + " MB";
                });

                // ConfigureAwait(true) keeps each continuation on the UI thread, which the control
                // updates after it need.
                var setup = await _engine.DownloadAsync(manifest, progress, _work.Token).ConfigureAwait(true);
                _target = 68;
                ProgressFiles.Text = "Signature checked";
                // A half-second pause at 68 lets the signature step show as done; Cancel still
                // ends it through the token.
                await Task.Delay(500, _work.Token).ConfigureAwait(true);

                // 70 sits between 68 and 72, which makes the closing row the current one while the
                // app is found and waited on.
                _target = 70;
                var running = _engine.RunningLorrolix();
                // Only the count matters here, so each process handle is disposed at once.
                if (running != null && running.Count > 0)
                {
                    foreach (var process in running)
                    {
                        process.Dispose();
                    }

                    ProgressFiles.Text = "Close Lorrolix to finish. Your tabs come back after.";
                    CloseLorrolixButton.Visibility = Visibility.Visible;
                    CloseLorrolixButton.IsEnabled = true;
                    CloseLorrolixButton.Content = "Close Lorrolix for me";
                    Activate();
                    // The loop polls every half second until no Lorrolix process is left. Cancel
                    // still ends the wait through the token.
                    while (true)
                    {
                        var list = _engine.RunningLorrolix();
                        var count = list.Count;
                        // Every polling round gets a fresh list and disposes all of its handles.
                        foreach (var process in list)
                        {
                            process.Dispose();
                        }

                        if (count == 0)
                        {
                            break;
                        }

                        await Task.Delay(500, _work.Token).ConfigureAwait(true);
                    }

                    CloseLorrolixButton.Visibility = Visibility.Collapsed;
                }

                // 72 marks closing as done and makes the install row current.
                _target = 72;
                // From here on OnCancel and OnClosing refuse to act, and the Cancel button is
                // hidden.
                _installing = true;
                CancelButton.Visibility = Visibility.Collapsed;
                ProgressFiles.Text = "Setup puts everything back if anything goes wrong";
                // Setup sits silent for most of the install, so the
                // display keeps creeping up toward 95 meanwhile.
                var creep = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                // Each 250 ms tick closes 3.5 percent of the gap plus 0.1, capped at 95. From 72,
                // the first tick gives 72 + 23 × 0.035 + 0.1 ≈ 72.9.
                creep.Tick += (_, _) => _target = Math.Min(95, _target + (95 - _target) * 0.035 + 0.1);
                creep.Start();
                try
                {
                    // CancellationToken.None means nothing in this window can stop the install
                    // once it has begun.
                    await _engine.InstallAsync(setup, manifest, CancellationToken.None).ConfigureAwait(true);
                }
                finally
                {
                    // The creep timer stops and _installing clears even when the install throws,
                    // so closing works again on the error panel.
                    creep.Stop();
                    _installing = false;
                }

                try
                {
                    // A failure to reopen the app is swallowed, and the update is still reported
                    // as installed.
                    _engine.OpenLorrolix();
                }
                catch (Exception)
                {
                }

                ProgressFiles.Text = newVersion + " is installed";
                // OnTick sees _finished and, once the display reaches 100, counts the done ticks
                // before showing the finish panel.
                _finished = true;
                _target = 100;
            }
            catch (OperationCanceledException) when (_work.IsCancellationRequested)
            {
                StopWork();
                ShowError("Update canceled", "Nothing was installed. You can update later from Settings.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                StopWork();
                ShowError("The update didn't finish", Friendly(ex));
            }
        }

        private void OnTick(object? sender, EventArgs e)
        {
            // The tick count rises before anything reads it, so the first frame uses tick 1.
            _tick++;
            if (_looking)
            {
                UpdateLook();
                return;
            }

            // Each tick closes 12 percent of the remaining gap, for example 0 to 7.44 on the first
            // tick toward 62. With animations off it jumps straight to the target.
            _percent += (_target - _percent) * (_motion ? 0.12 : 1);
            // Snapping within 0.05 lets _percent reach the target exactly, which the 99.9 finish
            // test and the step thresholds rely on.
            if (Math.Abs(_target - _percent) < 0.05)
            {
                _percent = _target;
            }

            UpdateHunt();
            UpdateSteps();
            if (_finished && _percent >= 99.9)
            {
                _percent = 100;
                // After _percent settles at 100, the cheer runs 35 ticks, about 1.2 s, before the
                // finish panel.
                if (++_doneTicks > 34)
                {
                    StopWork();
                    ShowUpdated();
                }
            }
        }

        private void StopWork()
        {
            // Stopping _ticker also ends the looking animation, because both scenes share it.
            _ticker.Stop();
            _tipTimer.Stop();
            _busy = false;
            _installing = false;
            _looking = false;
        }

        private void BuildStepRows()
        {
            // _stepRows is kept parallel to _steps, so row i always shows step i.
            StepList.Children.Clear();
            _stepRows.Clear();
            foreach (var s in _steps)
            {
                var dot = new Grid { Width = 16, Height = 16, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                var label = new TextBlock { Text = s.Text, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 9) };
                row.Children.Add(dot);
                row.Children.Add(label);
                StepList.Children.Add(row);
                _stepRows.Add((dot, label));
            }
        }

        private void UpdateSteps()
        {
            // done is the first step whose point has not yet been reached, with 0.01 of tolerance.
            // At 70 percent that is index 2, so rows 0 and 1 are done and row 2 is current.
            var done = _steps.FindIndex(s => _percent < s.Point - 0.01);
            if (done < 0)
            {
                // Once every point is reached, at 100, no step is current and all rows show as
                // done.
                done = _steps.Count;
            }

            for (var i = 0; i < _stepRows.Count; i++)
            {
                var (dot, label) = _stepRows[i];
                // 2 is done, 1 is current and 0 is pending.
                int state = i < done ? 2 : (i == done ? 1 : 0);
                // The Tag holds the last state drawn, so a row is rebuilt only when its state
                // changes. Between changes, the current row's inner dot pulses between 0.55 and 1
                // opacity.
                if (dot.Tag is int t && t == state)
                {
                    if (state == 1 && dot.Children.Count > 1)
                    {
                        dot.Children[1].Opacity = 0.55 + 0.45 * Math.Abs(Math.Sin(_tick / 9.0));
                    }
                    continue;
                }

                dot.Tag = state;
                dot.Children.Clear();
                label.FontWeight = FontWeights.Normal;
                if (state == 2)
                {
                    // FindResource throws if the Text, Muted, Line or Faint brush is missing from
                    // the window's resources.
                    dot.Children.Add(new Ellipse { Fill = (Brush)FindResource("Text") });
                    dot.Children.Add(new Path
                    {
                        Data = Geometry.Parse("M1,4 L3.6,6.6 L8.5,1.5"), Stroke = Brushes.Black, StrokeThickness = 1.6,
                        Width = 9.5, Height = 8, HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center, StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                    });
                    label.Foreground = (Brush)FindResource("Muted");
                }
                else if (state == 1)
                {
                    dot.Children.Add(new Ellipse { Stroke = (Brush)FindResource("Text"), StrokeThickness = 1.5 });
                    dot.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = (Brush)FindResource("Text") });
                    label.Foreground = (Brush)FindResource("Text");
                    label.FontWeight = FontWeights.SemiBold;
                }
                else
                {
                    dot.Children.Add(new Ellipse { Stroke = (Brush)FindResource("Line"), StrokeThickness = 1.5 });
                    label.Foreground = (Brush)FindResource("Faint");
                }
            }
        }

        // Texts that actually mean something about how the update works.
        private static readonly string[] Tips =
        {
            "If anything goes wrong, your Lorrolix stays exactly as it was.",
            "The update is checked against Lorrolix's signature before it installs.",
            "Your tabs come back when Lorrolix reopens.",
            "Updates are free and never need an account.",
        };
        /// <summary>
        /// Labels paired with their percent points; UpdateSteps' FindIndex relies on the points
        /// being listed in ascending order.
        /// </summary>
        private readonly List<(string Text, double Point)> _steps = new List<(string, double)>();
        private readonly List<(Grid Dot, TextBlock Label)> _stepRows = new List<(Grid, TextBlock)>();
        /// <summary>
        /// Started and stopped together with _ticker during an update, moving to the next tip every
        /// 5 s.
        /// </summary>
        private readonly DispatcherTimer _tipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        private int _tipIndex;
        /// <summary>
        /// True while a check or update is running; it blocks Enter-to-close, Check again and a
        /// second UpdateAsync.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True only while setup runs; OnCancel ignores clicks and OnClosing cancels the close.
        /// </summary>
        private bool _installing;
        private bool _finished;
        private bool _looking;
        /// <summary>
        /// The title and reason of the last error, copied into the clipboard details.
        /// </summary>
        private string _errorText = "";

        private void NextTip()
        {
            // Wraps around to the first tip after the last.
            _tipIndex = (_tipIndex + 1) % Tips.Length;
            if (!_motion)
            {
                TipText.Text = Tips[_tipIndex];
                return;
            }

            // The text changes in the fade-out's Completed handler, so the swap happens while it
            // is invisible; then it fades back in over 320 ms.
            var fade = new DoubleAnimation(1, 0, Ms(220));
            fade.Completed += (_, _) =>
            {
                TipText.Text = Tips[_tipIndex];
                TipText.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Ms(320)));
            };
            TipText.BeginAnimation(OpacityProperty, fade);
        }

        // ---------- actions ----------

        private void OnCloseLorrolix(object? sender, RoutedEventArgs e)
        {
            // Only sends the request; the polling loop in UpdateAsync notices when the app has
            // exited.
            _engine.AskLorrolixToClose();
            CloseLorrolixButton.Content = "Waiting for Lorrolix…";
            CloseLorrolixButton.IsEnabled = false;
        }

        private void OnCancel(object? sender, RoutedEventArgs e)
        {
            // Clicks during the install do nothing, since setup is run with no token.
            if (_installing)
            {
                return;
            }

            // The pending engine call or delay then throws, and UpdateAsync shows the cancelled
            // message.
            _work?.Cancel();
            CancelButton.IsEnabled = false;
        }

        private void ShowUpToDate()
        {
            FinishTitle.Text = _engine.Target.AppName + " is up to date";
            FinishBody.Text = "You have the newest " + _engine.Target.AppName + ". Checked just now.";
            FinishPath.Text = "Version " + Current;
            FinishPrimary.Content = "Check again";
            // The Tag string is what OnFinishPrimary reads to choose between checking again and
            // closing.
            FinishPrimary.Tag = "check";
            FinishSecondary.Visibility = Visibility.Visible;
            ShowFinish();
        }

        private void ShowUpdated()
        {
            // Falls back to an empty version when no manifest was ever set.
            var version = _manifest is null ? "" : UpdaterTarget.Display(Version.Parse(_manifest.Version));
            FinishTitle.Text = _engine.Target.AppName + " is updated";
            FinishBody.Text = "Version " + version + " is installed. Lorrolix is opening again with your tabs.";
            FinishPath.Text = "Installed in " + _engine.Target.InstallDirectory;
            FinishPrimary.Content = "Done";
            FinishPrimary.Tag = "close";
            FinishSecondary.Visibility = Visibility.Collapsed;
            ShowFinish();
        }

        private void ShowFinish()
        {
            Go(FinishPanel);
            if (!_motion)
            {
                return;
            }

            // The dash offset going from 12 to 0 draws the tick in, starting 380 ms after the
            // panel change.
            DoneTick.StrokeDashOffset = 12;
            DoneTick.BeginAnimation(Path.StrokeDashOffsetProperty, new DoubleAnimation(12, 0, Ms(420))
            {
                BeginTime = Ms(380),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
            // One animation object drives both axes, so the mark grows evenly from 0.6 to 1 with a
            // small overshoot.
            var pop = new DoubleAnimation(0.6, 1, Ms(520))
            {
                BeginTime = Ms(150),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 },
            };
            DoneScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            DoneScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
        }

        private void OnFinishPrimary(object? sender, RoutedEventArgs e)
        {
            // "check" starts a new check; any other Tag closes the window.
            if ((string)FinishPrimary.Tag == "check")
            {
                CheckAsync();
                return;
            }

            Close();
        }

        private void ShowError(string title, string reason)
        {
            // Keeps the combined text for OnCopyDetails, since the panel shows title and reason
            // separately.
            _errorText = title + ": " + reason;
            ErrorTitle.Text = title;
            ErrorBody.Text = reason;
            CopyButton.Content = "Copy details";
            Go(ErrorPanel);
            Activate();
        }

        /// <summary>
        /// In UpdateAsync, cancellations from this run's own token are caught earlier, so any
        /// TaskCanceledException arriving here from there was not caused by that token.
        /// </summary>
        private static string Friendly(Exception ex) => ex switch
        {
            HttpRequestException => "Lorrolix couldn't reach downloads.example. Check your internet connection and try again.",
            TaskCanceledException => "downloads.example took too long to answer. Try again in a moment.",
            System.Security.Cryptography.CryptographicException =>
                "The update failed Lorrolix's security check, so it was not installed.",
            _ => ex.Message,
        };

        private void OnCheckAgain(object? sender, RoutedEventArgs e)
        {
            if (!_busy)
            {
                CheckAsync();
            }
        }

        private void OnCopyDetails(object? sender, RoutedEventArgs e)
        {
            // One fact per line, joined with CRLF.
            var details = string.Join("\r\n", new[]
            {
                _engine.Target.AppName + " Updater",
                "Installed: " + Current + " in " + _engine.Target.InstallDirectory,
                "Channel: " + _engine.Target.Channel + " (" + _engine.Target.Feed + ")",
                "Problem: " + _errorText,
                "Windows: " + Environment.OSVersion.VersionString,
            });
            try
            {
                // Clipboard.SetText can throw COMException when another process holds the
                // clipboard; the button then keeps its "Copy details" text.
                Clipboard.SetText(details);
                CopyButton.Content = "Copied";
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
        }

        // Everything leaves with the same two moves: the panel eases out
        // and in a direction, and the cave dims in proportion to how much
        // behind the content is allowed to show.
        private void Go(Grid next, bool forward = true)
        {
            // Asking for the panel already shown does nothing, with no veil change and no slide.
            if (next == _current)
            {
                return;
            }
            var previous = _current;
            _current = next;
            next.Visibility = Visibility.Visible;

            // The cave shows most behind the available panel (veil 0.3), less behind check and
            // progress (0.8), and least behind finish and error (0.92).
            double veil = next == AvailablePanel ? 0.3 : next == ProgressPanel || next == CheckPanel ? 0.8 : 0.92;
            double wash = next == AvailablePanel ? 1 : 0;
            if (_motion)
            {
                CaveVeil.BeginAnimation(OpacityProperty, new DoubleAnimation(veil, Ms(600)));
                WelcomeWash.BeginAnimation(OpacityProperty, new DoubleAnimation(wash, Ms(600)));
            }
            else
            {
                CaveVeil.Opacity = veil;
                WelcomeWash.Opacity = wash;
            }

            // Without motion, the old panel is hidden at once and the new one appears at full
            // opacity.
            if (!_motion)
            {
                previous.Visibility = Visibility.Collapsed;
                next.Opacity = 1;
                return;
            }

            // Going forward, the new panel enters from 24 px to the right while the old one drifts
            // 12 px left; going back reverses both.
            var direction = forward ? 24 : -24;
            var shift = new TranslateTransform();
            previous.RenderTransform = shift;
            var fadeOut = new DoubleAnimation(1, 0, Ms(160)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
            fadeOut.Completed += (_, _) =>
            {
                // The old panel is collapsed only if it did not become current again during its
                // 160 ms fade.
                if (_current != previous)
                {
                    previous.Visibility = Visibility.Collapsed;
                }
                // Removing the animation lets the local opacity of 1 take effect, so the panel is
                // opaque the next time it is shown.
                previous.BeginAnimation(OpacityProperty, null);
                previous.Opacity = 1;
            };
            previous.BeginAnimation(OpacityProperty, fadeOut);
            shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, -direction / 2, Ms(160)));

            var incoming = new TranslateTransform(direction, 0);
            next.RenderTransform = incoming;
            next.Opacity = 0;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // The incoming panel starts 110 ms in, overlapping the end of the outgoing fade.
            next.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Ms(300)) { BeginTime = Ms(110), EasingFunction = ease });
            incoming.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(direction, 0, Ms(340)) { BeginTime = Ms(110), EasingFunction = ease });
        }

        // ---------- ambient cave ----------

        private void StartAmbient()
        {
            // The picture cycle runs even with animations off; ShowCave then swaps the picture
            // without a crossfade.
            _caveTimer.Tick += (_, _) => ShowCave((_cave + 1) % Caves.Length);
            _caveTimer.Start();
            if (!_motion)
            {
                return;
            }

            // The zoom and the two drifts run on periods of 38, 29 and 23 seconds, so they move
            // out of phase with each other.
            Loop(CaveScale, ScaleTransform.ScaleXProperty, 1.04, 1.10, 38000);
            Loop(CaveScale, ScaleTransform.ScaleYProperty, 1.04, 1.10, 38000);
            Loop(CaveShift, TranslateTransform.XProperty, 0, -22, 29000);
            Loop(CaveShift, TranslateTransform.YProperty, 0, 10, 23000);
        }

        private void ShowCave(int index)
        {
            // Asking for the picture already shown does nothing.
            if (index == _cave)
            {
                return;
            }

            _cave = index;
            var next = new BitmapImage();
            next.BeginInit();
            next.UriSource = new Uri("pack://application:,,,/" + Caves[index]);
            // OnLoad decodes the whole image during EndInit, which lets it be frozen at once.
            next.CacheOption = BitmapCacheOption.OnLoad;
            next.EndInit();
            next.Freeze();

            if (!_motion)
            {
                CaveImage.Source = next;
                return;
            }

            // The new picture fades in over the old one for 1.8 s; afterwards it becomes the base
            // image and the overlay is cleared and hidden.
            CaveImageNext.Source = next;
            var fade = new DoubleAnimation(0, 1, Ms(1800)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            fade.Completed += (_, _) =>
            {
                CaveImage.Source = next;
                CaveImageNext.BeginAnimation(OpacityProperty, null);
                CaveImageNext.Opacity = 0;
            };
            CaveImageNext.BeginAnimation(OpacityProperty, fade);
        }

        // ---------- window chrome ----------

        private void OnTitleDrag(object? sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is called only while the
            // button is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnMinimize(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnClose(object? sender, RoutedEventArgs e)
        {
            // Goes through OnClosing, which may refuse the close.
            Close();
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // Closing is refused while setup runs, so the window stays open until the install
            // ends.
            if (_installing)
            {
                e.Cancel = true;
                return;
            }

            // Any check or download still running is cancelled and the engine is disposed, so no
            // engine calls should follow.
            _work?.Cancel();
            _engine.Dispose();
        }

        // ---------- animation helpers ----------

        private static TimeSpan Ms(int ms) => TimeSpan.FromMilliseconds(ms);

        // With animations turned off these set the final value at once.
        private void Fade(UIElement element, double to, int ms, int delay)
        {
            // Without motion, the final opacity is set at once and the delay is ignored.
            if (!_motion)
            {
                element.Opacity = to;
                return;
            }

            element.BeginAnimation(OpacityProperty, new DoubleAnimation(to, Ms(ms))
            {
                BeginTime = Ms(delay),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
        }

        /// <summary>
        /// Two overloads are needed because BeginAnimation is defined separately on Animatable and
        /// UIElement.
        /// </summary>
        private void Animate(Animatable target, DependencyProperty property, double to, int ms, int delay, IEasingFunction ease)
        {
            if (!_motion)
            {
                // Sets a local value; with no animation running, it shows at once.
                target.SetValue(property, to);
                return;
            }

            target.BeginAnimation(property, new DoubleAnimation(to, Ms(ms)) { BeginTime = Ms(delay), EasingFunction = ease });
        }

        private void Animate(UIElement target, DependencyProperty property, double to, int ms, int delay, IEasingFunction ease)
        {
            if (!_motion)
            {
                target.SetValue(property, to);
                return;
            }

            target.BeginAnimation(property, new DoubleAnimation(to, Ms(ms)) { BeginTime = Ms(delay), EasingFunction = ease });
        }

        /// <summary>
        /// Unlike Fade and Animate, this does not check _motion, so its callers must; it swings
        /// back and forth with a sine ease forever.
        /// </summary>
        private static void Loop(Animatable target, DependencyProperty property, double from, double to, int ms)
        {
            target.BeginAnimation(property, new DoubleAnimation(from, to, Ms(ms))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            });
        }
    }
}
