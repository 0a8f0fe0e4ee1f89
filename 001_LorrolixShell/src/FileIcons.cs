/*
 * Holds several pieces of shell UI. A cache maps file extensions to shell icons. A progress bar
 * draws its own tilted slabs. A notice appears after a private session ends, animates a dying fire
 * and closes itself. A floating now-playing window forwards button presses to callbacks supplied
 * by its owner and shows state pushed back through Update. Motion flags, timers and Closed
 * handlers keep these animations from running once they are off screen or disabled.
 */
namespace Lorrolix.Shell;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

internal static class FileIcons {
    /// <summary>
    /// Keys are compared case-insensitively, so ".PDF" and ".pdf" share one entry; a null result is
    /// cached too, so an extension without an icon is not looked up again.
    /// </summary>
    static readonly Dictionary<string, ImageSource?> known = new(StringComparer.OrdinalIgnoreCase);
    internal static ImageSource? For(string fileName) {
        // A name that GetExtension rejects falls back to the empty extension and shares the cache
        // entry of extensionless names.
        string e; try { e = System.IO.Path.GetExtension(fileName); } catch (ArgumentException) { e = ""; }
        if (known.TryGetValue(e, out var cached)) return cached;
        ImageSource? image = null; var info = new Info();
        // The name is the extension behind a placeholder stem, and flag 0x0010 makes the shell use
        // the supplied attribute 0x80 instead of reading a file, so the path need not exist;
        // 0x0100 asks for an icon handle.
        if (SHGetFileInfo("x" + e, 0x80, ref info, (uint)Marshal.SizeOf<Info>(), 0x0100 | 0x0010) != 0 && info.Icon != 0) try {
            // The bitmap is built from the icon, so the handle can be destroyed in finally; Freeze
            // makes the cached image immutable and usable from other threads.
            image = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); image.Freeze();
        } catch (COMException) { image = null; } finally { DestroyIcon(info.Icon); }
        // The assignment stores and returns the same value, including null after a failed lookup
        // or a COMException.
        return known[e] = image;
    }
    /// <summary>
    /// Sequential Unicode layout with fixed 260- and 80-character buffers gives the struct the
    /// native size passed as the size argument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Info { public nint Icon; public int Index; public uint Attributes; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string Type; }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern nint SHGetFileInfo(string path, uint attributes, ref Info info, uint size, uint flags);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
}

// One rounded slab per cell. In the indeterminate state one slab in seven is lit at a time,
// moving at constant speed.
internal sealed class DabBar : ProgressBar {
    /// <summary>
    /// With the template cleared, OnRender is the only drawing. Value changes request a repaint,
    /// and while indeterminate a 180 ms timer does too.
    /// </summary>
    internal DabBar() {
        Template = null; Height = 12; ValueChanged += (_, _) => InvalidateVisual();
        var step = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        step.Tick += (_, _) => { if (IsIndeterminate) InvalidateVisual(); };
        Loaded += (_, _) => step.Start(); Unloaded += (_, _) => step.Stop();
    }
    protected override void OnRender(DrawingContext drawing) {
        // The width is split into 26 cells; an element with no width yet draws nothing.
        double cell = ActualWidth / 26; if (cell <= 0) return;
        // Value is read on a 0 to 100 scale: Value 52 gives 13.52, so slabs 0 to 12 are full and
        // slab 13 shows at opacity 0.52.
        double filled = IsIndeterminate ? 0 : Value / 100 * 26;
        for (int i = 0; i < 26; i++) {
            // Height cycles through 8 to 10.8: for i = 1, (7 % 5) = 2 gives 8 + 1.4 = 9.4.
            double h = 8 + (i * 7) % 5 * 0.7;
            double w = cell * 0.56;
            // The tilt stays between 8 and 16 degrees (i = 2 gives 12 + 1 - 4 = 9), turning around
            // the slab's own centre; the matching Pop is at the end of the loop body.
            drawing.PushTransform(new RotateTransform(12 + (i * 5) % 9 - 4, i * cell + w / 2, ActualHeight / 2));
            var rect = new Rect(i * cell, (ActualHeight - h) / 2, w, h);
            drawing.DrawRoundedRectangle(Background, null, rect, 2.2, 2.2);
            // TickCount / 180 steps at the timer's rate, so the lit slabs (every seventh index)
            // move one cell per tick.
            double visible = IsIndeterminate ? ((i + Environment.TickCount / 180) % 7 == 0 ? 1.0 : 0.0)
                : Math.Clamp(filled - i, 0, 1);
            if (visible > 0) { drawing.PushOpacity(visible); drawing.DrawRoundedRectangle(Foreground, null, rect, 2.2, 2.2); drawing.Pop(); }
            drawing.Pop();
        }
    }
}

