/*
 * Draws a small animated caveman in a borderless, transparent, non-activating window that sits on
 * the bottom edge of the owning shell window. A one-second dispatcher timer runs Think, which
 * reads the shell's hunting state and how long he has been left alone, then picks a Mood. Be
 * records that mood, resets the animation tick and redraws, and Draw turns mood and tick into
 * poses on a CaveStage. Mouse handlers let him be dragged, with a per-frame FrameClock running
 * DriftStep as a pendulum, and thrown, after which the same step simulates gravity, walls and
 * bounces until he rests. His spot along the shell is kept as a 0–1 fraction, read from and
 * written to a profile file, and Settle places the window from it. While he is Held or Falling,
 * Think and Settle both stand aside so the physics alone moves him.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace Lorrolix.Shell;

// A little caveman who stands at the bottom of Lorrolix's window, wanders
// about, can be picked up and thrown, and shows when a hunt is running.
// All of it is drawn on the spot, at whatever size he was given.
internal sealed class CaveCompanion : Window
{
    /// <summary>
    /// Stage size in units; Floor is the y his feet stand on, 10 units above the stage bottom,
    /// which is the same 10 the hit area's bottom margin leaves.
    /// </summary>
    private const double StageWidth = 236, StageHeight = 214, Floor = 204;

    /// <summary>
    /// Win32 extended-style index and flags: no activation on click, tool-window style, and
    /// SetWindowPos flags that keep size and z-order and skip activation.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    /// <summary>
    /// The owning shell, used for placement, hunting state, menu resources and the actions the menu
    /// runs.
    /// </summary>
    private readonly MainWindow shell;
    private readonly CaveStage stage;
    /// <summary>
    /// The mind: a background-priority tick once a second that drives Think; the per-frame physics
    /// runs separately on air.
    /// </summary>
    private readonly DispatcherTimer mind = new(DispatcherPriority.Background) {
        Interval = TimeSpan.FromSeconds(1),
    };
    private readonly FrameClock air;
    private readonly Random chance = new();
    private readonly double size;
    private Mood mood;
    /// <summary>
    /// since marks when the current mood began (read through In); touched marks the last
    /// interaction and feeds the sit and sleep thresholds.
    /// </summary>
    private long since = Environment.TickCount64;
    private long touched = Environment.TickCount64;
    /// <summary>
    /// Earliest tick count at which Think may start another idle action.
    /// </summary>
    private long next;
    /// <summary>
    /// The speech bubble's text, empty when silent; saidUntil is when Think clears it, or 0 for
    /// nothing pending.
    /// </summary>
    private string said = "";
    private long saidUntil;
    /// <summary>
    /// Direction he faces and walks; true means leftward.
    /// </summary>
    private bool left;
    /// <summary>
    /// working mirrors a running hunt; asking records that "Need your yes." is showing for a hunt
    /// that waits on the user.
    /// </summary>
    private bool working, asking;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint window, int index, int value);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after,
                                            int x, int y, int width, int height, uint flags);

    // ── Place ───────────────────────────────────────────────────────
    // Where he lives along Lorrolix's window edge, from the left (0) to
    // the right (1).

    private double place = 0.86;

    /// <summary>
    /// Stores place as a single invariant-culture number.
    /// </summary>
    private static string PlaceFile => ProfilePaths.FilePath("companion.txt");

    internal CaveCompanion(MainWindow owner, string sizeName, int furs)
    {
        shell = owner;
        Owner = owner;
        Title = "Caveman friend";
        // "small" gives 0.42, "big" 0.78, anything else 0.58; every drawn length below is
        // multiplied by this.
        size = sizeName == "small" ? 0.42 : sizeName == "big" ? 0.78 : 0.58;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Width = StageWidth;
        Height = StageHeight;

        // A furs index of 0 or one past the wardrobe leaves Furs null, so the default fur colours
        // are drawn.
        stage = new CaveStage(StageWidth, StageHeight, Floor, Draw) {
            ManScale = size,
            Furs = furs > 0 && furs < CaveStage.Wardrobe.Length
                ? CaveStage.Wardrobe[furs] : null,
        };

        // Drawn last, so the man's own shapes outline him.
        var hit = new Border {
            Background = Brushes.Transparent,
            Width = 120 * size, Height = 158 * size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 10),
            Cursor = Cursors.Hand,
            ToolTip = null,
        };
        // The transparent border is the only hit area: 120×158 units scaled by size, so at 0.58 it
        // is about 70×92 units centred over him.
        AutomationProperties.SetName(hit, "Caveman friend");
        Content = new Grid { Children = { stage, hit } };

        // Left button picks up and throws; the capture taken in Press keeps drag events coming
        // when the cursor leaves the small window.
        hit.MouseLeftButtonDown += Press;
        hit.MouseMove += Drag;
        hit.MouseLeftButtonUp += Release;
        // If capture is lost mid-press, the press is finished as if released, so a drag cannot
        // stay stuck.
        hit.LostMouseCapture += (_, _) => { if (pressed) LetGo(); };
        // Handled so the right-click does not travel further; the menu replaces any default
        // behaviour.
        hit.MouseRightButtonUp += (_, e) => { e.Handled = true; OpenMenu(); };

        try
        {
            // Only a value in [0, 1] is accepted; a missing file, unreadable text or out-of-range
            // number keeps the default 0.86.
            if (double.TryParse(File.ReadAllText(PlaceFile),
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out var saved) && saved is >= 0 and <= 1)
                place = saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // The extended styles can only be set once the window has a handle; no-activate keeps
        // clicks on him from stealing focus, and tool-window keeps him out of Alt+Tab.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            SetWindowLong(handle, GwlExStyle,
                GetWindowLong(handle, GwlExStyle) | WsExNoActivate | WsExToolWindow);
        };

        // air runs Drift on every rendered frame, but only between Start and Stop.
        air = new FrameClock(Drift);

        mind.Tick += (_, _) => Think();
        // On load he is placed first, then the mind starts and thinks once at once, so he does not
        // wait a second for a first mood.
        Loaded += (_, _) => { Settle(); mind.Start(); Think(); };
        // Stopping both clocks and the stage animation on close drops their references to this
        // window.
        Closed += (_, _) => { mind.Stop(); air.Stop(); stage.Moving = false; };
    }

    private static bool Motion => ShellMotion.Enabled;

    // Where he stands: Lorrolix's window, in units rather than device pixels.
    private Rect Ground()
    {
        // Both corners come back in device pixels; TransformFromDevice of this window's source
        // turns them into units.
        var top = shell.PointToScreen(new Point(0, 0));
        var bottom = shell.PointToScreen(
            new Point(shell.ActualWidth, shell.ActualHeight));
        var source = PresentationSource.FromVisual(this)?.CompositionTarget;
        var device = source?.TransformFromDevice ?? Matrix.Identity;
        return new Rect(device.Transform(top), device.Transform(bottom));
    }

    internal void Settle()
    {
        // PointToScreen needs the shell connected to a presentation source, so placement waits
        // until it is visible and has one; during a drag or flight the physics owns the window
        // position.
        if (dragging
            || mood is Mood.Held or Mood.Fall
            || !shell.IsVisible || PresentationSource.FromVisual(shell) is null)
            return;
        // With a 1200-unit-wide shell and place 0.86, Left = shell.Left + 0.86 × (1200 − 236) ≈
        // shell.Left + 829.
        var now = Ground();
        // The feet meet Lorrolix's floor, a touch into the window rim.
        Left = now.Left + place * Math.Max(0, now.Width - Width);
        // The window hangs 4 units below the shell's bottom edge, so feet at Top + 204 stand 6
        // units above that edge.
        Top = now.Bottom - Height + 4;
    }

    // Where his feet ended up becomes his place.
    private void KeepPlace()
    {
        var now = Ground();
        // The inverse of Settle; the Max(1, …) keeps the division finite when the shell is no
        // wider than the stage.
        place = Math.Clamp((Left - now.Left)
                           / Math.Max(1, now.Width - Width), 0, 1);
    }

    // ── Mind ────────────────────────────────────────────────────────
    // Nothing to schedule: every second we look at the shell, and, when
    // it is harmless, pick something for him to do.

    private enum Mood
    {
        /// <summary>
        /// Stand to Work are chosen by the mind; Held and Fall belong to the physics; Dazed, Land
        /// and Glad follow a landing or a finished hunt.
        /// </summary>
        Stand, Look, Wave, Walk, Jump, Sit, Sleep, Work,
        Held, Fall, Dazed, Land, Glad,
    }

    /// <summary>
    /// Every mood change restarts its animation from tick 0, which Draw's per-mood timings rely on.
    /// </summary>
    private void Be(Mood to)
    {
        mood = to;
        since = Environment.TickCount64;
        stage.Tick = 0;
        // The stage animates by itself only for moving moods; Sit and Sleep are advanced by Think,
        // and Held and Fall by DriftStep.
        stage.Moving = Motion && to is not Mood.Sit and not Mood.Sleep
                                 and not Mood.Held and not Mood.Fall;
        stage.Redraw();
    }

    /// <summary>
    /// The bubble is drawn at once, but removed only by Think's next tick, so it can linger up to a
    /// second past milliseconds.
    /// </summary>
    private void Say(string words, int milliseconds = 2600)
    {
        said = words;
        saidUntil = Environment.TickCount64 + milliseconds;
        stage.Redraw();
    }

    /// <summary>
    /// Seconds spent in the current mood.
    /// </summary>
    private double In => (Environment.TickCount64 - since) / 1000.0;
    private static readonly string[] Murmurs =
    {
        "Mmrh?", "Hrm hrm.", "Ooga.", "Ugh. Friend.", "Fire warm.",
        "Hunt soon?", "Mmm. Mammoth.", "Grrmh.", "Heh heh.", "You. Good.",
    };

    /// <summary>
    /// Order matters: speech expiry first, then physics moods leave untouched, then the hunt's
    /// start and end, then timed moods ending, then idleness, and only last a fresh idle action.
    /// </summary>
    private void Think()
    {
        var now = Environment.TickCount64;
        // Taken before working can change below, so it describes the shell as this tick found it.
        var absent = !shell.IsActive && !working;
        if (saidUntil != 0 && now > saidUntil) { said = ""; saidUntil = 0; stage.Redraw(); }
        if (mood is Mood.Held or Mood.Fall) return;
        var (busy, waiting) = MainWindow.HuntingState();
        // A hunt that starts interrupts whatever he was doing; return keeps the idle logic from
        // overriding Work this tick.
        if (busy && !working) { working = true; asking = false; Say("Me work.", 2600); Be(Mood.Work); return; }
        // When the hunt ends he celebrates for up to 4 s, and touched is reset so he does not drop
        // straight to Sit or Sleep.
        if (!busy && working)
        {
            working = asking = false;
            touched = now;
            Say("Done!", 5000);
            Be(Mood.Glad);
            return;
        }
        // While working, only the ask prompt can change; its 60 s lifetime is cleared early the
        // moment the hunt stops waiting.
        if (working)
        {
            // Something on Lorrolix's side wants your yes: the hunt window
            // said Ask and has not been answered.
            if (waiting && !asking) { asking = true; Say("Need your yes.", 60000); }
            else if (!waiting && asking) { asking = false; said = ""; saidUntil = 0; }
            return;
        }
        // Each passing mood returns to Stand once its time is up: 0.9 s for Jump and Land, 2.6 s
        // for Look and Wave, 4 s for Glad, 2.2 s for Dazed, 3 s for Walk.
        if ((mood is Mood.Jump or Mood.Land) && In > 0.9
            || (mood is Mood.Look or Mood.Wave) && In > 2.6
            || mood is Mood.Glad && In > 4
            || mood is Mood.Dazed && In > 2.2
            || mood is Mood.Walk && In > 3) Be(Mood.Stand);
        var quiet = (now - touched) / 1000.0;
        // Left untouched for over 150 s while standing or sitting he falls asleep; over 45 s while
        // standing he sits first.
        if (quiet > 150 && mood is Mood.Stand or Mood.Sit
            && quiet > 150) { if (mood is not Mood.Sleep) Be(Mood.Sleep); }
        else if (quiet > 45 && mood is Mood.Stand) Be(Mood.Sit);

        // Sleep is a still mood, so this is what animates the rising Zs: two ticks per second.
        if (mood is Mood.Sleep)
        {
            stage.Tick += 2;
            stage.Redraw();
            return;
        }
        if (mood is Mood.Sit && quiet > 150) { Be(Mood.Sleep); return; }
        // Everything else only happens while you are in Lorrolix.
        if (mood is not Mood.Stand || absent || now < next) return;
        // The next idle action comes 6 to 15 s later (6000 ms plus up to 8999).
        next = now + 6000 + chance.Next(9000);
        // Six equal outcomes: Jump 1 in 6, Walk 2 in 6, Wave 1 in 6, Look 2 in 6.
        switch (chance.Next(6))
        {
            case 0: Be(Mood.Jump); break;
            // Past 0.8 he always walks left; at 0.15 or less he always walks right; between, a
            // coin decides.
            case 1 or 2:
                // Near the right edge he walks left; elsewhere either way.
                left = place > 0.8 || place > 0.15 && chance.Next(2) == 0;
                Be(Mood.Walk);
                break;
            case 3: Be(Mood.Wave); break;
            default: Be(Mood.Look); break;
        }
    }

    // ── Hands off ───────────────────────────────────────────────────
    // Pick him up with the left button and wave him about; let go and
    // he comes back down by gravity to the window's edge.  Right button:
    // a little menu.

    private bool pressed, dragging;
    private Point grab;
    /// <summary>
    /// speed is in units per second; angle and turning in degrees and degrees per second; swing and
    /// swingSpeed likewise, for the hanging pendulum.
    /// </summary>
    private Vector speed;                      // units a second
    private double angle, turning;             // degrees: the body, and its spin
    private double swing, swingSpeed;          // the pendulum he hangs as
    /// <summary>
    /// Recent cursor positions in units with their tick counts, from which HandSpeed measures a
    /// throw.
    /// </summary>
    private readonly Queue<(long at, Point hand)> trail = new();
    private long lastStep;
    private Vector handSpeed;
    private Point flying;                      // the body's top-left
    /// <summary>
    /// Counters and total times for DriftStep runs and window moves, gathered in Drift and MoveTo.
    /// </summary>
    internal int Steps, Moves;                 // what the timestep and the frame clock ran
    internal double StepMilliseconds, MoveMilliseconds;

    /// <summary>
    /// Device pixels to units for this window; identity before it has a source.
    /// </summary>
    private Matrix ToUnits => PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
                              ?? Matrix.Identity;

    // Where he is held on his own picture, and where that is on the stage.
    private static readonly Point Collar = new(-2, -78);
    /// <summary>
    /// At size 0.58 the scruff sits at (114.52, 135.56) on the stage, the point kept under the
    /// cursor while carried.
    /// </summary>
    private Point Scruff => new(118 - 6 * size, Floor - 118 * size);

    private void Press(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        pressed = true;
        dragging = false;
        // In device pixels, as is every PointToScreen result compared against it in Drag.
        grab = PointToScreen(e.GetPosition(this));
        // Catching him in flight stops the physics; LetGo restarts it if the press turns out to be
        // a click.
        air.Stop();
        trail.Clear();
        ((UIElement)sender).CaptureMouse();
    }

    private void Drag(object sender, MouseEventArgs e)
    {
        if (!pressed || e.LeftButton != MouseButtonState.Pressed) return;
        var now = PointToScreen(e.GetPosition(this));
        // The 5-pixel threshold is in device pixels, before the conversion to units.
        if (!dragging && (now - grab).Length < 5) return;   // a click, not a grab
        if (!dragging) PickUp();
        // The first real move picks him up; every move then places the scruff under the hand.
        Carry(ToUnits.Transform(now));
    }

    private void PickUp()
    {
        // Clears all motion left from an earlier flight so the pendulum and throw start from rest.
        dragging = true;
        touched = Environment.TickCount64;
        speed = default;
        angle = turning = 0;
        swing = swingSpeed = 0;
        handSpeed = default;
        Say(chance.Next(2) == 0 ? "Hey! Furs!" : "Put down!", 1200);
        Be(Mood.Held);
        lastStep = Environment.TickCount64;
        air.Start();
    }

    private void Carry(Point hand)
    {
        // Window position is the hand minus the scruff's stage offset, so the scruff point follows
        // the cursor exactly.
        MoveTo(hand.X - Scruff.X, hand.Y - Scruff.Y);
        var now = Environment.TickCount64;
        // Entries older than 110 ms are dropped, but never below two, so HandSpeed always has a
        // span to measure.
        trail.Enqueue((now, hand));
        while (trail.Count > 2 && now - trail.Peek().at > 110) trail.Dequeue();
    }

    // How fast the hand was going when it let go, over the last stretch
    // of cursor moves, and not faster than anything a hand could throw.
    private Vector HandSpeed()
    {
        // Zero when the samples span under 12 ms or the newest is over 90 ms old, so a hand that
        // stopped before letting go just drops him.
        if (trail.Count < 2) return default;
        var from = trail.Peek();
        var to = trail.Last();
        var seconds = (to.at - from.at) / 1000.0;
        if (seconds < 0.012 || Environment.TickCount64 - to.at > 90) return default;
        var speed = (to.hand - from.hand) / seconds;
        // A speed of (3000, 4000), length 5000, is scaled down to (2520, 3360), keeping its
        // direction at 4200.
        return speed.Length > 4200 ? speed / speed.Length * 4200 : speed;
    }

    private void Release(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!pressed) return;
        // Read before LetGo clears dragging; a press that never moved counts as a touch unless he
        // is mid-flight.
        var moved = dragging;
        LetGo();
        ((UIElement)sender).ReleaseMouseCapture();
        if (!moved && mood != Mood.Fall) Touch();
    }

    /// <summary>
    /// Shared by Release and lost capture; only a real drag ends in a throw.
    /// </summary>
    private void LetGo()
    {
        pressed = false;
        if (!dragging)
        {
            // A click without a drag lets an interrupted flight carry on.
            if (mood == Mood.Fall) { lastStep = Environment.TickCount64; air.Start(); }
            return;
        }
        dragging = false;
        Throw(HandSpeed());
    }

    private void Throw(Vector with)
    {
        speed = with;
        angle = swing;          // the pendulum keeps the direction it was going
        // Spin comes from the swing and the sideways throw: swingSpeed 0 and a throw of 2000
        // across gives 440°/s, capped at ±1100.
        turning = Math.Clamp(swingSpeed * 0.6 + with.X * 0.22, -1100, 1100);
        if (with.Length > 1500) Say("WAAAH!", 1500);
        // Without motion there is no flight: he stands where released, his place is taken from
        // there, he is snapped to the floor and the place saved.
        if (!Motion)
        {
            air.Stop();
            angle = 0;
            Be(Mood.Stand);
            KeepPlace();
            Settle();
            SavePlace();
            return;
        }
        // The flight starts from the window's current position in units.
        flying = new Point(Left, Top);
        Be(Mood.Fall);
        lastStep = Environment.TickCount64;
        air.Start();
    }

    private void SavePlace()
    {
        try
        {
            File.WriteAllText(PlaceFile, place.ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void Drift()
    {
        // Times each step into the StepMilliseconds total, with Steps counting them.
        var clock = Stopwatch.StartNew();
        DriftStep();
        Steps++;
        StepMilliseconds += clock.Elapsed.TotalMilliseconds;
    }

    private void DriftStep()
    {
        var now = Environment.TickCount64;
        // Frame gaps are clamped to 4–40 ms, so a 100 ms stall integrates as 40 ms and cannot
        // fling him through the floor.
        var seconds = Math.Clamp((now - lastStep) / 1000.0, 0.004, 0.04);
        lastStep = now;

        // Carried: his swing comes from the change in how fast the hands
        // move, not from where he is.
        if (mood == Mood.Held)
        {
            var hand = HandSpeed();
            // The hand's acceleration, clamped to ±30000 across and ±9000 up and down, drives the
            // swing.
            var a = (hand - handSpeed) / seconds;
            handSpeed = hand;
            a = new Vector(Math.Clamp(a.X, -30000, 30000),
                           Math.Clamp(a.Y, -9000, 9000));

            // A pendulum from the scruff he is carried by: gravity pulls
            // it down, and the hands push its base about.
            var rest = swing * Math.PI / 180;
            // A 95-unit pendulum: gravity 2600 less a quarter of the upward hand acceleration
            // pulls it by sin, sideways acceleration pushes it by cos; the result is radians per
            // second squared.
            var pull = -((2600 - a.Y * 0.25) / 95) * Math.Sin(rest)
                       - a.X * 0.34 / 95 * Math.Cos(rest);
            // Converted to degrees, since swing and swingSpeed are kept in degrees.
            swingSpeed += pull * 180 / Math.PI * seconds;

            // Air resistance ends the swing.
            swingSpeed *= Math.Exp(-2.6 * seconds);
            // Held within ±115°; hitting that stop reverses and keeps 30% of the swing speed.
            swing = Math.Clamp(swing + swingSpeed * seconds, -115, 115);
            if (Math.Abs(swing) >= 115) swingSpeed *= -0.3;   // and swing back

            // A hand still for over 120 ms leaves a single fresh sample, so HandSpeed reads zero
            // and the next move is measured from now.
            if (trail.Count > 0 && now - trail.Last().at > 120)
            {
                var steady = trail.Last().hand;
                trail.Clear();
                trail.Enqueue((now, steady));
            }
            stage.Tick++;
            stage.Redraw();
            return;
        }

        // Neither held nor falling: nothing to simulate, so the frame clock unsubscribes.
        if (mood != Mood.Fall) { air.Stop(); return; }

        var ground = Ground();
        // The feet land on the window's bottom edge itself.
        var floor = ground.Bottom - Height + 4;
        // At size 0.58 he may go about 104 units past either side of the shell.
        var arms = 118 - 24 * size;     // how far past the window's sides he may go

        // Gravity, and the air resistance that slows him.
        speed.Y += 2600 * seconds;
        // Drag of 22% a second applies to both axes; gravity matches the pendulum's 2600 units/s².
        speed *= Math.Exp(-0.22 * seconds);

        var x = flying.X + speed.X * seconds;
        var y = flying.Y + speed.Y * seconds;
        angle += turning * seconds;

        // Hits faster than 900 units/s say "Bonk."; the reversed speed keeps only 20%, and the
        // spin reverses at 60%.
        void Wall()
        {
            // Giving up some of his sideways speed when he hits is what
            // makes a wall stop him rather than bounce him back.
            if (Math.Abs(speed.X) > 900) Say("Bonk.", 1100);
            speed.X *= -0.2;
            turning *= -0.6;
        }

        // Walls sit arms beyond the shell's sides; the position is pinned there before speed is
        // changed.
        if (x < ground.Left - arms)
        { x = ground.Left - arms; Wall(); }
        else if (x > ground.Right - Width + arms)
        { x = ground.Right - Width + arms; Wall(); }

        // He never goes below the floor; landing pins y to it.
        var landed = y >= floor;
        if (landed) y = floor;

        flying = new Point(x, y);
        // Window moves are coalesced; the simulation keeps its own position in flying.
        MoveSoon(x, y);

        if (landed)
        {
            // Falls faster than 260 units/s bounce: at 2000 he rises at 760, keeps 78% of his
            // sideways speed, and, being over 1500, will land dazed.
            var fell = speed.Y;
            if (fell > 260)
            {
                // Up again, softer.
                speed.Y = -fell * 0.38;
                speed.X *= 0.78;
                turning = turning * 0.5 + speed.X * 0.12;
                if (fell > 1500) { hardHit = true; Say("OOF!", 1500); }
            }
            else
            {
                // It has settled: come to rest on his feet, and then roll
                // the rest of the way upright.  He has no business lying
                // on his side.
                speed.Y = 0;
                // Slower landings slide: sideways speed decays fast and the spin stops.
                speed.X *= Math.Exp(-5.5 * seconds);
                // He rolls to the nearest whole turn: at 400° the target is 360°, and he closes up
                // to 9 times the frame time of the gap each step.
                var up = Math.Round(angle / 360) * 360;
                angle += (up - angle) * Math.Min(1, 9 * seconds);
                turning = 0;
                if (Math.Abs(speed.X) < 24 && Math.Abs(up - angle) < 4)
                {
                    // At rest: the pending coalesced move is discarded and the final position
                    // applied directly, so a late callback cannot move him afterwards.
                    air.Stop();
                    moveTo = null;
                    MoveTo(flying.X, flying.Y);
                    angle = 0;
                    speed = default;
                    touched = now;
                    KeepPlace();
                    SavePlace();
                    // A bounce over 1500 during this flight leaves him dazed; otherwise he lands
                    // in a crouch.
                    Be(hardHit ? Mood.Dazed : Mood.Land);
                    hardHit = false;
                    return;
                }
            }
        }

        stage.Tick++;
        stage.Redraw();
    }

    /// <summary>
    /// Set by a hard bounce and read and cleared when the flight comes to rest.
    /// </summary>
    private bool hardHit;

    // ── Menu ────────────────────────────────────────────────────────

    // A touch wakes him and makes him notice; while a hunt waits for you
    // or has just finished, it shows the hunt.
    internal void Touch()
    {
        // Judged before the touch.
        var wasAsleep = mood == Mood.Sleep;
        // Any touch resets idleness, even one that only opens the hunt.
        touched = Environment.TickCount64;
        // While a hunt asks, or right after "Done!" is still showing, a touch opens the hunt
        // instead of making him react.
        if (asking || mood == Mood.Glad && said == "Done!")
        {
            shell.ShowWorkingHunt();
            return;
        }
        Say(working ? "Axe not sharp yet." : wasAsleep ? "Hmmh? Awake." : Murmurs[chance.Next(Murmurs.Length)]);
        // The voice is optional per shell setting and picks one of four murmurs.
        if (shell.CompanionVoice) CaveVoice.Murmur(chance.Next(4));
        // While working he only speaks; otherwise sleeping leads to Look, and awake to Jump.
        if (!working) Be(wasAsleep ? Mood.Look : Mood.Jump);
    }

    /// <summary>
    /// Icon outlines in path markup, parsed by Geometry.Parse and drawn in a 16×16 box with uniform
    /// stretch.
    /// </summary>
    private const string TaskGlyph = "M4,20 L18,6 M13,4 L20,4 L20,11 M4,20 L5,15 M4,20 L9,19";
    private const string EyeGlyph = "M2,12 C6,5 18,5 22,12 C18,19 6,19 2,12 Z M9,12 A3,3 0 1 1 15,12 A3,3 0 1 1 9,12";
    private const string UpArrow = "M12,20 L12,5 M6,11 L12,5 L18,11";
    private const string SitGlyph = "M4,20 L20,20 M8,20 C8,15 16,15 16,20 M12,14 C9,10 13,8 12,4 C16,8 15,11 12,14";
    private const string MoonGlyph = "M20,14 A8,8 0 0 1 10,4 A8,8 0 1 0 20,14 Z";
    private const string DialsGlyph = "M4,7 L13,7 M17,7 L20,7 M4,17 L7,17 M11,17 L20,17 M15,4.5 L15,9.5 M9,14.5 L9,19.5";
    private const string HomeGlyph = "M4,12 L12,5 L20,12 M6,10.5 L6,20 L18,20 L18,10.5";

    private void OpenMenu()
    {
        touched = Environment.TickCount64;
        // His own window never activates, so the menu is placed on the shell, which is activated
        // first.
        shell.Activate();
        var menu = new ContextMenu {
            Style = (Style)shell.FindResource("TabMenuStyle"),
            Placement = PlacementMode.MousePoint, PlacementTarget = shell, MinWidth = 264,
        };
        // His portrait: a still frame of him on a cave painting.
        var portrait = new CaveStage(52, 52, 78,
            scene => scene.Man(CavePoses.Stand(CaveTool.None), 25, 0, false, 0.62))
            { Moving = false, ManScale = 0.62,
              Furs = stage.Furs,
            };
        // A 46-unit circle, clipped so the square portrait and wall texture show as a disc.
        var disc = new Border {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(23),
            Background = CaveStage.Wall("bhimbetka-hunt.jpg"), ClipToBounds = true,
            Clip = new EllipseGeometry(new Point(23, 23), 23, 23),
            Child = portrait,
        };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 5) };
        head.Children.Add(disc);
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(13, 0, 0, 0) };
        words.Children.Add(Line("Caveman friend", 14, "ChromeText", FontWeights.SemiBold));
        // The status line follows the same working, asking and mood state Think keeps.
        words.Children.Add(Line(working ? asking ? "Waits for your yes" : "Sharpens his axe"
            : mood is Mood.Sit ? "Sits by the fire"
              : mood is Mood.Sleep ? "Asleep" : "Looks around",
            12, "ChromeSecondaryText", FontWeights.Normal));
        head.Children.Add(words);
        // The header row is shown but cannot be clicked or focused.
        menu.Items.Add(new MenuItem { Header = head, IsHitTestVisible = false, Focusable = false,
            Style = (Style)shell.FindResource("TabMenuItemStyle"),
            Padding = new Thickness(-20, 0, 8, 0) });
        Seam();
        Item(shell.CompanionHasAgent ? "Give him a task…" : "Connect an agent…", TaskGlyph,
             () => shell.OpenCompanionTask(this));
        if (working) Item("Show what he's doing", EyeGlyph, shell.ShowWorkingHunt);
        Seam();
        Item("Jump", UpArrow, () => Be(Mood.Jump), enabled: !working);
        Item("Sit down", SitGlyph, () => Be(Mood.Sit), enabled: !working);
        // touched is set 200 s back, past the 150 s threshold Think uses for sleep.
        Item("Sleep", MoonGlyph, () => { touched = Environment.TickCount64 - 200000; Be(Mood.Sleep); },
             enabled: !working);
        Seam();
        Item("His settings", DialsGlyph, shell.OpenCompanionSettings);
        Item("Send him home", HomeGlyph, shell.SendCompanionHome);
        menu.IsOpen = true;

        // Separator styled from the shell's resources.
        void Seam() => menu.Items.Add(new Separator {
            Style = (Style)shell.FindResource("AppMenuSeparatorStyle"),
        });

        void Item(string label, string drawing, Action run, bool enabled = true)
        {
            var glyph = new Path {
                Data = Geometry.Parse(drawing), Width = 16, Height = 16,
                Stretch = Stretch.Uniform, StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            };
            // A resource reference, so the stroke follows theme changes while the menu is open.
            glyph.SetResourceReference(Path.StrokeProperty, "ChromeSecondaryText");
            var item = new MenuItem {
                Header = label, Icon = glyph, IsEnabled = enabled,
                Style = (Style)shell.FindResource("TabMenuItemStyle"),
            };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }

        // A text line whose colour also follows the named theme resource.
        TextBlock Line(string text, double at, string brush, FontWeight weight)
        {
            var line = new TextBlock { Text = text, FontSize = at, FontWeight = weight };
            line.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return line;
        }
    }

    // The shell tells him when it hands him a task.
    internal void TaskGiven()
    {
        // Resets idleness and shows a short jump with a reply.
        touched = Environment.TickCount64;
        Say("Me go.", 1600);
        Be(Mood.Jump);
    }

    // ── Drawing ─────────────────────────────────────────────────────

    private void Draw(CaveStage scene)
    {
        // He stands in the middle of the stage.
        var middle = 118;
        // middle is the stage's horizontal centre, 236 / 2; t is the stage's tick, reset to 0 by
        // Be.
        var t = scene.Tick;
        switch (mood)
        {
            case Mood.Look:
                // Look alternates its two glances every 6 ticks.
                scene.Man(CavePoses.Look(t % 12 < 6), middle, 0, left);
                break;
            case Mood.Wave:
                scene.Man(CavePoses.Wave(scene.Two % 4 < 2), middle, 0, false);
                break;
            case Mood.Walk:
                var run = CavePoses.Run(CaveTool.Club, 100);
                scene.Man(run[scene.Two % run.Length], middle, 0, left);
                // Each redraw after the first steps him 4 units, clamped inside the shell's width,
                // and records his place.
                if (IsLoaded && t > 0)
                {
                    var now = Ground();
                    Left = Math.Clamp(Left + (left ? -4 : 4),
                        now.Left, Math.Max(now.Left, now.Right - Width));
                    KeepPlace();
                }
                break;
            case Mood.Jump:
                // Crouched, then up, then down again.
                scene.Man(t is >= 2 and <= 8 ? CavePoses.Cheer() : CavePoses.CheerCrouch(),
                    middle, t is >= 2 and <= 8
                        ? Math.Sin((t - 2) / 6.0 * Math.PI) * 46 * size : 0, false);
                break;
            case Mood.Glad:
                // Every 8 ticks: 4 crouched on the floor, then 4 cheering, raised 12 × size.
                scene.Man(t % 8 < 4 ? CavePoses.CheerCrouch() : CavePoses.Cheer(), middle,
                    t % 8 < 4 ? 0 : 12 * size, false);
                break;
            case Mood.Sit:
                // Kneeling, with his fire beside him.
                scene.Man(CavePoses.Kneel(24, 30, CaveTool.None), middle - 22 * size, 0, false);
                // Fire scale is 0.42 × size / 0.58, so exactly 0.42 at the default size.
                scene.Fire(middle + 42 * size, 0.42 * size / 0.58, 0.45);
                break;
            case Mood.Sleep:
                scene.Man(CavePoses.Slump(), middle - 16 * size, 0, false);
                scene.Fire(middle + 46 * size, 0.42 * size / 0.58, 0.16);
                for (var i = 0; i < 3; i++)
                {
                    // Three Zs, a third of a cycle apart, rise 46 units and grow as rise goes from
                    // 0 to 1; without motion they stay at 0.8 opacity.
                    var rise = (t / 10.0 + i / 3.0) % 1.0;
                    scene.Add(new Path { Data = Geometry.Parse("M0,0 L9,0 L0,11 L9,11"),
                        Stroke = CaveStage.Cream, StrokeThickness = 2,
                        StrokeLineJoin = PenLineJoin.Round, Opacity = Motion ? 1 - rise : 0.8,
                        RenderTransform = new ScaleTransform(.6 + rise * .6, .6 + rise * .6) }, middle + 6 + rise * 26, Floor - (96 * size) - rise * 46);
                }
                break;
            case Mood.Work:
                DrawWork(scene, middle);
                break;
            case Mood.Held:
                // Carried, he hangs from the collar point, turned by the swing, with the grip
                // drawn over him.
                Body(scene, HangingPicture(t), Scruff, Collar, swing);
                DrawGrip(scene);
                break;
            case Mood.Fall:
                // Flying fast he is drawn fleeing; slower, hanging.
                Body(scene, speed.Length > 500 ? FlyingPicture(t / 5) : HangingPicture(t),
                     new Point(middle, Floor - 66 * size), new Point(0, -66), angle);
                break;
            case Mood.Dazed:
                scene.Man(CavePoses.Slump(), middle - 10 * size, 0, false);
                for (var i = 0; i < 3; i++)
                {
                    // Three swirls circle his head 2.1 radians apart.
                    var spin = t / 4.0 + i * 2.1;
                    scene.Add(new Path { Data = Geometry.Parse("M0,5 C0,0 8,0 8,5 C8,9 2,9 2,5"),
                        Stroke = CaveStage.Cream, StrokeThickness = 1.8 },
                        middle + Math.Cos(spin) * 22 * size - 4,
                        Floor - (100 - Math.Sin(spin) * 5) * size);
                }
                break;
            case Mood.Land:
                // Crouched on landing, with a puff of dust.
                scene.Man(t < 4 ? CavePoses.CheerCrouch() : CavePoses.Stand(CaveTool.Club),
                    middle, 0, false);
                // Six dust puffs spread 16 + 5t apart and fade by 0.13 a tick; at t = 4 they are
                // at 0.18 opacity, and from t = 5 gone.
                if (t < 5)
                    for (var i = 0; i < 6; i++)
                        scene.Add(new Ellipse { Width = 7, Height = 5,
                            Fill = CaveStage.StoneGrey, Opacity = 0.7 - t * 0.13 },
                            middle + (i - 2.5) * (16 + t * 5) * size - 3, 200 - t * 2);
                break;
            default:
                // Out of every 60 ticks he stands for 54 and glances for 6.
                scene.Man(t % 60 < 54 ? CavePoses.Stand(CaveTool.Club) : CavePoses.Look(false),
                    middle, 0, left);
                break;
        }
        // The bubble is drawn last, over any pose.
        if (said.Length > 0) DrawWords(scene, middle);
    }

    // His pose while hanging by the scruff: arms lagging with the swing,
    // legs kicking.
    private static CavePose Hanging(double lag, double kick) => new() {
        Tool = CaveTool.None, Lean = 16, Head = 26,
        BackArm = 2 + lag * 0.7, BackElbow = 5,
        FrontArm = 10 + lag, FrontElbow = 6,
        BackLeg = -6 + lag * 0.8 + kick, BackKnee = -6,
        FrontLeg = 5 + lag - kick, FrontKnee = -8,
    };

    /// <summary>
    /// Pictures keyed by (kind, a, b): kind 0 for hanging with lag and kick, kind 1 for a fleeing
    /// frame.
    /// </summary>
    private readonly Dictionary<(int, int, int), ImageSource> pictures = new();

    // Each picture is drawn once and kept by its key.
    private ImageSource Kept((int kind, int a, int b) key, Func<CavePose> pose)
    {
        // A new picture is frozen when possible before it is cached.
        if (pictures.TryGetValue(key, out var found)) return found;
        var picture = stage.Picture(pose(), false);
        if (picture.CanFreeze) picture.Freeze();
        return pictures[key] = picture;
    }

    // The lag and kick are rounded, so few pictures are ever drawn.
    private ImageSource HangingPicture(int tick)
    {
        // Lag is clamped to ±8.5 steps of 4 and rounded to even, giving −32 to 32 in 17 values;
        // kick gives 9; so at most 153 hanging pictures.
        var lag = (int)Math.Round(Math.Clamp(-swingSpeed * 0.05, -34, 34) / 4) * 4;
        var kick = (int)Math.Round(Math.Sin(tick / 5.0) * 4);
        return Kept((0, lag, kick), () => Hanging(lag, kick));
    }

    // While flying he runs through his fleeing poses.
    private ImageSource FlyingPicture(int frame)
    {
        // The frame number wraps around however many fleeing poses there are.
        var frames = CavePoses.Flee();
        var which = frame % frames.Length;
        return Kept((1, which, 0), () => frames[which]);
    }

    // One body, turned by @degrees about @held on his picture, with
    // @held placed at @at on the stage.
    private void Body(CaveStage scene, ImageSource picture, Point at, Point held, double degrees)
    {
        // The picture is sized to the man's frame times size, so all pictures are drawn at one
        // scale and stretched here.
        var drawn = new Image {
            Source = picture,
            Width = CaveMan.Frame.Width * size, Height = CaveMan.Frame.Height * size,
            Stretch = Stretch.Fill,
        };
        RenderOptions.SetBitmapScalingMode(drawn, BitmapScalingMode.HighQuality);
        // The held point, given on the unscaled picture, shifted by the frame's top-left and
        // scaled into the Image's own coordinates.
        var hands = new Point((held.X - CaveMan.Frame.Left) * size,
                              (held.Y - CaveMan.Frame.Top) * size);
        // Rotating about that point and then placing the Image so it lands on at keeps the held
        // point fixed while he turns.
        drawn.RenderTransform = new RotateTransform(degrees, hands.X, hands.Y);
        scene.Add(drawn, at.X - hands.X, at.Y - hands.Y);
    }

    /// <summary>
    /// The grip is scaled by 1.1 × size and turns half as far as he swings, about its top centre.
    /// </summary>
    private void DrawGrip(CaveStage scene)
    {
        // The grip at his scruff, in the colours of his furs.
        scene.Add(new Path {
            Data = Geometry.Parse("M0,16 L7,0 L11,3 L15,0 L22,17 L15,13 L11,17 L7,13 Z"),
            Fill = stage.Furs?.Item1 ?? CaveMan.Fur, Stroke = stage.Furs?.Item2 ?? CaveMan.FurMark,
            StrokeThickness = 1.4,
            StrokeLineJoin = PenLineJoin.Round,
            RenderTransform = new TransformGroup {
                Children = {
                    new ScaleTransform(size * 1.1, size * 1.1),
                    new RotateTransform(swing * 0.5, 11 * size, 0),
                },
            },
        }, Scruff.X - 12 * size, Scruff.Y - 3 * size);
    }

    // His fire, a stone, and the axe he kneels and swings at it.
    private void DrawWork(CaveStage scene, double middle)
    {
        // The axe cycles through four steps; his kneeling pose follows it.
        var ground = size / 0.58;
        // ground is size / 0.58, so at the default size every work measure is used as written.
        scene.Fire(middle + 66 * ground, 0.62 * ground, 0.95);
        scene.Add(new Ellipse { Width = 36 * ground, Height = 14 * ground, Fill = CaveStage.StoneGrey,
            Stroke = CaveStage.Dark, StrokeThickness = 1 }, middle + 6 * ground, Floor - 14 * ground);

        // Four axe steps: back at 0, middle at 1 and 3, forward at 2, where reach is 6 and sparks
        // fly.
        var swing = scene.Two % 4;
        var reach = swing switch { 0 => -5, 1 => 1, 2 => 6, _ => 1 } * ground;
        var forked = new Canvas {
            RenderTransform = new TransformGroup {
                Children = {
                    new ScaleTransform(ground, ground),
                    new RotateTransform(10),
                },
            },
        };
        forked.Children.Add(new Path { Data = Geometry.Parse("M0,16 L44,16"),
            Stroke = CaveMan.Wood, StrokeThickness = 5, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round });
        forked.Children.Add(new Path {
            Data = Geometry.Parse("M34,14 C32,4 40,0 50,3 C53,10 53,20 49,27 C42,28 35,26 35,18 Z"),
            Fill = LorrolixStyledWindow.Frozen("#B7B1A6"), Stroke = CaveStage.Dark, StrokeThickness = 1.2,
        });
        forked.Children.Add(new Path { Data = Geometry.Parse("M36,11 L42,20 M42,11 L36,20"),
            Stroke = CaveStage.OchreDark, StrokeThickness = 2 });
        // His arm angle is 58, 66 or 76 as the axe goes back, through, or forward.
        scene.Man(CavePoses.Kneel(swing switch { 0 => 58, 2 => 76, _ => 66 }, 26, CaveTool.None),
            middle - 32 * ground, 0, false);
        scene.Add(forked, middle - 8 * ground + reach, Floor - 42 * ground);

        // Six sparks fan out beside the stone, alternating two colours, only on the forward step.
        if (swing == 2)
            // Sparks where stone hits stone.
            for (var p = 0; p < 6; p++)
                scene.Add(new Ellipse { Width = 2.6, Height = 2.6,
                    Fill = p % 2 == 0 ? CaveStage.FlameCore : CaveStage.Ember },
                    middle + 24 * ground + Math.Cos(p * 1.1) * (8 + p * 2) * ground,
                    Floor - 20 * ground - Math.Abs(Math.Sin(p * 1.7)) * 18 * ground);
    }

    /// <summary>
    /// Shared frozen brushes for the bubble and its text.
    /// </summary>
    private static readonly Brush Paper = LorrolixStyledWindow.Frozen("#F2EFE5C8");
    private static readonly Brush Writing = LorrolixStyledWindow.Frozen("#241A12");

    private void DrawWords(CaveStage scene, double middle)
    {
        var bubble = new Border {
            Child = new TextBlock {
                Text = said, Foreground = Writing, FontFamily = LorrolixStyledWindow.UiFont,
                FontSize = 13, FontWeight = FontWeights.SemiBold,
            },
            Background = Paper, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(11, 5, 11, 6),
        };
        // Measured against the stage width so long words wrap to fit, then placed from its desired
        // size.
        bubble.Measure(new Size(StageWidth, 100));
        var width = bubble.DesiredSize.Width;
        var height = bubble.DesiredSize.Height;
        // The bubble sits over his head: 108 units tall for low poses, 190 for the jump, 138
        // otherwise, all times size.
        var standing = mood is Mood.Sit or Mood.Sleep or Mood.Work ? 108
            : mood is Mood.Jump ? 190 : 138;
        // Standing at 0.58 his head reaches 80 units above the floor; the bubble ends 12 above
        // that, and never above the stage top.
        var top = Math.Max(0, Floor - standing * size - height - 12);
        // The tail points down from the bubble's bottom edge at the stage centre.
        scene.Add(new Path { Data = Geometry.Parse("M0,0 L12,0 L5,9 Z"),
            Fill = Paper }, middle - 4, top + height - 1);
        // Centred on him, but kept wholly within the stage.
        scene.Add(bubble, Math.Clamp(middle - width / 2, 0, StageWidth - width), top);
    }

    // Moves are gathered: only the latest position is applied.
    private Point? moveTo;

    private void MoveSoon(double x, double y)
    {
        // Only the first call since the last apply schedules a callback; later calls just replace
        // the target it will use.
        var first = moveTo is null;
        moveTo = new Point(x, y);
        if (first) Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            // Re-read at run time, so the newest target wins, and a target cleared by the rest
            // logic does nothing.
            if (moveTo is { } now)
            {
                moveTo = null;
                MoveTo(now.X, now.Y);
            }
        });
    }

    private void MoveTo(double x, double y)
    {
        // Without a handle or source, Left and Top are set instead.
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == nint.Zero
            || PresentationSource.FromVisual(this)?.CompositionTarget is not { } target)
        {
            Left = x;
            Top = y;
            return;
        }
        // Units to device pixels, rounded, since SetWindowPos takes whole pixels.
        var device = target.TransformToDevice.Transform(new Point(x, y));
        var clock = Stopwatch.StartNew();
        // Only the position changes: size, z-order and activation are left alone.
        SetWindowPos(handle, nint.Zero, (int)Math.Round(device.X), (int)Math.Round(device.Y),
                     0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
        // Counts and times each native move into Moves and MoveMilliseconds.
        Moves++;
        MoveMilliseconds += clock.Elapsed.TotalMilliseconds;
    }

    // Runs a step on every rendered frame while started.
    private sealed class FrameClock
    {
        /// <summary>
        /// The work run on each frame; here it is Drift.
        /// </summary>
        private readonly Action step;
        private bool on;

        public FrameClock(Action step)
        {
            this.step = step;
        }

        internal void Start()
        {
            // The on flag keeps the handler subscribed at most once and unsubscribes only what was
            // added.
            if (on) return;
            on = true;
            // CompositionTarget.Rendering fires once per rendered frame on the UI thread.
            CompositionTarget.Rendering += Frame;
        }

        internal void Stop()
        {
            if (!on) return;
            on = false;
            CompositionTarget.Rendering -= Frame;
        }

        private void Frame(object sender, EventArgs e) => step();
    }
}
