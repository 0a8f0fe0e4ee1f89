/*
 * Drives the installer through its screens: the constructor fills the form from any earlier
 * install, and a per-frame handler plays the intro until IntroLength has passed. Install checks
 * the folder text, then awaits SetupEngine's PrepareAsync and InstallAsync in that order, and
 * shows the done or error screen with the result. _busy is set for the whole install so the window
 * cannot be closed mid-copy, and closing disposes the engine, which removes its staging folder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace QuaraVik
{
    // The installer's window: welcome, folder, progress, then done or error. It runs the same
    // SetupEngine steps as the silent install.
    public partial class MainWindow : Window
    {
        // The intro: the caveman rises from a crouch to paint while the letters arrive.
        const double IntroLength = 1.6;

        /// <summary>
        /// The pose the intro starts from; OnFrame blends from it to Paint.
        /// </summary>
        static readonly CavePose Crouch = new CavePose
        {
            Tool = CaveTool.Brush, ToolAngle = 60, Lean = 18, HipDrop = 12, Head = 10,
            BackArm = -20, BackElbow = 30, FrontArm = 30, FrontElbow = 40,
            BackLeg = -30, BackKnee = -50, FrontLeg = 35, FrontKnee = -55
        };

        static readonly CavePose Paint = new CavePose
        {
            Tool = CaveTool.Brush, ToolAngle = -20, Lean = 4, Head = -8,
            BackArm = -12, BackElbow = 20, FrontArm = 100, FrontElbow = -10,
            BackLeg = -8, BackKnee = -3, FrontLeg = 8, FrontKnee = -3
        };

        readonly SetupEngine _engine = new SetupEngine();
        readonly string _channel;
        /// <summary>
        /// Starts when the window is built, so the intro is timed from construction.
        /// </summary>
        readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Null until the first install; later installs await the same task.
        /// </summary>
        Task _prepare;
        bool _busy;
        /// <summary>
        /// Null until an install succeeds; OnOpenLorrolix reads it.
        /// </summary>
        string _installed;

        public MainWindow()
        {
            InitializeComponent();
            // Item1 is the folder, Item2 the channel and Item3 whether to make a desktop shortcut.
            var existing = _engine.ReadExistingInstall();
            FolderBox.Text = existing.Item1;
            // The channel is never shown on any screen; it is passed unchanged to InstallAsync.
            _channel = existing.Item2;
            DesktopBox.IsChecked = existing.Item3;
            BravaNix.WordmarkLetters.Build(Wordmark, 44);
            Go(App.StartScreen);
            CompositionTarget.Rendering += OnFrame;
        }

        void Go(string screen)
        {
            var screens = new FrameworkElement[] { WelcomeScreen, FolderScreen, ProgressScreen, DoneScreen, ErrorScreen };
            // An unknown name opens the welcome screen.
            if (!screens.Any(s => s.Name.Equals(screen + "Screen", StringComparison.OrdinalIgnoreCase))) screen = "welcome";
            foreach (FrameworkElement s in screens)
                s.Visibility = s.Name.Equals(screen + "Screen", StringComparison.OrdinalIgnoreCase)
                    ? Visibility.Visible : Visibility.Collapsed;
        }

        // One intro frame at the time since opening, started at App.IntroAt when given.
        void OnFrame(object sender, EventArgs e)
        {
            double t = (App.IntroAt ?? 0) + _clock.Elapsed.TotalSeconds;
            double rise = Math.Min(1, t / IntroLength);
            // The weight 1 - (1 - rise)² eases out, fast at first and slow at the end; at t = 0.8
            // s, rise is 0.5 and the pose is 75% of the way to Paint.
            Caveman.Source = CaveMan.Draw(CavePose.Lerp(Crouch, Paint, 1 - (1 - rise) * (1 - rise)));
            // Letters arrive 60 ms apart, each fading in and rising 12 px over 350 ms.
            for (int i = 0; i < Wordmark.Children.Count; i++)
            {
                // Third letter (i = 2) at t = 0.6 s: (0.6 - 0.3 - 0.12) / 0.35 ≈ 0.51, so it is
                // half visible and 5.8 px below its place.
                double k = Math.Max(0, Math.Min(1, (t - 0.3 - i * 0.06) / 0.35));
                Wordmark.Children[i].Opacity = k;
                ((TranslateTransform)Wordmark.Children[i].RenderTransform).Y = 12 * (1 - k);
            }
            // The frame at or past IntroLength draws the final pose, since rise and every k are
            // clamped to 1, and then stops the callbacks.
            if (t >= IntroLength) CompositionTarget.Rendering -= OnFrame;
        }

        void OnFolderChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            WelcomeFolder.Text = FolderBox.Text;
            // A null result means the folder is usable and clears the message.
            FolderError.Text = SetupEngine.CheckFolderText(FolderBox.Text, out _) ?? "";
        }

        void OnChangeFolder(object sender, RoutedEventArgs e) { Go("folder"); }

        void OnBack(object sender, RoutedEventArgs e) { Go("welcome"); }

        async void OnInstall(object sender, RoutedEventArgs e)
        {
            // On success, folder is the full path without a trailing separator, and that path is
            // what gets installed to.
            string problem = SetupEngine.CheckFolderText(FolderBox.Text, out string folder);
            if (problem != null)
            {
                FolderError.Text = problem;
                Go("folder");
                return;
            }
            _busy = true;
            Go("progress");
            ProgressTitle.Text = Strings.Preparing;
            Bar.IsIndeterminate = true;
            try
            {
                // Unpacked once; a retry after an error reuses the staged payload.
                _prepare ??= _engine.PrepareAsync();
                await _prepare;
                ProgressTitle.Text = Strings.Installing;
                Bar.IsIndeterminate = false;
                Bar.Value = 0;
                // Progress was created on the window's thread, so each report from the worker
                // comes back there to set Bar, with values from 0 to 100.
                SetupResult result = await _engine.InstallAsync(folder, _channel, DesktopBox.IsChecked == true,
                    new Progress<double>(v => Bar.Value = v));
                if (result.ExitCode == 0)
                {
                    _installed = folder;
                    DoneFolder.Text = folder;
                    Go("done");
                }
                else
                {
                    ErrorText.Text = result.Error;
                    Go("error");
                }
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
                Go("error");
            }
            // Every exception is caught above, so this line is reached whichever way the install
            // ended, and closing is allowed again.
            _busy = false;
        }

        void OnOpenLorrolix(object sender, RoutedEventArgs e)
        {
            // Nothing was installed when -screen=done opened this screen.
            if (_installed != null) Process.Start(new ProcessStartInfo(Path.Combine(_installed, "Lorrolix.exe"))
                { UseShellExecute = true, WorkingDirectory = _installed })?.Dispose();
            // Closes whether or not Lorrolix was started.
            Close();
        }

        void OnClose(object sender, RoutedEventArgs e) { Close(); }

        // Closing mid-install would stop the copy before it could put anything back.
        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling only while _busy lets OnInstall finish either writing everything or
            // putting back what it replaced.
            e.Cancel = _busy;
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Also unhooks the frame handler if the window closes before the intro has finished.
            CompositionTarget.Rendering -= OnFrame;
            // Deletes the staging folder PrepareAsync filled, if there is one.
            _engine.Dispose();
            base.OnClosed(e);
        }
    }
}