internal sealed class FireOutWindow : LorrolixStyledWindow {
    internal FireOutWindow(Window owner, int pages) : base(owner, "Private browsing", 420, 330, "bhimbetka-hunt.jpg") {
        ShowActivated = false; Focusable = false; TitleText.Text = "Private browsing";
        var stage = new CaveStage(380, 150, 132, scene => {
            scene.Children.Add(new Path { Data = Geometry.Parse("M0,132 C100,128 260,136 380,132 L380,150 L0,150 Z"), Fill = CaveStage.Dark });
            // The ember fades linearly from 1 at tick 0 to 0 at tick 22; with motion off it is 0
            // at once, so the smoke appears immediately.
            double ember = Math.Max(0, 1 - scene.Tick / 22.0); if (!ShellMotion.Enabled) ember = 0;
            scene.Fire(214, 0.8, ember);
            if (ember <= 0) for (int i = 0; i < 3; i++) {
                // Each of the three wisps runs a 26-tick cycle offset by a third, rising 60 px
                // while fading; with motion off they hold at mid-cycle.
                double t = ShellMotion.Enabled ? (scene.Tick / 26.0 + i / 3.0) % 1.0 : 0.5;
                scene.Add(new Path { Data = Geometry.Parse("M0,0 q6,-8 0,-16 t0,-16"), Stroke = CaveStage.StoneGrey, StrokeThickness = 2, Opacity = 1 - t }, 210 + i * 6, 122 - t * 60);
            }
            // Poses change at ticks 10 and 22, the second matching the ember reaching 0. He stands
            // left of the fire at 140, facing it.
            scene.Man(scene.Tick < 10 ? CavePoses.Windup() : scene.Tick < 22 ? CavePoses.Throw() : CavePoses.Stand(), 140);
        }, "bhimbetka-hunt.jpg") { ManScale = 0.7 };
        var viewport = new Border { Width = 380, Height = 150, CornerRadius = new CornerRadius(12), Background = stage.Background, Child = stage };
        stage.Background = null; // Scene-local lighting must not blend the cave picture underneath the canvas.
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Width = 380 };
        panel.Children.Add(viewport);
        panel.Children.Add(new TextBlock { Text = "The fire is out", FontFamily = Display, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(0, 12, 0, 6) });
        // For pages = 1 the text reads "Gone: 1 tab, its history…"; for 3, "Gone: 3 tabs, their
        // history…".
        panel.Children.Add(new TextBlock { Text = $"Gone: {(pages == 1 ? "1 tab, its" : $"{pages} tabs, their")} history, cookies, sign-ins and form data.\nKept: files you downloaded and bookmarks you made.", Foreground = Muted, TextWrapping = TextWrapping.Wrap, LineHeight = 20 });
        Show(panel, true);
        var close = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        // The timer starts on Loaded and stops before Close, so the window closes 7 s after
        // appearing and Tick cannot fire twice.
        close.Tick += (_, _) => { close.Stop(); Close(); }; Loaded += (_, _) => close.Start();
        // Closing early, by any route, stops the timer and the stage animation.
        Closed += (_, _) => { close.Stop(); stage.Moving = false; };
    }
}

