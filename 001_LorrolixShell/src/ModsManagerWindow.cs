/*
 * Builds a per-profile settings window for a custom wallpaper, two ambient MP3 soundtracks (normal
 * and Private Tab) and the UI accent color. The constructor lays out all controls in code and
 * wires them to Change, which writes one key through SettingsStore.Update and then rebuilds the
 * description labels, preview and status line from settings.Current. File picks go through
 * ChooseMedia, which imports asynchronously under one CancellationTokenSource kept in
 * importCancellation; that field also marks an import as running. Closing the window sets
 * windowClosed, which the save, import and scroll paths check before touching settings or
 * controls.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Lorrolix.Shell;

// Lorrolix Mods—one dedicated, local-only window for every visible UI addition.
internal sealed partial class ModsManagerWindow : NativeBookmarkWindow
{
    private readonly SettingsStore settings;
    private readonly TextBlock wallpaper;
    /// <summary>
    /// Description labels that Change rewrites after each successful save, so they always reflect
    /// settings.Current rather than what the user last clicked.
    /// </summary>
    private readonly TextBlock track;
    private readonly TextBlock privateTrack;
    private readonly TextBlock status;
    /// <summary>
    /// Kept as a field so FocusPrivateSound can scroll to this section after construction.
    /// </summary>
    private readonly FrameworkElement privateSoundHeading;
    private readonly TextBox accent;
    private readonly TextBox hosts;
    private readonly ComboBox scope;
    /// <summary>
    /// Container for every setting control; SetImportBusy toggles IsEnabled on its direct children
    /// while an import runs.
    /// </summary>
    private readonly StackPanel fields;
    private readonly Button cancelImport;
    /// <summary>
    /// Non-null exactly while ChooseMedia has an import running; it blocks a second import and is
    /// the target of the Cancel import button and the Closed handler.
    /// </summary>
    private CancellationTokenSource? importCancellation;
    /// <summary>
    /// Set once by the Closed handler; import callbacks and Change test it so nothing writes
    /// settings or controls after the window is gone.
    /// </summary>
    private bool windowClosed;
    private string? previewBackground;
    private readonly Image wallpaperPreview = new() { Height = 190, Stretch = Stretch.UniformToFill };
    private readonly TextBlock previewHint = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Border accentSwatch = new()
    {
        Height = 36, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 0, 10)
    };
    private readonly Border shellAccent = new()
    {
        BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6, 10, 6)
    };

    internal ModsManagerWindow(MainWindow owner, SettingsStore settings) : base(owner, "Lorrolix Mods")
    {
        this.settings = settings;
        Width = 800;
        Height = 820;
        MinWidth = 600;
        MinHeight = 480;

        var root = new DockPanel { Margin = new Thickness(22) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        var title = Label("Lorrolix Mods", false);
        title.FontSize = 26;
        title.FontWeight = FontWeights.SemiBold;
        header.Children.Add(title);
        header.Children.Add(Label("Your canvas, soundtrack and accent · " + ProfilePaths.CurrentDisplayName, true));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // The right margin leaves room so the ScrollViewer's vertical bar does not overlap the
        // controls.
        fields = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };

        var wallpaperHeading = SectionHeading("Wallpaper", "M1,2 L15,2 L15,14 L1,14 Z M2,12 L6,7 L9,10 L12,6 L14,9");
        fields.Children.Add(wallpaperHeading);
        var previewFrame = new Border
        {
            Child = wallpaperPreview,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // SetResourceReference makes a dynamic reference, so these brushes follow a theme switch
        // without rebuilding the window.
        previewFrame.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
        fields.Children.Add(previewFrame);
        previewHint.SetResourceReference(TextBlock.ForegroundProperty, "ChromeSecondaryText");
        previewHint.FontSize = 12;
        previewHint.Margin = new Thickness(0, 0, 0, 10);
        fields.Children.Add(previewHint);
        fields.Children.Add(Label("PNG · JPG · GIF · MP4", true));
        fields.Children.Add(Label("MP4 is converted to muted WebM, up to 1080p / 30 fps / 2 minutes. First MP4 import downloads a 77.0 MB converter; later imports work offline.", true));
        wallpaper = Label(AssetDescription(settings.Current.ModBackground), true);
        fields.Children.Add(wallpaper);
        var wallpaperActions = new WrapPanel { Margin = new Thickness(0, 0, 0, 15) };
        wallpaperActions.Children.Add(ActionButton("Choose wallpaper…", (_, _) => ChooseMedia(false, false)));
        // An empty string is the stored value for "no custom wallpaper"; AssetDescription then
        // shows "Default / none".
        wallpaperActions.Children.Add(ActionButton("Use cave wallpaper", (_, _) => Change("modBackground", string.Empty)));
        fields.Children.Add(wallpaperActions);

        var audioHeading = SectionHeading("Ambient audio", "M6,12 L6,3 L14,1 L14,10 M2,12 A2,2 0 1 1 6,12 A2,2 0 1 1 2,12 M10,10 A2,2 0 1 1 14,10 A2,2 0 1 1 10,10");
        fields.Children.Add(audioHeading);
        var soundtrackCard = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var disc = new System.Windows.Shapes.Path
        {
            Width = 64, Height = 64, Stretch = Stretch.Uniform, StrokeThickness = 1,
            Margin = new Thickness(0, 0, 14, 0),
            Data = Geometry.Parse("M1,32 A31,31 0 1 1 63,32 A31,31 0 1 1 1,32 M12,32 A20,20 0 1 1 52,32 A20,20 0 1 1 12,32 M28,32 A4,4 0 1 1 36,32 A4,4 0 1 1 28,32")
        };
        disc.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "ChromeSecondaryText");
        DockPanel.SetDock(disc, Dock.Left);
        soundtrackCard.Children.Add(disc);
        var soundtrackText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        soundtrackText.Children.Add(Label("Your study soundtrack", false));
        soundtrackText.Children.Add(Label("One local MP3 · choose where it plays below", true));
        soundtrackCard.Children.Add(soundtrackText);
        fields.Children.Add(soundtrackCard);
        track = Label(AudioDescription(), true);
        fields.Children.Add(track);
        var audioActions = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        audioActions.Children.Add(ActionButton("Choose MP3…", (_, _) => ChooseMedia(true, false)));
        audioActions.Children.Add(ActionButton("Remove sound", (_, _) => Change("modAmbientTrack", string.Empty)));
        fields.Children.Add(audioActions);

        var enabled = new CheckBox
        {
            Content = "Enable ambient sound",
            IsChecked = settings.Current.ModAudioEnabled,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // IsChecked is a nullable bool, so comparing with true maps both false and the
        // indeterminate null state to false before saving.
        enabled.Click += (_, _) => Change("modAudioEnabled", enabled.IsChecked == true);
        fields.Children.Add(enabled);
        var muted = new CheckBox
        {
            Content = "Mute",
            IsChecked = settings.Current.ModAudioMuted,
            Margin = new Thickness(0, 0, 0, 8)
        };
        muted.Click += (_, _) => Change("modAudioMuted", muted.IsChecked == true);
        fields.Children.Add(muted);

        // Volume is stored as 0..1 and shown as a whole percent; 0.456 becomes Math.Round(45.6) =
        // 46, so "Volume: 46%".
        var volumeLabel = Label("Volume: " + ((int)Math.Round(settings.Current.ModAudioVolume * 100)) + "%", false);
        fields.Children.Add(volumeLabel);
        var volume = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            Value = settings.Current.ModAudioVolume,
            TickFrequency = 0.01,
            Margin = new Thickness(0, 0, 0, 12)
        };
        // The label follows every slider tick, but the setting is written only when the mouse
        // button or a key is released, so a drag produces one save instead of one per
        // ValueChanged.
        volume.ValueChanged += (_, _) =>
            volumeLabel.Text = "Volume: " + ((int)Math.Round(volume.Value * 100)) + "%";
        volume.PreviewMouseLeftButtonUp += (_, _) => Change("modAudioVolume", volume.Value);
        volume.PreviewKeyUp += (_, _) => Change("modAudioVolume", volume.Value);
        fields.Children.Add(volume);

        fields.Children.Add(Label("Play while this active window shows", false));
        var choices = new[]
        {
            new ScopeChoice("Homepage", "home"),
            new ScopeChoice("All sites and homepage", "all"),
            new ScopeChoice("Selected website hosts", "hosts")
        };
        // The stored scope must be one of "home", "all" or "hosts": First throws
        // InvalidOperationException when no choice matches.
        scope = new ComboBox
        {
            ItemsSource = choices,
            SelectedItem = choices.First(choice => choice.Value == settings.Current.ModAudioScope),
            Margin = new Thickness(0, 0, 0, 10),
            Style = BrowserToolsTheme.ComboStyle
        };
        scope.SetResourceReference(Control.BackgroundProperty, "ChromeInput");
        scope.SetResourceReference(Control.ForegroundProperty, "ChromeText");
        // Attached after SelectedItem is set in the initializer, so showing the stored scope does
        // not trigger a save.
        scope.SelectionChanged += (_, _) =>
        {
            if (scope.SelectedItem is ScopeChoice choice) Change("modAudioScope", choice.Value);
        };
        fields.Children.Add(scope);
        fields.Children.Add(Label("Hosts, separated by commas (example.com, music.example.com)", true));
        hosts = Input(string.Join(", ", settings.Current.ModAudioHosts), "Ambient audio hosts", 8192);
        fields.Children.Add(hosts);
        // Split with RemoveEmptyEntries and TrimEntries turns "a.com, , b.com " into ["a.com",
        // "b.com"]; an all-blank box saves an empty array.
        fields.Children.Add(ActionButton("Save hosts", (_, _) =>
            Change("modAudioHosts", hosts.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))));
        fields.Children.Add(Label("Sound stops when the scope is hidden, the window loses focus, or it is minimized. GIF/video wallpaper pauses off the visible homepage.", true));

        privateSoundHeading = SectionHeading("Private Tab sound", "M2,7 L14,7 L14,15 L2,15 Z M5,7 L5,4 A3,3 0 0 1 11,4 L11,7");
        fields.Children.Add(privateSoundHeading);
        fields.Children.Add(Label("A separate local MP3 for the Private Cave homepage. Off by default. Normal homepage music and custom wallpapers are not used there.", true));
        privateTrack = Label(PrivateAudioDescription(), true);
        fields.Children.Add(privateTrack);
        var privateActions = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        privateActions.Children.Add(ActionButton("Choose private MP3…", (_, _) => ChooseMedia(true, true)));
        privateActions.Children.Add(ActionButton("Remove private sound", (_, _) => Change("privateAmbientTrack", string.Empty)));
        fields.Children.Add(privateActions);

        var privateEnabled = new CheckBox
        {
            Content = "Enable Private Tab sound",
            IsChecked = settings.Current.PrivateAudioEnabled,
            Margin = new Thickness(0, 0, 0, 8)
        };
        privateEnabled.Click += (_, _) => Change("privateAudioEnabled", privateEnabled.IsChecked == true);
        fields.Children.Add(privateEnabled);
        var privateMuted = new CheckBox
        {
            Content = "Mute Private Tab sound",
            IsChecked = settings.Current.PrivateAudioMuted,
            Margin = new Thickness(0, 0, 0, 8)
        };
        privateMuted.Click += (_, _) => Change("privateAudioMuted", privateMuted.IsChecked == true);
        fields.Children.Add(privateMuted);

        var privateVolumeLabel = Label("Private volume: " + ((int)Math.Round(settings.Current.PrivateAudioVolume * 100)) + "%", false);
        fields.Children.Add(privateVolumeLabel);
        var privateVolume = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            Value = settings.Current.PrivateAudioVolume,
            TickFrequency = 0.01,
            Margin = new Thickness(0, 0, 0, 12)
        };
        privateVolume.ValueChanged += (_, _) =>
            privateVolumeLabel.Text = "Private volume: " + ((int)Math.Round(privateVolume.Value * 100)) + "%";
        privateVolume.PreviewMouseLeftButtonUp += (_, _) => Change("privateAudioVolume", privateVolume.Value);
        privateVolume.PreviewKeyUp += (_, _) => Change("privateAudioVolume", privateVolume.Value);
        fields.Children.Add(privateVolume);
        fields.Children.Add(Label("Plays only on the visible, focused private homepage. Stops on websites, hidden tabs, minimized windows and when Lorrolix loses focus. Saved sound preferences apply to this profile; private browsing activity is not saved.", true));

        var accentHeading = SectionHeading("Colors", "M8,1 L15,8 L8,15 L1,8 Z M1,8 L15,8");
        fields.Children.Add(accentHeading);
        accentSwatch.Child = new TextBlock
        {
            Text = "Accent preview",
            Foreground = Brushes.White,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        fields.Children.Add(accentSwatch);
        var shellPreview = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var tabLabel = Label("New tab · Lorrolix", true);
        tabLabel.Margin = new Thickness(10, 6, 10, 6);
        shellPreview.Children.Add(tabLabel);
        shellAccent.SetResourceReference(Border.BackgroundProperty, "ChromeInput");
        shellAccent.Child = Label("Search or enter address", true);
        shellPreview.Children.Add(shellAccent);
        fields.Children.Add(shellPreview);
        fields.Children.Add(Label("UI accent · RGB hex color (#RRGGBB)", false));
        // Both the TextChanged preview and the Apply button read this box; only Apply saves, so
        // the preview can show colors that were never stored.
        accent = Input(settings.Current.UiAccentColor, "UI accent RGB hex color", 7);
        fields.Children.Add(accent);
        accent.TextChanged += (_, _) => PreviewAccent();
        var accentActions = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        accentActions.Children.Add(ActionButton("Apply accent", (_, _) => Change("uiAccentColor", accent.Text.Trim())));
        // Clearing the box first fires TextChanged, so PreviewAccent falls back to the built-in
        // default color before the empty value is saved.
        accentActions.Children.Add(ActionButton("Default accent", (_, _) =>
        {
            accent.Text = string.Empty;
            Change("uiAccentColor", string.Empty);
        }));
        fields.Children.Add(accentActions);
        fields.Children.Add(Label("Limits: images 25 MB, MP4 200 MB, MP3 100 MB; 32 assets and 512 MB total per profile.", true));

        // Built after the sections because each button needs the heading element it scrolls to; it
        // is appended to the header so it stays visible above the scrolling area.
        var navigation = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        navigation.Children.Add(ActionButton("Wallpaper", (_, _) => wallpaperHeading.BringIntoView()));
        navigation.Children.Add(ActionButton("Audio", (_, _) => audioHeading.BringIntoView()));
        navigation.Children.Add(ActionButton("Private sound", (_, _) => FocusPrivateSound()));
        navigation.Children.Add(ActionButton("Colors", (_, _) => accentHeading.BringIntoView()));
        header.Children.Add(navigation);

        var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var footerButtons = new StackPanel { Orientation = Orientation.Horizontal };
        status = Label("Saved only in this profile. Imported files stay on this computer.", true);
        AutomationProperties.SetName(status, "Lorrolix Mods status");
        // The null-conditional makes the button a no-op when no import is running.
        cancelImport = ActionButton("Cancel import", (_, _) => importCancellation?.Cancel());
        cancelImport.Visibility = Visibility.Collapsed;
        footerButtons.Children.Add(cancelImport);
        footerButtons.Children.Add(ActionButton("Done", (_, _) => Close()));
        DockPanel.SetDock(footerButtons, Dock.Right);
        footer.Children.Add(footerButtons);
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        // The footer must be docked before the ScrollViewer is added: with DockPanel's default
        // LastChildFill, the last child takes the remaining space between header and footer.
        root.Children.Add(footer);

        root.Children.Add(new ScrollViewer
        {
            Content = fields,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = root;
        // Both previews run only now, after every control they touch has been created.
        RefreshPreview();
        PreviewAccent();
        NativeToolAccessibility.Attach(this, root, null, null, null);
        // Cancelling here ends any running import, and clearing Source drops the window's
        // reference to the preview image once it closes.
        Closed += (_, _) =>
        {
            windowClosed = true;
            importCancellation?.Cancel();
            wallpaperPreview.Source = null;
        };
    }

    /// <summary>
    /// Deferred to Loaded priority so layout has run and BringIntoView can find the heading's
    /// position, including when called right after the window opens.
    /// </summary>
    internal void FocusPrivateSound() =>
        Dispatcher.BeginInvoke(() => { if (!windowClosed) privateSoundHeading.BringIntoView(); }, DispatcherPriority.Loaded);

    /// <summary>
    /// Returns a docked row of an 18×18 stroked icon and a 19pt semibold title; Geometry.Parse
    /// throws if the path mini-language string is malformed.
    /// </summary>
    private FrameworkElement SectionHeading(string text, string path)
    {
        var heading = new DockPanel { Margin = new Thickness(0, 18, 0, 12) };
        var icon = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(path), Width = 18, Height = 18,
            Stretch = Stretch.Uniform, StrokeThickness = 1.4, Margin = new Thickness(0, 0, 10, 0)
        };
        icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "ChromeText");
        DockPanel.SetDock(icon, Dock.Left);
        heading.Children.Add(icon);
        var label = Label(text, false);
        label.FontSize = 19;
        label.FontWeight = FontWeights.SemiBold;
        heading.Children.Add(label);
        return heading;
    }

    /// <summary>
    /// Recolors the swatch and the address-bar border from the accent box on each keystroke,
    /// without saving anything.
    /// </summary>
    private void PreviewAccent()
    {
        try
        {
            // Blank text previews the built-in default; anything else goes through WPF color
            // parsing, which accepts more than #RRGGBB, so the preview may accept text that saving
            // rejects.
            var color = string.IsNullOrWhiteSpace(accent.Text)
                ? Color.FromRgb(0xA7, 0x73, 0x48)
                : (Color)ColorConverter.ConvertFromString(accent.Text.Trim());
            var brush = new SolidColorBrush(color);
            accentSwatch.Background = brush;
            shellAccent.BorderBrush = brush;
            // Picks text color by Rec. 709 luminance: #FFCC00 gives 0.2126·255 + 0.7152·204 ≈
            // 200.1 > 150, so black; #A77348 gives ≈ 122.9, so white.
            if (accentSwatch.Child is TextBlock text)
                text.Foreground = 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B > 150
                    ? Brushes.Black
                    : Brushes.White;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException)
        {
            // Save validation will show a friendly message; the preview must not
            // crash while the user is still typing.
        }
    }

    /// <summary>
    /// Describes only the file type: "clip.webm" gives "Imported local WEBM asset", and a name
    /// without an extension leaves an empty type between the words.
    /// </summary>
    private static string AssetDescription(string name)
    {
        if (string.IsNullOrEmpty(name)) return "Default / none";
        return "Imported local " + Path.GetExtension(name).TrimStart('.').ToUpperInvariant() + " asset";
    }

    private string AudioDescription()
    {
        var preferences = settings.Current;
        if (string.IsNullOrEmpty(preferences.ModAmbientTrack)) return "No soundtrack selected";
        // Any stored scope other than "home" or "hosts" is described as "all sites".
        var scope = preferences.ModAudioScope switch
        {
            "home" => "homepage",
            "hosts" => "selected hosts",
            _ => "all sites"
        };
        // Example: enabled, unmuted, volume 0.7, scope "home" gives "Local MP3 · enabled · 70%
        // volume · homepage"; muted replaces the volume text.
        return "Local MP3 · " + (preferences.ModAudioEnabled ? "enabled" : "disabled") + " · " +
            (preferences.ModAudioMuted ? "muted" : ((int)Math.Round(preferences.ModAudioVolume * 100)) + "% volume") +
            " · " + scope;
    }

    private string PrivateAudioDescription()
    {
        var preferences = settings.Current;
        if (string.IsNullOrEmpty(preferences.PrivateAmbientTrack)) return "No private soundtrack selected";
        return "Local MP3 · " + (preferences.PrivateAudioEnabled ? "enabled" : "disabled") + " · " +
            (preferences.PrivateAudioMuted
                ? "muted"
                : ((int)Math.Round(preferences.PrivateAudioVolume * 100)) + "% volume") +
            " · private homepage only";
    }

    /// <summary>
    /// async void because it runs from button clicks; every exception is caught below so none
    /// escapes to the dispatcher. A private pick always uses the MP3 filter, since its callers pass
    /// audio as true.
    /// </summary>
    private async void ChooseMedia(bool audio, bool privateSound = false)
    {
        // Returning while importCancellation is set allows only one import at a time, even if a
        // click arrives before the controls are disabled.
        if (windowClosed || importCancellation is not null) return;

        var picker = new OpenFileDialog
        {
            Title = privateSound
                ? "Choose Private Tab MP3"
                : audio ? "Choose local ambient MP3" : "Choose local wallpaper",
            Filter = audio
                ? "MP3 audio (*.mp3)|*.mp3"
                : "Wallpaper (*.png;*.jpg;*.jpeg;*.gif;*.mp4)|*.png;*.jpg;*.jpeg;*.gif;*.mp4",
            CheckFileExists = true,
            Multiselect = false
        };
        if (picker.ShowDialog(this) != true) return;

        using var cancellation = new CancellationTokenSource();
        // Publishing the token source before going busy lets the Cancel import button reach it as
        // soon as it becomes visible.
        importCancellation = cancellation;
        SetImportBusy(true);
        string? lastProgress = null;
        // Progress<T> captures the UI synchronization context here, so the callback may touch
        // status; it drops messages after close, after cancellation, or when the running import is
        // no longer this one.
        var progress = new Progress<string>(message =>
        {
            if (windowClosed || !ReferenceEquals(importCancellation, cancellation)
                || cancellation.IsCancellationRequested) return;
            lastProgress = message;
            status.Text = message;
        });
        try
        {
            // Only wallpaper files ending in .mp4, compared case-insensitively, go through the
            // converter; images and MP3s are copied on a worker thread through Task.Run.
            bool video = !audio && Path.GetExtension(picker.FileName)
                .Equals(".mp4", StringComparison.OrdinalIgnoreCase);
            status.Text = video ? "Preparing MP4 import…" : "Importing local media…";
            string name = video
                ? await ModsVideoConverter.ImportMp4Async(picker.FileName, progress, cancellation.Token)
                : await Task.Run(() => ModsMediaStore.Import(
                    picker.FileName, audio, cancellation.Token), cancellation.Token);
            // A cancel that arrives after the import finishes still counts as canceled, so the
            // imported name is not saved.
            cancellation.Token.ThrowIfCancellationRequested();
            if (windowClosed) return;

            // Private picks always save to privateAmbientTrack; otherwise audio picks save to
            // modAmbientTrack and wallpapers to modBackground. For video, the converter's last
            // progress message replaces Change's "Saved for …" text.
            if (Change(privateSound
                ? "privateAmbientTrack"
                : (audio ? "modAmbientTrack" : "modBackground"), name) && video)
                status.Text = lastProgress ?? "MP4 converted to WebM and saved.";
        }
        catch (OperationCanceledException)
        {
            if (!windowClosed) status.Text = "Import canceled.";
        }
        catch (Exception ex)
        {
            if (!windowClosed) status.Text = ex.Message;
        }
        finally
        {
            // Cleared before the using declaration disposes the source at method end, so later
            // Cancel clicks see null instead of a disposed source.
            importCancellation = null;
            if (!windowClosed) SetImportBusy(false);
        }
    }

    /// <summary>
    /// Disables or enables every child of fields, except the status and cancel controls by
    /// reference, and shows the Cancel import button only while busy.
    /// </summary>
    private void SetImportBusy(bool busy)
    {
        foreach (UIElement child in fields.Children)
        {
            if (!ReferenceEquals(child, status) && !ReferenceEquals(child, cancelImport))
                child.IsEnabled = !busy;
        }
        cancelImport.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Saves one key and returns whether the save succeeded; ChooseMedia relies on the result to
    /// decide the final status text. Every description label is refreshed whatever the key, because
    /// the key alone does not decide which labels change.
    /// </summary>
    private bool Change(string key, object value)
    {
        if (windowClosed) return false;
        try
        {
            settings.Update(key, value);
            wallpaper.Text = AssetDescription(settings.Current.ModBackground);
            track.Text = AudioDescription();
            privateTrack.Text = PrivateAudioDescription();
            RefreshPreview();
            status.Text = "Saved for " + ProfilePaths.CurrentDisplayName + ".";
            return true;
        }
        catch (Exception ex)
        {
            // A rejected value, for example a malformed accent color, surfaces as the exception
            // message and leaves the labels as they were.
            status.Text = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// ToString returns Label so the ComboBox shows the readable text without an item template,
    /// while Value is the stored scope key.
    /// </summary>
    private sealed record ScopeChoice(string Label, string Value)
    {
        public override string ToString() => Label;
    }
}
