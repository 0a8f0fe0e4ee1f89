/*
 * A borderless, always-on-top window shows video frames pushed in by its owner and sends playback
 * requests back through a command delegate. The owner drives it through Update, SetFrame and the
 * two error methods, while the buttons and the volume slider call the delegate with an action and
 * an optional volume. The updating flag stops the slider from echoing a volume written by Update
 * back as a new command. Full screen, the video-only mode, is entered and left through
 * SetVideoOnly. It saves the window placement on entry and puts it back on exit or after a
 * failure.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Lorrolix.Shell
{
    internal sealed class FloatingVideoWindow : NativeBookmarkWindow
    {
        private readonly Image picture;
        private readonly TextBlock status;
        private readonly TextBlock heading;
        private readonly Button toggle;
        private readonly Button next;
        private readonly Button speaker;
        private readonly Button louder;
        private readonly Button quieter;
        private readonly Button expand;
        private readonly Button restore;
        private readonly Slider volume;
        private readonly FrameworkElement playbackControls;
        private readonly Border frame;
        private readonly Border volumePanel;
        private readonly DispatcherTimer exitHintTimer;
        /// <summary>
        /// Receives each playback request; the second argument is a volume in the range 0 to 1 for
        /// Volume and null for Toggle and Next.
        /// </summary>
        private readonly Action<MusicPlaybackAction, double?> command;
        /// <summary>
        /// Kept so that leaving full screen can reapply the same resize-border chrome that entering
        /// full screen removes.
        /// </summary>
        private readonly WindowChrome normalChrome;
        /// <summary>
        /// Written only when full screen is entered and read when it is left, so it always holds
        /// the placement from the latest entry.
        /// </summary>
        private NativeWindowBounds.WindowPlacement savedPlacement;
        /// <summary>
        /// True while Update writes the slider, so the slider's ValueChanged handler does not send
        /// that value back as a command.
        /// </summary>
        private bool updating;

        internal bool IsVideoOnly { get; private set; }
        protected override bool UsesInstallerFrame { get { return false; } }

        /// <summary>
        /// The player floats above other windows. Playback buttons and the volume panel send their
        /// command to the source tab; a right-click on the picture opens the poster menu.
        /// </summary>
        internal FloatingVideoWindow(MainWindow owner, Action<MusicPlaybackAction, double?> command, Action posterMenu, bool isPrivate)
            : base(owner, "Lorrolix - Floating video")
        {
            this.command = command;
            Width = 560; Height = 390; MinWidth = 280; MinHeight = 200;
            Topmost = true;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            // A caption height of 0 leaves no system drag area, which is why MoveVideo moves the
            // window by hand; the 6-pixel border keeps the edges resizable.
            normalChrome = new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0) };
            WindowChrome.SetWindowChrome(this, normalChrome);
            SourceInitialized += (_, _) => InstallerToolChrome.RoundedDarkFrame(this);

            picture = new Image { Stretch = Stretch.Uniform };
            heading = new TextBlock { Text = isPrivate ? "Private video" : "Floating video", Foreground = Brushes.White, FontSize = 12, Margin = new Thickness(12, 8, 48, 0), VerticalAlignment = VerticalAlignment.Top, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false };
            status = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24), IsHitTestVisible = false };
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            toggle = IconButton("Play", "M8 4l12 8-12 8z", (_, _) => command(MusicPlaybackAction.Toggle, null));
            next = IconButton("Next video", "M6 6l9 6-9 6z M18 6v12", (_, _) => command(MusicPlaybackAction.Next, null));
            // volumePanel is assigned further down the constructor; the handler reads it only on a
            // click, after construction, hence the null-forgiving operator.
            speaker = IconButton("Volume", "M4 9h4l5-4v14l-5-4H4z M16 8q6 4 0 8", (_, _) =>
                volumePanel!.Visibility = volumePanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible);
            // Steps 0.1 from the slider value, clamped to 0..1: at 0.05 Quieter sends 0, and at
            // 0.95 Louder sends 1. The slider itself is not moved here; it changes when Update
            // writes the new state back.
            quieter = IconButton("Quieter", "M5 12h14", (_, _) => command(MusicPlaybackAction.Volume, Math.Max(0, volume!.Value - 0.1)));
            louder = IconButton("Louder", "M5 12h14 M12 5v14", (_, _) => command(MusicPlaybackAction.Volume, Math.Min(1, volume!.Value + 0.1)));
            expand = IconButton("Full screen", "M4 9V4h5 M15 4h5v5 M20 15v5h-5 M9 20H4v-5", (_, _) => SetVideoOnly(true));
            restore = IconButton("Exit full screen", "M9 4v5H4 M20 9h-5V4 M15 20v-5h5 M4 15h5v5", (_, _) => SetVideoOnly(false));
            restore.HorizontalAlignment = HorizontalAlignment.Right;
            restore.VerticalAlignment = VerticalAlignment.Top;
            restore.Visibility = Visibility.Collapsed;
            volume = new Slider { Minimum = 0, Maximum = 1, Width = 110, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(volume, "Volume");
            // Value changes made by Update arrive while updating is true and are dropped, so only
            // the user's moves become commands.
            volume.ValueChanged += (_, e) => { if (!updating) command(MusicPlaybackAction.Volume, e.NewValue); };
            var volumeRow = new StackPanel { Orientation = Orientation.Horizontal };
            volumeRow.Children.Add(quieter); volumeRow.Children.Add(volume); volumeRow.Children.Add(louder);
            volumePanel = new Border { Child = volumeRow, CornerRadius = new CornerRadius(17), Background = new SolidColorBrush(Color.FromArgb(150, 18, 18, 18)), Margin = new Thickness(6, 0, 0, 0), Visibility = Visibility.Collapsed };
            var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 10) };
            controls.Children.Add(toggle); controls.Children.Add(next); controls.Children.Add(speaker); controls.Children.Add(volumePanel); controls.Children.Add(expand);
            playbackControls = controls;

            var stage = new Grid { Background = Brushes.Black };
            stage.Children.Add(picture);
            stage.Children.Add(heading);
            stage.Children.Add(status);
            stage.Children.Add(controls);
            stage.Children.Add(restore);
            // A left press drags the window or, on a double-click, toggles full screen; a right
            // click opens the poster menu and is marked handled.
            stage.MouseLeftButtonDown += MoveVideo;
            stage.MouseRightButtonUp += (_, e) => { e.Handled = true; posterMenu(); };
            frame = new Border { Child = stage, BorderThickness = new Thickness(1) };
            frame.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
            Content = frame;
            // In full screen the exit button shows for three seconds, then Escape, F11 or a
            // double-click leave.
            exitHintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // A single tick hides the exit button and stops the timer, so the hint shows once per
            // entry into full screen.
            exitHintTimer.Tick += (_, _) => { exitHintTimer.Stop(); restore.Visibility = Visibility.Collapsed; };
            NativeToolAccessibility.Attach(this, frame, toggle);
            // Stops the timer so that no tick touches the controls after the window has closed.
            Closed += (_, _) => exitHintTimer.Stop();
        }

        /// <summary>
        /// Builds a round 34-pixel icon button whose template draws a Border bound to the button's
        /// Background, so the hover trigger's lighter brush and the disabled trigger's 0.4 opacity
        /// both show through.
        /// </summary>
        private Button IconButton(string name, string geometry, RoutedEventHandler handler)
        {
            Button button = ActionButton(name, handler);
            button.Width = button.Height = 34;
            button.Padding = new Thickness(8);
            button.Margin = new Thickness(3);
            button.Content = Glyph(geometry);
            button.ToolTip = name;
            AutomationProperties.SetName(button, name);
            button.Background = new SolidColorBrush(Color.FromArgb(150, 18, 18, 18));
            button.Foreground = Brushes.White;
            button.BorderThickness = new Thickness(0);

            FrameworkElementFactory buttonBorder = new FrameworkElementFactory(typeof(Border));
            buttonBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(17));
            buttonBorder.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)));
            buttonBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            // A TemplatedParent binding makes the border take the button's current Background,
            // including the value set by the hover trigger.
            buttonBorder.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            buttonBorder.AppendChild(presenter);
            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = buttonBorder };
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromArgb(70, 255, 255, 255))));
            template.Triggers.Add(hover);
            Trigger disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            template.Triggers.Add(disabled);
            button.Template = template;
            return button;
        }

        /// <summary>
        /// Parses the path data on every call, so Update builds fresh glyphs each time it swaps the
        /// play/pause or speaker icon.
        /// </summary>
        private static Path Glyph(string geometry)
        {
            return new Path { Data = Geometry.Parse(geometry), Stroke = Brushes.White, StrokeThickness = 1.7, Stretch = Stretch.Uniform, Width = 17, Height = 17, StrokeLineJoin = PenLineJoin.Round };
        }

        private void MoveVideo(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // A double-click toggles full screen. A single press drags only in windowed mode,
            // because in full screen the window fills the monitor.
            if (e.ClickCount == 2) SetVideoOnly(!IsVideoOnly);
            else if (!IsVideoOnly)
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down; that case is ignored.
                try { DragMove(); }
                catch (InvalidOperationException) { }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Puts the UI back into windowed mode without moving the window; callers restore the
        /// placement afterwards. It serves both a normal exit and recovery after a failed toggle.
        /// </summary>
        private void RestoreControls()
        {
            IsVideoOnly = false;
            exitHintTimer.Stop();
            restore.Visibility = Visibility.Collapsed;
            ResizeMode = ResizeMode.CanResize;
            WindowChrome.SetWindowChrome(this, normalChrome);
            frame.BorderThickness = new Thickness(1);
            playbackControls.Visibility = Visibility.Visible;
        }

        private void SetVideoOnly(bool enabled)
        {
            // Does nothing when the window is already in the requested mode or does not yet have a
            // window handle.
            if (IsVideoOnly == enabled) return;
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero) return;

            // Marks that a placement has been captured, so the error path restores it only when
            // there is one to restore.
            bool borderlessEntered = false;
            try
            {
                if (enabled)
                {
                    // Capture before any state change so the restore is
                    // exact even when the toggle is aborted below.
                    savedPlacement = NativeWindowBounds.CapturePlacement(handle);
                    borderlessEntered = true;
                    NativeWindowBounds.NativeRect monitorBounds = NativeWindowBounds.GetMonitorBounds(handle);
                    // Borderless is only entered once WindowState is already
                    // Normal: with it still Maximized, Windows shrinks the
                    // maximized rect by the resize-frame metrics even after
                    // WS_THICKFRAME is removed, which leaves gross bands.
                    IsVideoOnly = true;
                    WindowState = WindowState.Normal;
                    WindowChrome.SetWindowChrome(this, null);
                    ResizeMode = ResizeMode.NoResize;
                    playbackControls.Visibility = Visibility.Collapsed;
                    volumePanel.Visibility = Visibility.Collapsed;
                    frame.BorderThickness = new Thickness(0);
                    // Sizes the window to the monitor bounds that were read before the chrome and
                    // state changes.
                    NativeWindowBounds.FillMonitor(handle, monitorBounds);
                    restore.Visibility = Visibility.Visible;
                    exitHintTimer.Start();
                    // Returns here so that the exit steps below run only when leaving full screen.
                    return;
                }

                // On exit the UI is reset first, then the window goes back to the placement saved
                // on entry.
                RestoreControls();
                NativeWindowBounds.RestorePlacement(handle, savedPlacement);
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                RestoreControls();
                // A failed entry may already have resized the window, so the saved placement is
                // applied again; a Win32 failure at this point is logged and otherwise ignored.
                if (enabled && borderlessEntered)
                {
                    try { NativeWindowBounds.RestorePlacement(handle, savedPlacement); }
                    catch (Win32Exception win32Ex) { CrashLog.Write("Floating video placement restore", null, win32Ex.GetType().Name); }
                }
                status.Text = "Full screen is unavailable. Your video is still open.";
                CrashLog.Write("Floating video full screen", null, ex.GetType().Name);
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // F11 always toggles, while Escape is taken only in full screen or as a repeat. For
            // example, F11 in windowed mode calls SetVideoOnly(true), Escape in full screen calls
            // SetVideoOnly(false), and the repeats of a held key are swallowed without toggling.
            if (e.Key == Key.F11 || (e.Key == Key.Escape && (IsVideoOnly || e.IsRepeat)))
            {
                if (!e.IsRepeat) SetVideoOnly(e.Key == Key.F11 && !IsVideoOnly);
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Applies the source's state. Empty titles fall back to default text, and the icons,
        /// tooltips and enabled flags follow the state's flags.
        /// </summary>
        internal void Update(MusicPlaybackState state)
        {
            Title = state.Title.Length == 0 ? "Lorrolix - Floating video" : state.Title + " - Lorrolix";
            heading.Text = state.Title.Length == 0 ? "Floating video" : state.Title;
            toggle.Content = Glyph(state.Paused ? "M8 4l12 8-12 8z" : "M8 5v14 M16 5v14");
            AutomationProperties.SetName(toggle, state.Paused ? "Play" : "Pause");
            toggle.ToolTip = state.Paused ? "Play" : "Pause";
            toggle.IsEnabled = state.CanToggle;
            next.IsEnabled = state.CanNext;
            next.ToolTip = state.CanNext ? "Next video" : "This source does not expose a next video control.";
            // Set around the slider write so that the ValueChanged handler does not turn it into a
            // Volume command.
            updating = true;
            volume.Value = state.Volume;
            // A muted state or a volume of exactly 0 shows the crossed-out speaker glyph.
            speaker.Content = Glyph(state.Muted || state.Volume == 0 ? "M4 9h4l5-4v14l-5-4H4z M17 9l5 6 M22 9l-5 6" : "M4 9h4l5-4v14l-5-4H4z M16 8q6 4 0 8");
            // A single CanVolume flag enables or disables the speaker, both step buttons and the
            // slider together.
            louder.IsEnabled = quieter.IsEnabled = speaker.IsEnabled = volume.IsEnabled = state.CanVolume;
            updating = false;
        }

        /// <summary>
        /// Clears the status text so that an earlier error message disappears once frames arrive
        /// again.
        /// </summary>
        internal void SetFrame(ImageSource source)
        {
            picture.Source = source;
            status.Text = string.Empty;
        }

        /// <summary>
        /// Keeps the last frame on screen and shows the message over it.
        /// </summary>
        internal void ShowPlaybackError(string message)
        {
            status.Text = message;
        }

        /// <summary>
        /// Drops the picture as well as showing the message, so HasFrame turns false until SetFrame
        /// is called again.
        /// </summary>
        internal void ShowCaptureError(string message)
        {
            picture.Source = null;
            status.Text = message;
        }
        /// <summary>
        /// True once SetFrame has supplied an image and no capture error has cleared it since.
        /// </summary>
        internal bool HasFrame
        {
            get { return picture.Source != null; }
        }
    }
}