// Floating now-playing window: controls playback in its source tab.
internal sealed class FloatingAudioWindow : NativeBookmarkWindow {
    readonly TextBlock track, artist, status;
    /// <summary>
    /// Filled by the constructor loop with every action; Update and SetAvailable index it directly.
    /// </summary>
    readonly Dictionary<MusicPlaybackAction, Button> controls = new();
    readonly StoneArtworkView vinyl = new() { Width = 414, Height = 190, Margin = new Thickness(0, 2, 0, 10) };
    /// <summary>
    /// Off means the vinyl never spins, whatever the playback state.
    /// </summary>
    bool allowMotion = true;
    /// <summary>
    /// Raised when the user finishes moving or resizing the window.
    /// </summary>
    internal event Action? LayoutEdited;
    internal FloatingAudioWindow(MainWindow owner, Action<MusicPlaybackAction> playback, Action returnToTab,
                                 bool isPrivate, bool automatic) : base(owner, "Lorrolix · Now playing") {
        // An automatically opened window does not take focus from the owner.
        Width = 450; Height = 445; MinWidth = 260; MinHeight = 260; ResizeMode = ResizeMode.CanResizeWithGrip; ShowActivated = !automatic;
        var panel = new StackPanel { Margin = new Thickness(18, 12, 18, 14) };
        var heading = Label(isPrivate ? "PRIVATE SESSION · NOW PLAYING" : "NOW PLAYING", true);
        heading.FontSize = 10; heading.HorizontalAlignment = HorizontalAlignment.Center; panel.Children.Add(heading);
        panel.Children.Add(vinyl);
        track = Label("Your source tab", false); track.FontSize = 18; track.FontWeight = FontWeights.SemiBold; track.TextAlignment = TextAlignment.Center;
        artist = Label(string.Empty, true); artist.TextAlignment = TextAlignment.Center;
        panel.Children.Add(track); panel.Children.Add(artist);
        var controlRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 8) };
        // Array order is the left-to-right button order; Toggle is the large central button.
        foreach (var (action, text) in new[] { (MusicPlaybackAction.Repeat, "Repeat"), (MusicPlaybackAction.Previous, "Previous"), (MusicPlaybackAction.Toggle, "Play"), (MusicPlaybackAction.Next, "Next"), (MusicPlaybackAction.Stop, "Stop") }) {
            bool main = action == MusicPlaybackAction.Toggle;
            // Each iteration has its own action variable, so every lambda sends its own button's
            // action.
            var button = ActionButton(text, (_, _) => playback(action));
            button.Width = button.Height = main ? 56 : 42; button.Padding = new Thickness(0); button.Margin = new Thickness(6, 0, 6, 0); button.MinWidth = 0; button.MinHeight = 0;
            button.Template = RoundTemplate(main); button.Content = PlaybackIcon(action, true, false, main); AutomationProperties.SetName(button, text + " in the source tab");
            controlRow.Children.Add(button); controls.Add(action, button);
        }
        panel.Children.Add(controlRow);
        status = Label("Playback stays in its original tab.", true); status.FontSize = 11; status.TextAlignment = TextAlignment.Center;
        panel.Children.Add(status);
        var home = ActionButton("Return to source tab", (_, _) => returnToTab()); home.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(home);
        panel.Width = 414;
        // The panel keeps a fixed 414 px width and the Viewbox scales it uniformly, so the layout
        // survives resizing down to the minimum size.
        Content = new System.Windows.Controls.Viewbox { Child = panel, Stretch = Stretch.Uniform };
        // The hook can only be added once the native handle exists.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(ObserveMove);
        NativeToolAccessibility.Attach(this, panel);
        Closed += (_, _) => { vinyl.Dispose(); track.Text = artist.Text = status.Text = string.Empty; };
    }
    IntPtr ObserveMove(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled) {
        // 0x0232 arrives at the end of a move or resize loop; handled stays false, so default
        // processing continues.
        if (message == 0x0232) LayoutEdited?.Invoke();
        return 0;
    }
    /// <summary>
    /// A fixed fractional layout is used when none is saved, resolved against the owner's client
    /// area in pixels.
    /// </summary>
    internal void ApplyLayout(Rect ownerClientPixels, MediaWidgetLayout? layout) => MediaWindowGeometry.Apply(this, (layout ?? new(0.66, 0.48, 0.32, 0.46)).Resolve(ownerClientPixels));
    internal void Update(MusicPlaybackState state) {
        track.Text = state.Title; artist.Text = state.Artist;
        // A paused state shows the filled play triangle; playing shows the pause bars.
        controls[MusicPlaybackAction.Toggle].Content = PlaybackIcon(MusicPlaybackAction.Toggle, state.Paused, state.Repeating, true);
        AutomationProperties.SetName(controls[MusicPlaybackAction.Toggle], (state.Paused ? "Play" : "Pause") + " in the source tab");
        controls[MusicPlaybackAction.Repeat].Content = PlaybackIcon(MusicPlaybackAction.Repeat, state.Paused, state.Repeating, false);
        // Repeat is dimmed to 0.7 opacity while off, so its state shows without a separate label.
        controls[MusicPlaybackAction.Repeat].Opacity = state.Repeating ? 1 : .7;
        SetAvailable(MusicPlaybackAction.Toggle, state.CanToggle); SetAvailable(MusicPlaybackAction.Stop, state.CanStop);
        SetAvailable(MusicPlaybackAction.Previous, state.CanPrevious); SetAvailable(MusicPlaybackAction.Next, state.CanNext);
        SetAvailable(MusicPlaybackAction.Repeat, state.CanRepeat);
        // Example: playing with no Previous control gives "Playing in the original tab ·
        // Unavailable website controls are disabled."
        status.Text = (state.Paused ? "Paused" : "Playing") + " in the original tab" + (!state.CanPrevious || !state.CanNext ? " · Unavailable website controls are disabled." : ".");
        vinyl.SetSpinning(!state.Paused && allowMotion);
    }
    void SetAvailable(MusicPlaybackAction action, bool available) {
        var button = controls[action]; button.IsEnabled = available;
        // The tooltip tells the user whether a disabled button is unavailable on the website.
        button.ToolTip = available ? "Control playback in the source tab" : "This website does not expose this playback control.";
    }
    internal void SetArtwork(System.Windows.Media.ImageSource image) => vinyl.SetArtwork(image);
    static Path PlaybackIcon(MusicPlaybackAction action, bool paused, bool repeating, bool main) {
        string data = action switch {
            MusicPlaybackAction.Toggle => paused ? "M8,5 L19,12 L8,19 Z" : "M8,5 L8,19 M16,5 L16,19",
            MusicPlaybackAction.Previous => "M18,6 L9,12 L18,18 Z M6,6 L6,18",
            MusicPlaybackAction.Next => "M6,6 L15,12 L6,18 Z M18,6 L18,18",
            MusicPlaybackAction.Stop => "M7,7 L17,7 L17,17 L7,17 Z",
            _ => repeating ? "M4,11 L4,9 A3,3 0 0 1 7,6 L19,6 M16,3 L19,6 L16,9 M20,13 L20,15 A3,3 0 0 1 17,18 L5,18 M8,21 L5,18 L8,15 M11,10 L12,9 L12,15" : "M4,11 L4,9 A3,3 0 0 1 7,6 L19,6 M16,3 L19,6 L16,9 M20,13 L20,15 A3,3 0 0 1 17,18 L5,18 M8,21 L5,18 L8,15" };
        // && binds tighter than ||, so only the play triangle, Previous and Next are filled;
        // pause, stop and repeat are outlines.
        bool filled = action == MusicPlaybackAction.Toggle && paused || action is MusicPlaybackAction.Previous or MusicPlaybackAction.Next;
        // Dark glyphs sit on the light central button; light glyphs on the translucent side
        // buttons.
        var brush = main ? new SolidColorBrush(Color.FromRgb(17, 17, 17)) : new SolidColorBrush(Color.FromRgb(245, 245, 245));
        return new Path { Data = Geometry.Parse(data), Width = main ? 20 : 15, Height = main ? 20 : 15, Stretch = Stretch.Uniform, Stroke = brush, Fill = filled ? brush : null,
            StrokeThickness = main ? 2 : 1.7, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    }
    static ControlTemplate RoundTemplate(bool main) {
        // The name "Body" lets the hover setter target this border.
        var border = new FrameworkElementFactory(typeof(Border), "Body");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(main ? 28 : 21));
        border.SetValue(Border.BackgroundProperty, main ? new SolidColorBrush(Color.FromRgb(245, 245, 245)) : new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)));
        border.SetValue(Border.BorderBrushProperty, main ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center); content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, main ? new SolidColorBrush(Colors.White) : new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)), "Body"));
        // The disabled opacity applies to the whole button, glyph included.
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false }; disabled.Setters.Add(new Setter(OpacityProperty, .35));
        template.Triggers.Add(hover); template.Triggers.Add(disabled);
        return template;
    }
    /// <summary>
    /// Turning motion off stops the spin at once; turning it on takes effect at the next Update.
    /// </summary>
    internal void SetMotion(bool allowed) { allowMotion = allowed; if (!allowed) vinyl.SetSpinning(false); }
    /// <summary>
    /// The message stays until the next Update overwrites the status text.
    /// </summary>
    internal void ShowPlaybackError(string message) => status.Text = message;
}
