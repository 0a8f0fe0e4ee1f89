/*
 * The Mods panel's appearance presets are listed, saved, removed, exported and imported here,
 * toolbar buttons get custom artwork, and the tabs get a skin drawn from a poster image or a muted
 * looping video. ApplyModsVisuals wraps each toolbar button once through RegisterModsIcon, which
 * adds it to modsIconSlots. It then fills those slots from modsIconCache or the icon store, and
 * rebuilds the tab skin brushes only when the skin settings change. RefreshTabSkinPlayback decides
 * whether the video may play and sets each tab's artwork, and the player's events call it again.
 * ManageModsPresetAsync holds modsEditBusy while it works and checks after each await that the
 * same editor session is still open.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// Pairs a button's original glyph with an overlay image; ApplyModsVisuals shows exactly one of
    /// the two.
    /// </summary>
    private sealed record IconSlot(FrameworkElement Original, System.Windows.Controls.Image Artwork);

    /// <summary>
    /// The built-in Readability preset is always first, so the list is never empty. On an I/O, data
    /// or access failure only the built-in preset is returned and error is set; other exceptions
    /// propagate.
    /// </summary>
    private AppearancePreset[] ReadModsPresets(out string? error)
    {
        error = null;
        try
        {
            return services.AppearancePresets.List()
                .Prepend(new AppearancePreset("readability", "Readability", AppearanceOptions.Readability))
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            error = "Saved appearance presets could not be read. Their original file is preserved. Other Mods controls remain available.";
            return [new AppearancePreset("readability", "Readability", AppearanceOptions.Readability)];
        }
    }

    /// <summary>
    /// Returns at once when no editor session is open. The captured edit and lifetime let
    /// IsModsEditorCurrent notice, after an await, that the editor was replaced or cancelled, so no
    /// message reaches a newer session.
    /// </summary>
    private async Task ManageModsPresetAsync(string action, string json)
    {
        if (modsEdit is not { } edit || modsEditLifetime is not { } lifetime) return;
        bool IsModsEditorCurrent() => ReferenceEquals(modsEdit, edit) && !lifetime.IsCancellationRequested;
        // Parsing runs before the busy flag is set, so malformed json throws to the caller without
        // changing the busy state.
        using var input = JsonDocument.Parse(json);
        // A missing or null name becomes empty, and trimming turns "   " into "", which then fails
        // the length check.
        var name = input.RootElement.TryGetProperty("name", out var namedValue)
            ? namedValue.GetString()?.Trim() ?? ""
            : "";
        var id = input.RootElement.TryGetProperty("id", out var idValue)
            ? idValue.GetString() ?? ""
            : "";
        // Busy is published before the first await and cleared in finally.
        modsEditBusy = true;
        PublishModsEditor();
        try
        {
            if (action is "preset.save" or "preset.export")
            {
                // The length is measured after trimming, so 81 characters are rejected, and so is
                // any control character such as a tab. The message reaches the user through the
                // catch below.
                if (name.Length is < 1 or > 80 || name.Any(char.IsControl)) throw new ArgumentException("Use a preset name from 1 to 80 characters.");
                // A fresh 32-hex-digit "N" GUID is used, which is the only id shape the remove
                // branch accepts.
                var preset = new AppearancePreset(Guid.NewGuid().ToString("N"), name, AppearanceOptions.From(edit.Draft));
                AppearanceOptions.Validate(preset.Options);
                if (action == "preset.save")
                {
                    // If the token is cancelled, the resulting cancellation exception is caught
                    // below, but no message is shown because the session is no longer current.
                    await Task.Run(() => services.AppearancePresets.Save(preset), lifetime.Token);
                    if (IsModsEditorCurrent()) PublishModsEditor("Named appearance preset saved. Use Save to apply the current design.");
                    return;
                }
                // The dialog runs on the UI thread. Dismissing it falls through to finally with no
                // message.
                var save = new SaveFileDialog { Filter = "Lorrolix appearance (*.json)|*.json", FileName = "lorrolix-appearance.json", OverwritePrompt = true };
                if (save.ShowDialog(this) == true)
                {
                    // The preset is serialized with PresetJson, the same options the import branch
                    // uses, so an exported file can be read back.
                    await ResearchExportService.ExportAsync(
                        JsonSerializer.Serialize(preset, PresetJson),
                        save.FileName,
                        File.Exists(save.FileName),
                        IsModsEditorCurrent,
                        lifetime.Token);
                }
            }
            else if (action == "preset.remove")
            {
                // The built-in id "readability" is not an N-format GUID, so it can never be
                // removed.
                if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Select a saved preset to remove.");
                await Task.Run(() => services.AppearancePresets.Delete(id), lifetime.Token);
                if (IsModsEditorCurrent()) PublishModsEditor("Preset removed from the library. The current design is unchanged.");
            }
            else if (action == "preset.import")
            {
                var picker = new OpenFileDialog { Filter = "Lorrolix appearance (*.json)|*.json" };
                if (picker.ShowDialog(this) != true) return;
                // The file is read and validated on a worker thread. A file over 64 KiB (65,536
                // bytes) is rejected by its length before deserializing.
                var imported = await Task.Run(() =>
                {
                    using var stream = File.OpenRead(picker.FileName);
                    if (stream.Length > 64 * 1024) throw new InvalidDataException("Preset exceeds 64 KiB.");
                    var value = JsonSerializer.Deserialize<AppearancePreset>(stream, PresetJson) ?? throw new InvalidDataException("Empty preset.");
                    // The property pattern also rejects a null name. Unlike save, the name is not
                    // trimmed, so leading spaces are accepted.
                    if (value.Name is not { Length: > 0 and <= 80 } || value.Name.Any(char.IsControl) || value.Options is null) throw new InvalidDataException("Invalid appearance preset.");
                    AppearanceOptions.Validate(value.Options);
                    return value;
                }, lifetime.Token);
                // The imported result is dropped if the editor changed while the file was being
                // read.
                if (!IsModsEditorCurrent()) return;
                // Only the draft and the preview change. The imported preset is not added to the
                // library.
                edit.Update(imported.Options.Apply(edit.Draft));
                RefreshModsPreview();
                PublishModsEditor("Imported appearance for preview. Save applies it; Cancel restores your design. Missing media must be relinked or reset.", true);
            }
        }
        catch (Exception ex) { if (IsModsEditorCurrent()) PublishModsEditor(ex.Message); }
        finally
        {
            // Clearing busy only while the same editor is installed keeps a newer session's flag
            // intact.
            if (ReferenceEquals(modsEdit, edit))
            {
                modsEditBusy = false;
                if (IsModsEditorCurrent()) PublishModsEditor();
            }
        }
    }

    /// <summary>
    /// Calling this again for an id already present does nothing. When the content is a Grid, its
    /// first ProfileAvatar, or else its first Path, is replaced in place by the wrapper. If neither
    /// exists, the id stays unregistered and is tried again on the next call.
    /// </summary>
    private void RegisterModsIcon(string id, System.Windows.Controls.Button button)
    {
        if (modsIconSlots.ContainsKey(id)) return;
        var original = button.Content as FrameworkElement;
        Panel? stack = null;
        if (original is Grid grid)
        {
            original = grid.Children.OfType<ProfileAvatar>().FirstOrDefault() as FrameworkElement
                ?? grid.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault();
            stack = grid;
        }
        if (original is null) return;
        var wrapper = new Grid
        {
            Width = original is ProfileAvatar ? 20 : 16,
            Height = original is ProfileAvatar ? 20 : 16,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Copying the row and column makes the wrapper sit in the original's grid cell.
        Grid.SetColumn(wrapper, Grid.GetColumn(original));
        Grid.SetRow(wrapper, Grid.GetRow(original));
        // The original must be detached from the button or grid before the wrapper can take it as
        // a child, because a WPF element can have only one parent.
        if (stack is null) button.Content = null;
        else
        {
            var index = stack.Children.IndexOf(original);
            stack.Children.RemoveAt(index);
            stack.Children.Insert(index, wrapper);
        }
        var artwork = new System.Windows.Controls.Image
        {
            Width = 16, Height = 16, Stretch = Stretch.Uniform,
            Visibility = Visibility.Collapsed, IsHitTestVisible = false
        };
        wrapper.Children.Add(original);
        wrapper.Children.Add(artwork);
        // A small dot bound to the status glyph's fill stays visible whenever custom artwork hides
        // the glyph, so the state still shows.
        if (id is "shield" or "favourites")
        {
            var mark = new Ellipse
            {
                Width = 5, Height = 5, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 0.7, IsHitTestVisible = false
            };
            // The dot's fill follows ProtectionGlyph for the shield slot and BookmarkGlyph for
            // favourites.
            mark.SetBinding(Ellipse.FillProperty, new Binding("Fill") { Source = id == "shield" ? ProtectionGlyph : BookmarkGlyph });
            mark.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = artwork });
            wrapper.Children.Add(mark);
        }
        if (stack is null) button.Content = wrapper;
        modsIconSlots[id] = new IconSlot(original, artwork);
    }

    /// <summary>
    /// Every call registers all buttons again, but RegisterModsIcon skips ids it already holds.
    /// </summary>
    private void ApplyModsVisuals()
    {
        if (closed) return;
        foreach (var item in new[]
        {
            ("back", BackButton), ("forward", ForwardButton), ("reload", ReloadButton), ("split", SplitViewButton),
            ("vertical", VerticalSidebarButton), ("favourites", BookmarkButton), ("zoom", ZoomButton), ("shield", ProtectionButton),
            ("profile", ProfileButton), ("mods", ModsButton), ("player", MediaPlayerButton), ("music", MusicFinderButton),
            ("logins", PasswordsButton), ("dock", DockButton), ("reminders", RemindersButton), ("calculator", CalculatorButton),
            ("hunting", HuntingButton), ("extensions", ExtensionsButton), ("downloads", DownloadsButton),
            ("settings", SettingsButton), ("menu", MenuButton), ("reader", ReaderButton)
        }) RegisterModsIcon(item.Item1, item.Item2);
        var customization = AppearancePreferences.Customization ?? new();
        ToolbarVersion.Text = ReleaseInfo.Short;
        ToolbarVersion.Visibility = customization.ShowVersionInToolbar ? Visibility.Visible : Visibility.Collapsed;
        // High contrast, from the system or from the preference, suppresses all custom icons and
        // the video.
        var contrast = SystemParameters.HighContrast || AppearancePreferences.UiContrast == "high";
        foreach (var pair in modsIconSlots)
        {
            // A slot with no entry gets "", which keeps the original glyph. A profile with a
            // picture keeps its avatar.
            var assetId = customization.ToolbarIcons.FirstOrDefault(item => item.Slot == pair.Key)?.Asset ?? "";
            if (pair.Key == "profile" && ProfileAvatarView.Picture is not null) assetId = "";
            ImageSource? image = null;
            if (!contrast && assetId.Length > 0)
            {
                // The first eight characters are dropped, leaving the slot name for
                // BuiltinModsGlyph. Built-in glyphs bypass the cache.
                if (ModsCustomizationOptions.BuiltinIcon(assetId)) image = BuiltinModsGlyph(assetId[8..]);
                else if (!modsIconCache.TryGetValue(assetId, out image))
                {
                    image = ToolbarIconStore.Load(ToolbarIconStore.Resolve(assetId), 64);
                    if (image is not null)
                    {
                        // The cache is capped by clearing all 32 entries at once instead of
                        // evicting one. Failed loads are not cached, so they are retried on each
                        // call.
                        if (modsIconCache.Count >= 32) modsIconCache.Clear();
                        modsIconCache[assetId] = image;
                    }
                }
            }
            pair.Value.Artwork.Source = image;
            pair.Value.Artwork.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
            // Hidden rather than Collapsed keeps the original in the layout beneath the artwork.
            pair.Value.Original.Visibility = image is null ? Visibility.Visible : Visibility.Hidden;
        }
        // While image, video, dim and contrast are unchanged, only the playback state is
        // refreshed.
        var skinSignature = customization.TabSkin.Image + customization.TabSkin.Video + customization.TabSkin.Dim + contrast;
        if (skinSignature == tabSkinSignature)
        {
            RefreshTabSkinPlayback();
            return;
        }
        tabSkinSignature = skinSignature;
        var poster = ToolbarIconStore.Load(TabSkinStore.ResolveImage(customization.TabSkin.Image), 512);
        tabSkinPoster = poster is null ? null : SkinBrush(new ImageDrawing(poster, new(0, 0, poster.Width, poster.Height)), customization.TabSkin.Dim);
        // Under contrast the name is empty, so the existing player is closed and none is opened.
        var videoName = contrast ? "" : customization.TabSkin.Video;
        // The player is only recreated when the video changes. A change of dim alone rewraps the
        // existing player in a new brush.
        if (tabSkinVideoName != videoName)
        {
            tabSkinPlayer?.Close();
            tabSkinPlayer = null;
            tabSkinReady = tabSkinFailed = tabSkinPlaying = false;
            tabSkinVideoName = videoName;
            tabSkinAnimated = null;
            if (TabSkinStore.ResolveVideo(videoName) is { } videoUri)
            {
                var player = tabSkinPlayer = new() { IsMuted = true, Volume = 0 };
                tabSkinAnimated = SkinBrush(new VideoDrawing { Player = player, Rect = new(0, 0, 480, 96) }, customization.TabSkin.Dim);
                // Each handler ignores a player that has since been replaced. MediaEnded loops the
                // video by rewinding to zero.
                player.MediaOpened += (_, _) => { if (ReferenceEquals(tabSkinPlayer, player)) { tabSkinReady = true; RefreshTabSkinPlayback(); } };
                player.MediaEnded += (_, _) => { if (ReferenceEquals(tabSkinPlayer, player) && tabSkinPlaying) { player.Position = TimeSpan.Zero; player.Play(); } };
                player.MediaFailed += (_, error) =>
                {
                    if (!ReferenceEquals(tabSkinPlayer, player)) return;
                    tabSkinFailed = true;
                    player.Pause();
                    tabSkinPlaying = false;
                    RefreshTabSkinPlayback();
                    // Once failed is set, playback is no longer allowed, so the poster stays.
                    PublishModsEditor("Windows could not decode this tab video. Its poster is shown. " + error.ErrorException.Message, false);
                };
                // If Open throws, ready stays false, so this player never plays.
                try { player.Open(videoUri); }
                catch (Exception failure) { tabSkinFailed = true; CrashLog.Write("Tab skin playback unavailable", failure); }
            }
        }
        else if (tabSkinPlayer is not null) tabSkinAnimated = SkinBrush(new VideoDrawing { Player = tabSkinPlayer, Rect = new(0, 0, 480, 96) }, customization.TabSkin.Dim);
        RefreshTabSkinPlayback();
    }

    /// <summary>
    /// Unknown slots fall back to MenuGlyph, and profile uses an inline outline. The stroke reads
    /// ChromeText when called, so a theme change needs another call. Freezing makes the image
    /// read-only.
    /// </summary>
    private ImageSource? BuiltinModsGlyph(string slot)
    {
        if (slot == "logo") return FaviconService.LorrolixIcon;
        var key = new Dictionary<string, string>
        {
            ["back"] = "BackGlyph", ["forward"] = "ForwardGlyph", ["reload"] = "ReloadGlyph", ["split"] = "SplitViewGlyph", ["vertical"] = "VerticalTabsGlyph",
            ["favourites"] = "StarGlyph", ["zoom"] = "ZoomGlyph", ["shield"] = "ClubGlyph", ["mods"] = "ModsGlyph", ["player"] = "MediaPlayerGlyph",
            ["music"] = "MusicGlyph", ["logins"] = "KeyGlyph", ["dock"] = "DockGlyph", ["extensions"] = "ExtensionsGlyph", ["downloads"] = "DownloadGlyph",
            ["settings"] = "SettingsGlyph", ["menu"] = "MenuGlyph", ["reader"] = "ReaderGlyph"
        }.GetValueOrDefault(slot, "MenuGlyph");
        var geometry = slot == "profile" ? Geometry.Parse("M8,1 A3,3 0 1 1 8,7 A3,3 0 1 1 8,1 Z M2,15 L2,12 C2,9 14,9 14,12 L14,15") : (Geometry)FindResource(key);
        var image = new DrawingImage(new GeometryDrawing(null, new Pen((Brush)Resources["ChromeText"], 1.5), geometry));
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Overlays a dark rectangle the size of the drawing. For example, dim 0.5 gives alpha
    /// (byte)127.5 = 127. UniformToFill fills the tab and crops the overflow.
    /// </summary>
    private static Brush SkinBrush(Drawing content, double dim)
    {
        var rect = content is VideoDrawing video ? video.Rect : ((ImageDrawing)content).Rect;
        var stack = new DrawingGroup();
        stack.Children.Add(content);
        stack.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb((byte)(dim * 255), 16, 16, 16)), null, new RectangleGeometry(rect)));
        var brush = new DrawingBrush(stack) { Stretch = Stretch.UniformToFill };
        return brush;
    }

    private void RefreshTabSkinPlayback()
    {
        var preferences = AppearancePreferences;
        var appearance = AppearanceOptions.From(preferences);
        // Video plays only when the window is visible, active, not minimized or fullscreen, and
        // the active tab is not private. Motion must be on, contrast off, playback not "still",
        // and there must be no battery-saver block. The media must also be ready and not failed.
        var desired = !closed && IsVisible && IsActive && WindowState != WindowState.Minimized && !isFullscreen && activeTab is { IsPrivate: false } active
            && MotionEnabled && !SystemParameters.HighContrast && preferences.UiContrast != "high" && appearance.Playback != "still"
            && (!appearance.BatterySaver || !ShortcutOnBattery())
            && (tabSkinReady && !tabSkinFailed);
        // Play and Pause are called only when the decision changes.
        if (desired != tabSkinPlaying)
        {
            tabSkinPlaying = desired;
            if (desired) tabSkinPlayer?.Play();
            else tabSkinPlayer?.Pause();
        }
        // Private tabs and high contrast get no artwork. The active tab gets the video while it
        // plays, and every other tab gets the poster.
        foreach (var tab in tabs) tab.TabArtwork = tab.IsPrivate || preferences.UiContrast == "high" || SystemParameters.HighContrast ? null : desired && ReferenceEquals(tab, activeTab) ? tabSkinAnimated : tabSkinPoster;
    }

    /// <summary>
    /// Closes the player and empties the icon cache, releasing the media and the cached images.
    /// </summary>
    private void DisposeModsVisuals()
    {
        tabSkinPlayer?.Close();
        tabSkinPlayer = null;
        modsIconCache.Clear();
    }
}
