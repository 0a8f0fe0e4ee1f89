/*
 * Runs the shell window's floating media player and its Mods customization features. A detection
 * pass picks one audio-playing tab that matches the music preferences and opens a floating audio
 * window for it. A poll then evaluates page scripts in that tab through the DevTools Runtime
 * domain and pushes playback state and artwork into the window. Each close increments a generation
 * counter, so async work still in flight discards its results, and the page-side lease is retired
 * afterwards. The Mods part drives one WPF MediaPlayer for ambient audio from draft or saved
 * preferences, and talks to the live editor tab through script calls carrying a random token and
 * document id.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Media;

using CefSharp;
using CefSharp.Wpf.HwndHost;

using Lorrolix.Win32;
using System.Text.RegularExpressions;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    /// <summary>
    /// Visibility of the music watch is refreshed before the guards, so it stays current even when
    /// automatic opening is skipped because the window is closed, minimized, hidden or busy.
    /// </summary>
    private void DetectMusicPlayback(object? sender, EventArgs e)
    {
        RefreshMusicWatchVisibility();
        if (closed || clearingBrowsingData || openingFloatingMedia || !MusicWidgetAllowed || !IsVisible || WindowState == WindowState.Minimized)
        {
            return;
        }
        RefreshMusicPlaybackScope();
        // A dismissal only suppresses the same tab while it keeps playing and stays on the same
        // navigation version; once playback stops or the tab navigates, the dismissal is cleared
        // and the tab may open automatically again.
        if (dismissedMusicSource is not null)
        {
            var playbackStillEligible = tabs.Contains(dismissedMusicSource)
                && dismissedMusicSource.IsAudioPlaying
                && (dismissedMusicSource.Browser as TabWebBrowser)?.NativeNavigationVersion
                    == dismissedMusicNavigation;
            if (!playbackStillEligible)
            {
                dismissedMusicSource = null;
            }
        }
        // Only one floating audio player exists at a time, so detection stops here once a player
        // is open, after the dismissal check above has run.
        if (floatingMediaTab is not null)
        {
            return;
        }

        var preferences = settings.Current;
        // Sorting descending on a bool puts the active tab first: with background tab A and active
        // tab B both playing and eligible, B is chosen; otherwise the first eligible tab in tab
        // order wins.
        var source = tabs.Where(tab => !ReferenceEquals(tab, dismissedMusicSource)
            && !openingVideoTabs.Contains(tab)
            && tab.IsAudioPlaying
            && CanOpenFloatingMedia(tab)
            && MusicSourceSharesCurrentScope(tab)
            && MusicPlaybackPolicy.Matches(tab.Address, preferences.MusicPlayerSource, preferences.MusicPlayerCustomUrl))
            .OrderByDescending(tab => ReferenceEquals(tab, activeTab))
            .FirstOrDefault();
        if (source is not null)
        {
            OpenFloatingPlayer(source, automatic: true);
        }
    }

    private void OpenFloatingPlayer(object sender, RoutedEventArgs e)
    {
        if (activeTab is { } tab)
        {
            OpenFloatingPlayer(tab);
        }
    }

    private void OpenFloatingPlayer(BrowserTab tab)
    {
        OpenFloatingPlayer(tab, automatic: false);
    }

    private void OpenFloatingPlayer(BrowserTab tab, bool automatic)
    {
        // Automatic detection chooses the exact source tab. It must not open
        // and control whatever tab happens to be selected when the shortcut
        // is clicked. Manual use requires an HTTP(S) active tab.
        if (automatic)
        {
            OpenFloatingAudio(tab, automatic: true);
            return;
        }
        // The live browser address is preferred over the tab's stored address; a file, data or
        // unparsable address shows the notice instead of opening anything.
        if (!Uri.TryCreate(tab.Browser?.Address ?? tab.Address, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            CloseAllPopups();
            ShowPlayerNotice(
                "Nothing to play here",
                "Open a website with a video or song, start it, then open the floating player.");
            return;
        }
        OpenManualFloatingMedia(tab);
    }
    // Dormant, burning, or transferring tabs own no live renderer for
    // native media DevTools to control.
    private bool CanOpenFloatingMedia(BrowserTab tab) =>
        !closed && !clearingBrowsingData && !tab.IsDormant && !tab.IsBurning
        && !tab.IsTransferring && IsCurrentBrowser(tab, tab.Browser);
    /// <summary>
    /// All three fields must be set, the tab must still be usable and in scope, its Browser must
    /// still be the captured instance, and its navigation version must match the one recorded at
    /// open. Any navigation in the source tab therefore ends ownership.
    /// </summary>
    private bool OwnsFloatingMedia()
    {
        return floatingMediaTab is { } tab && floatingMediaBrowser is { } browser && floatingMediaLease is not null
            && CanOpenFloatingMedia(tab) && MusicSourceSharesCurrentScope(tab)
            && ReferenceEquals(tab.Browser, browser)
            && (browser as TabWebBrowser)?.NativeNavigationVersion == floatingMediaNavigation;
    }

    /// <summary>
    /// The running flag stops a second tick from starting while a script call is still pending. The
    /// generation, window, browser and lease are captured before the await so the result can be
    /// checked against what is current afterwards.
    /// </summary>
    private async void PollFloatingMedia(object? sender, EventArgs e)
    {
        if (floatingMediaPollRunning)
        {
            return;
        }
        if (!OwnsFloatingMedia())
        {
            // Stop a stale timer first; never fall back to the active browser.
            CloseFloatingAudioPlayer();
            return;
        }
        floatingMediaPollRunning = true;
        var generation = floatingMediaGeneration;
        var window = floatingAudioWindow;
        var browser = floatingMediaBrowser;
        var lease = floatingMediaLease;
        try
        {
            var result = await MediaRuntimeAsync(
                browser!,
                MusicPlaybackScripts.Poll(lease!));
            // Closing or reopening during the await changes the generation, so a late result for
            // an old player is dropped instead of updating the new one.
            if (generation != floatingMediaGeneration || !OwnsFloatingMedia())
            {
                return;
            }
            // GetProperty throws KeyNotFoundException when "exists" is absent, for example when
            // the page returned no value and "{}" was parsed. The catch below then closes the
            // player.
            if (!result.GetProperty("exists").GetBoolean())
            {
                CloseFloatingAudioPlayer();
                return;
            }
            if (window is not null)
            {
                var state = MusicPlaybackState.Read(result);
                window.Update(state);
                // The artwork update is fire-and-forget; it carries the generation and window so
                // it can check that they are still current when loading finishes.
                UpdatePlaybackArtwork(state.Artwork, window, generation);
            }
        }
        catch (Exception)
        {
            // Only this generation's failure may close its player.
            if (generation == floatingMediaGeneration)
            {
                CloseFloatingAudioPlayer();
            }
        }
        finally
        {
            floatingMediaPollRunning = false;
        }
    }

    // Keep one identity guard: changing tracks cancel the old request, and
    // no image is shown after close or replacement.
    private async void UpdatePlaybackArtwork(string address, FloatingAudioWindow window, long generation)
    {
        // Each poll passes the current artwork address, so an unchanged address returns here and a
        // load already running is not restarted.
        if (address == playbackArtworkIdentity)
        {
            return;
        }
        // Switching tracks is immediate: old media must never remain visible
        // behind a new title/progress state while its replacement decodes.
        playbackArtworkIdentity = address;
        // The previous request is cancelled and the image cleared before the new load starts, so
        // the old artwork never shows beside the new track.
        playbackArtworkCancellation?.Cancel();
        playbackArtworkCancellation?.Dispose();
        window.SetArtwork(null);
        // An empty address, or no source tab, leaves no pending request; the field is set to null
        // so the next switch has nothing to cancel.
        if (address.Length == 0 || floatingMediaTab is not { } tab)
        {
            playbackArtworkCancellation = null;
            return;
        }
        var cancellation = new CancellationTokenSource();
        playbackArtworkCancellation = cancellation;
        // The source tab's session id is passed only for private tabs; normal tabs pass null.
        var source = await MusicArtwork.LoadAsync(
            address,
            tab.Address,
            tab.IsPrivate ? tab.Session.SessionId : null,
            cancellation.Token);
        // A previous request can finish after close or output replacement;
        // dropping only this image keeps the newer generation's widget intact.
        if (closed || cancellation.IsCancellationRequested
            || generation != floatingMediaGeneration
            || !OwnsFloatingMedia() || !ReferenceEquals(floatingAudioWindow, window))
        {
            return;
        }
        window.SetArtwork(source);
    }
    /// <summary>
    /// A DevTools client is created for each call and disposed when it returns. The page evaluation
    /// has a 3000 ms timeout with promise awaiting, wrapped in a 5-second outer wait. Page
    /// exceptions become an InvalidOperationException with a message meant for the user.
    /// </summary>
    private static async Task<System.Text.Json.JsonElement> MediaRuntimeAsync(
        IChromiumWebBrowserBase browser, string script, bool userGesture = false)
    {
        using var client = CefSharp.DevToolsExtensions.GetDevToolsClient(browser);
        var response = await ObservedTasks.WaitObservedAsync(
            client.Runtime.EvaluateAsync(script, returnByValue: true, userGesture: userGesture, awaitPromise: true, timeout: 3000),
            TimeSpan.FromSeconds(5));
        if (response.ExceptionDetails is not null)
        {
            throw new InvalidOperationException("The page rejected the media action. Start playback in the original source tab and retry.");
        }
        // A null result value is parsed as "{}". The root is cloned because the JsonDocument is
        // disposed when the method returns.
        using var document = JsonDocument.Parse(response.Result.Value?.ToString() ?? "{}");
        return document.RootElement.Clone();
    }

    private void CloseFloatingPlayerForTab(BrowserTab tab)
    {
        // Called before replacing/closing a source tab.
        if (ReferenceEquals(floatingMediaTab, tab))
        {
            CloseFloatingAudioPlayer();
        }
        // Matching entries are copied to an array first, so the loop does not iterate the
        // dictionary's live values while each one is closed.
        foreach (var source in floatingVideos.Values.Where(source => ReferenceEquals(source.Tab, tab)).ToArray())
        {
            CloseFloatingVideo(source);
        }
        if (ReferenceEquals(dismissedMusicSource, tab))
        {
            dismissedMusicSource = null;
        }
    }
    private void CloseFloatingPlayer()
    {
        // The video revision is bumped before anything closes, then the audio player and every
        // floating video are closed.
        floatingVideoRevision++;
        CloseFloatingAudioPlayer();
        foreach (var source in floatingVideos.Values.ToArray())
        {
            CloseFloatingVideo(source);
        }
    }

    private void CloseFloatingAudioPlayer()
    {
        // The generation is bumped first so any pending poll or artwork load sees a mismatch. Tab,
        // browser and lease are captured before the fields are cleared, so retirement can still
        // reach the page afterwards.
        floatingMediaGeneration++;
        var track = floatingMediaTab;
        var browser = floatingMediaBrowser;
        var lease = floatingMediaLease;
        floatingMediaTimer?.Stop();
        floatingMediaTimer = null;
        floatingMediaTab = null;
        floatingMediaBrowser = null;
        floatingMediaLease = null;
        playbackArtworkCancellation?.Cancel();
        playbackArtworkCancellation?.Dispose();
        playbackArtworkCancellation = null;
        playbackArtworkIdentity = string.Empty;
        var player = floatingAudioWindow;
        floatingAudioWindow = null;
        // The fields are cleared before Close runs, so anything that happens while the window
        // closes already finds OwnsFloatingMedia false.
        player?.Close();
        floatingMediaAutomatic = false;
        RefreshMusicWatchVisibility();
        if (track is not null)
        {
            // This tab is now eligible for automatic player recovery.
            UpdateFloatingSourceFlag(track);
        }
        // Retirement runs only when a tab, browser and lease were all set; the task is kept in a
        // field, not awaited here.
        if (track is not null && browser is not null && lease is not null)
        {
            floatingMediaRetirement = RetireMediaSourceAsync(track, browser, lease);
        }
    }

    private void OnMusicWidgetLayoutChanged(MediaWidgetLayout layout)
    {
        // Layout changes reach the editor page only during an idle, unsaved edit session that has
        // both a tab and a document id; the token and id let the page match the message to its
        // session.
        if (modsEdit is null || modsEditBusy || modsEdit.IsSaving || modsEditTab is not { } tab
            || modsEditDocument is not { } epoch)
        {
            return;
        }
        void ExecuteScript(string script) => ExecuteDashboardScript(tab, script, epoch);

        ExecuteScript($"window.lorrolixModsEditor?.receiveWidgetLayout({JsonSerializer.Serialize(new { token = modsEditToken, documentId = epoch, layout }, ModsJson)});");
    }

    private MediaWidgetLayout CaptureMusicWidgetLayout()
    {
        // Without an open widget, the draft layout is returned, or a fixed default when none is
        // stored, normalized in both cases.
        if (floatingAudioWindow is not { } widget)
        {
            // Absent a preview, retain the current value.
            return (DraftPreferences.Customization?.MusicWidgetLayout
                ?? new MediaWidgetLayout(0.66, 0.48, 0.32, 0.46)).Normalize();
        }
        return MediaWidgetLayout.Capture(
            MediaWindowGeometry.ClientBounds(this),
            MediaWindowGeometry.WindowBounds(widget));
    }

    private void ApplyMusicWidgetLayout()
    {
        // Layout is applied only once the widget is loaded; a null stored layout is passed through
        // unchanged.
        if (floatingAudioWindow is { } widget && widget.IsLoaded)
        {
            widget.ApplyLayout(
                MediaWindowGeometry.ClientBounds(this),
                DraftPreferences.Customization?.MusicWidgetLayout);
        }
    }
    private async Task RetireMediaSourceAsync(BrowserTab tab, ChromiumWebBrowser browser, string lease)
    {
        // Retirement is skipped after the window has closed, or when the tab now holds a different
        // browser.
        if (closed || !IsCurrentBrowser(tab, browser))
        {
            return;
        }
        try
        {
            await MediaRuntimeAsync(browser, MusicPlaybackScripts.Retire(lease));
        }
        catch (Exception) { /* Browser disposal already retired it. */ }
    }
    private void DisposeMusicPlaybackWidget()
    {
        // The widget timer is stopped and the dismissal cleared before every player closes, and
        // the shared artwork loader is disposed last.
        musicWidgetTimer?.Stop();
        musicWidgetTimer = null;
        dismissedMusicSource = null;
        CloseFloatingPlayer();
        musicArtwork?.Dispose();
        musicArtwork = null;
    }


    /// Serializes advisory retirement and refuses while the previous CDP call
    /// is still pending. A dropped pressure hint must never block tab opening.
    internal async void RequestMemoryPurge()
    {
        // Tracing is written only when the variable is exactly "1".
        if (Environment.GetEnvironmentVariable("LORROLIX_PURGE_TRACE") == "1")
        {
            CrashLog.Write("Idle purge requested", null,
                $"closed={closed} busy={memoryPurgeBusy} tabs={tabs.Count}");
        }
        // A request that arrives while the previous one is still pending is dropped, not queued.
        if (closed || memoryPurgeBusy)
        {
            return;
        }
        // The fallback to the first initialized tab applies only when there is no active tab or
        // its Browser is null. An active browser that is not yet initialized ends the request at
        // the next check.
        var browser = activeTab?.Browser
            ?? tabs.Select(tab => tab.Browser).FirstOrDefault(candidate => candidate.IsBrowserInitialized);
        if (browser is not { IsBrowserInitialized: true, IsDisposed: false })
        {
            return;
        }
        memoryPurgeBusy = true;
        try
        {
            using var client = CefSharp.DevToolsExtensions.GetDevToolsClient(browser);
            // Critical pressure is simulated in the chosen renderer; WaitAsync turns a call
            // running past 5 seconds into a TimeoutException, which is caught below.
            await client.Memory.SimulatePressureNotificationAsync(CefSharp.DevTools.Memory.PressureLevel.Critical)
                .WaitAsync(TimeSpan.FromSeconds(5));
            if (Environment.GetEnvironmentVariable("LORROLIX_PURGE_TRACE") == "1")
            {
                CrashLog.Write("Idle purge sent");
            }
        }
        catch (Exception exception) when (exception is TimeoutException or ObjectDisposedException
            or InvalidOperationException or CefSharp.DevTools.DevToolsClientException)
        {
            if (Environment.GetEnvironmentVariable("LORROLIX_PURGE_TRACE") == "1")
            {
                CrashLog.Write("Idle purge failed", exception);
            }
            // Renderer work may still be running; a second
            // concurrent CDP run would only deepen the stall.
        }
        finally
        {
            memoryPurgeBusy = false;
        }
    }

    private void OpenModsManager() => OpenModsManager(false);
    private void OpenModsManager(bool privateSound)
    {
        // Each call creates and shows a new manager window; the private flag only moves focus to
        // its private sound section.
        var window = new ModsManagerWindow(this, services.Settings);
        window.Show();
        if (privateSound) window.FocusPrivateSound();
    }

    /// <summary>
    /// Until this flag is set, RefreshModsVisibility returns before touching ambient audio;
    /// DisposeModsAudio clears it again.
    /// </summary>
    private void InitializeModsAudio() => modsAudioReady = true;

    /// <summary>
    /// One player is created lazily and reused. Both handlers compare against the current field, so
    /// events from a player that has been replaced are ignored.
    /// </summary>
    private MediaPlayer EnsureAmbientPlayer()
    {
        if (ambientPlayer is not null)
        {
            return ambientPlayer;
        }
        var player = new MediaPlayer();
        ambientPlayer = player;
        player.MediaEnded += (_, _) =>
        {
            if (ambientPlayer != player)
            {
                return;
            }
            // At the end of the track, playback stops if it should no longer play. When looping is
            // off for the current mode, it is marked completed, which keeps ShouldPlayAmbient
            // false until the source or mode changes. Otherwise it rewinds and plays again.
            if (!ShouldPlayAmbient())
            {
                StopAmbient();
            }
            else if (!(ambientPrivate ? DraftPreferences.PrivateAudioLoop : DraftPreferences.ModAudioLoop))
            {
                ambientCompleted = true;
                StopAmbient();
            }
            else
            {
                player.Position = TimeSpan.Zero;
                player.Play();
            }
        };
        player.MediaFailed += (_, failure) =>
        {
            if (ambientPlayer == player)
            {
                ambientFailed = true;
                StopAmbient();
                CrashLog.Write("Mods audio could not be played", failure.ErrorException);
            }
        };
        return player;
    }

    private object BuildModsDashboardPayload()
    {
        var preferences = AppearancePreferences;
        Uri? background = null;
        // Wallpaper files that cannot be opened are logged and treated as having no background.
        try
        {
            background = ModsMediaStore.Resolve(preferences.ModBackground);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            CrashLog.Write("Mods wallpaper could not be opened", exception);
        }
        var extension = Path.GetExtension(preferences.ModBackground).ToLowerInvariant();
        return new
        {
            backgroundUrl = background?.AbsoluteUri,
            backgroundGifUrl = background is not null && extension == ".gif"
                ? AmbientBackgroundResources.GifUrl(preferences.ModBackground) : null,
            backgroundKind = background is null ? "none" : extension is ".mp4" or ".webm" ? "video" : extension == ".gif" ? "gif" : "image",
            uiAccentColor = preferences.UiAccentColor,
        };
    }

    private void ApplyModsPreferences()
    {
        if (closed)
        {
            return;
        }
        var accent = AppearancePreferences.UiAccentColor;
        // The accent is applied only outside system and app high contrast, and only for
        // 7-character values such as "#1A2B3C". The brush is frozen before being shared as a
        // resource.
        if (!SystemParameters.HighContrast && settings.Current.UiContrast != "high" && accent.Length == 7)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accent));
            brush.Freeze();
            // Dynamic resources inherit this on the next safe render pass.
            Resources["ChromeAccent"] = brush;
            Resources["ChromeSelectedEdge"] = brush;
        }
        RefreshModsVisibility();
    }

    /// <summary>
    /// Checks run in order: window state and failure flags, then an open editor session, then a
    /// private active tab, then normal audio across all tabs.
    /// </summary>
    private bool ShouldPlayAmbient()
    {
        var preferences = DraftPreferences;
        // Never advance playback while the window is hidden, inactive, or minimized.
        if (closed || !IsVisible || !IsActive || WindowState == WindowState.Minimized
            || ambientFailed || ambientCompleted)
        {
            return false;
        }
        // Any Mods Manager session owns audio until cancel or save restores
        // the real playback decision from the store/private session.
        if (modsEdit is not null)
        {
            return modsSoundPreview && ReferenceEquals(activeTab, modsEditTab);
        }
        if (activeTab is { IsPrivate: true } privateTab)
        {
            return preferences.PrivateAudioEnabled
                && !preferences.PrivateAudioMuted && preferences.PrivateAudioVolume > 0
                && preferences.PrivateAmbientTrack.Length > 0
                && !privateTab.IsBurning && IsTabPresented(privateTab)
                && IsPrivateStartPage(privateTab.Browser.Address);
        }
        if (IsPrivateWindow || !preferences.ModAudioEnabled || preferences.ModAudioMuted
            || preferences.ModAudioVolume <= 0 || preferences.ModAmbientTrack.Length == 0)
        {
            return false;
        }
        // Scope "home" matches normal start pages, "all" also matches any http(s) page, and any
        // other value matches only the configured hosts.
        return tabs.Any(tab => !tab.IsPrivate && IsTabPresented(tab) && (
            preferences.ModAudioScope == "home" ? IsNormalStartPage(tab.Address)
            : preferences.ModAudioScope == "all" ? IsNormalStartPage(tab.Address) || IsAmbientWebAddress(tab.Address, null)
            : IsAmbientWebAddress(tab.Address, preferences.ModAudioHosts)));
    }

    // Hosts is an allowlist; never match "http" or "https.attacker" by substring.
    private static bool IsAmbientWebAddress(string address, string[]? hosts) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https"
        && (hosts is null || hosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase));

    // Only one applicable theme source can be audible or animated. A private
    // selection is fully distinguishable and never falls back to local themes.
    private void RefreshModsVisibility()
    {
        // The inspector closes when its tab is no longer active or the window is fullscreen; this
        // happens even before ambient audio is ready.
        RefreshTabSkinPlayback();
        if (inspectorTab is not null)
        {
            if (!ReferenceEquals(inspectorTab, activeTab) || isFullscreen)
            {
                CloseInspector();
            }
        }
        if (!modsAudioReady)
        {
            return;
        }
        var preferences = DraftPreferences;
        // With an editor sound preview open, the preview choice decides the mode; otherwise a
        // private active tab or a private window selects private audio.
        var privateAudio = modsEdit is not null && modsSoundPreview
            ? modsPrivateSoundPreview : (activeTab?.IsPrivate ?? false) || IsPrivateWindow;
        var source = privateAudio
            ? preferences.PrivateAmbientTrack : preferences.ModAmbientTrack;
        // No player is created while no track is configured.
        if (ambientPlayer is null && string.IsNullOrEmpty(source))
        {
            return;
        }
        EnsureAmbientPlayer();
        // A change of mode or track stops and closes the player and clears the failed and
        // completed flags before reopening. A non-empty track that does not resolve marks the
        // player as failed.
        if (ambientPrivate != privateAudio || ambientSource != source)
        {
            StopAmbient();
            ambientPlayer!.Close();
            ambientSource = source;
            ambientPrivate = privateAudio;
            ambientFailed = ambientCompleted = false;
            try
            {
                var uri = ModsMediaStore.Resolve(ambientSource);
                if (uri is not null)
                {
                    ambientPlayer.Open(uri);
                }
                else if (ambientSource.Length > 0)
                {
                    ambientFailed = true;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                ambientFailed = true;
                CrashLog.Write("Mods audio could not be opened", exception);
            }
        }
        // Volume and mute are reapplied on every refresh, so preference changes take effect
        // without reopening the media.
        ambientPlayer!.Volume = privateAudio ? preferences.PrivateAudioVolume : preferences.ModAudioVolume;
        ambientPlayer.IsMuted = privateAudio ? preferences.PrivateAudioMuted : preferences.ModAudioMuted;
        if (ShouldPlayAmbient())
        {
            // The playing flag keeps repeated refreshes from restarting a track that is already
            // playing.
            if (!ambientPlaying)
            {
                ambientPlaying = true;
                ambientPlayer.Play();
            }
        }
        else
        {
            StopAmbient();
        }
    }

    private void StopAmbient()
    {
        if (ambientPlaying)
        {
            ambientPlayer?.Stop();
            ambientPlaying = false;
        }
    }

    private void DisposeModsAudio()
    {
        StopAmbient();
        ambientPlayer?.Close();
        ambientPlayer = null;
        modsAudioReady = false;
    }

    // A present override controls visibility. Missing storage inherits
    // the persisted shortcut's default.
    private bool FolderInSidebar(HomeShortcutFolder folder)
        => (DraftPreferences.Customization ?? new()).FolderInSidebar(folder.Id, folder.ShowInSidebar);

    private object MusicWidgetMinimum()
    {
        var clientBounds = MediaWindowGeometry.ClientBounds(this);
        var dpi = VisualTreeHelper.GetDpi(this);
        // The result is the widget's 260-unit minimum as a fraction of the client size. With a DPI
        // scale of 1.5 and a width of 1300, 260*1.5/1300 gives 0.3. Math.Max avoids dividing by
        // zero for an empty client area.
        return new
        {
            width = 260 * dpi.DpiScaleX / Math.Max(1, clientBounds.Width),
            height = 260 * dpi.DpiScaleY / Math.Max(1, clientBounds.Height),
        };
    }

    private object MusicWidgetViewport()
    {
        // Until the editor browser is loaded and sized, the viewport is the whole client area.
        if (modsEditTab?.Browser is not { } browser || !browser.IsLoaded
            || browser.ActualWidth <= 0 || browser.ActualHeight <= 0)
        {
            return new
            {
                x = 0.0,
                y = 0.0,
                width = 1.0,
                height = 1.0,
            };
        }
        var window = MediaWindowGeometry.ClientBounds(this);
        var origin = browser.PointToScreen(default);
        var end = browser.PointToScreen(new(browser.ActualWidth, browser.ActualHeight));
        if (window.Width <= 0 || window.Height <= 0)
        {
            return new { x = 0.0, y = 0.0, width = 1.0, height = 1.0 };
        }
        // Screen corners become client fractions: with a client X of 100 and width 1000, and
        // browser edges at 300 and 1100, this gives x 0.2 and width 0.8.
        return new
        {
            x = (origin.X - window.X) / window.Width,
            y = (origin.Y - window.Y) / window.Height,
            width = (end.X - origin.X) / window.Width,
            height = (end.Y - origin.Y) / window.Height,
        };
    }

    private void ReturnSidebarFolderToHomepage(string folderId, Point screenPoint)
    {
        // A drop is forwarded only for a valid, idle, unsaved editor session whose tab is active.
        if (modsEditTab is not { } tab || modsEditToken is not { } token
            || modsEditDocument is not { } epoch || !ValidModsEditor(tab, tab.Browser, epoch, token)
            || modsEditBusy || modsEdit.IsSaving || !ReferenceEquals(activeTab, tab))
        {
            return;
        }
        var browser = tab.Browser;
        var local = browser.PointFromScreen(screenPoint);
        // Points outside the browser are ignored; a point at 400,300 in an 800x600 browser is sent
        // as x 0.5 and y 0.5.
        if (local.X < 0 || local.Y < 0
            || local.X > browser.ActualWidth || local.Y > browser.ActualHeight)
        {
            return;
        }
        var arguments = JsonSerializer.Serialize(new
        {
            id = folderId,
            token,
            documentId = epoch,
            x = local.X / browser.ActualWidth,
            y = local.Y / browser.ActualHeight,
        }, ModsJson);
        void ExecuteScript(string script) => ExecuteDashboardScript(tab, script, epoch);

        ExecuteScript($"window.lorrolixModsEditor?.returnFolder({arguments});");
    }

    private ShortcutAppearance SidebarFolderAppearance(HomeShortcutFolder folder)
    {
        var visual = DraftPreferences.Customization?.Shortcuts.FirstOrDefault(item => item.Id == folder.Id);
        // A stored visual whose kind is not "inherit" replaces the folder's kind and asset. Focal
        // point and zoom override one value at a time, and only where the visual sets them.
        var appearance = visual is { Kind: not "inherit" }
            ? new ShortcutAppearance { Kind = visual.Kind, AssetId = visual.AssetId }
            : folder.Appearance;
        return visual is null ? appearance : appearance with
        {
            FocalX = visual.FocalX ?? appearance.FocalX,
            FocalY = visual.FocalY ?? appearance.FocalY,
            Zoom = visual.Zoom ?? appearance.Zoom,
        };
    }

    /// <summary>
    /// During an edit session, the unsaved draft is used; otherwise the saved settings are.
    /// </summary>
    private BrowserPreferences DraftPreferences => modsEdit?.Draft ?? settings.Current;

    private void InitializeModsEditorGeometry()
    {
        // Both the window and the vertical sidebar report size changes, since either one moves the
        // editor geometry.
        SizeChanged += OnModsEditorGeometryChanged;
        VerticalSidebar.SizeChanged += OnModsEditorGeometryChanged;
    }
    private void OpenLiveModsEditor()
    {
        if (closed || clearingBrowsingData)
        {
            return;
        }
        // A private window must never expose or edit the normal profile.
        if (IsPrivateWindow)
        {
            LorrolixMessageBox.Show(this,
                "Open Lorrolix Mods in a normal window to edit your profile's canvas and private soundtrack.",
                "Lorrolix Mods");
            return;
        }
        if (modsEditTab is not null)
        {
            // A second invocation only focuses the existing editor tab.
            modsExitBypass = true;
            try { SelectTab(modsEditTab); }
            finally { modsExitBypass = false; }
            return;
        }
        CloseAllPopups();
        // A local start page is the expected Mods Manager destination. Reuse
        // the first normal unburning page before creating another tab.
        var target = tabs.FirstOrDefault(t => !t.IsPrivate && !t.IsBurning && IsNormalStartPage(t.Address));
        // AddTab may return null, and then no session starts.
        target ??= AddTab(startAddress, select: true);
        if (target is null)
        {
            return;
        }
        // The tab is selected before it becomes the editor tab; the token and lifetime are created
        // before the editor is published.
        SelectTab(target);
        modsEditTab = target;
        // Random guard for editor messages and API commands; unauthorized
        // pages cannot forge or receive this capability.
        modsEditToken = Guid.NewGuid().ToString("N");
        modsEditLifetime = new();
        PublishModsEditor();
    }

    private BrowserPreferences ModsBaseline(HomeShortcutDocument shortcuts)
    {
        // The baseline copies current settings with the appearance rebuilt from them.
        // Customization keeps only the ids of existing links and folders; when none is saved, a
        // new one starts with the current tile shape.
        var baseline = settings.Current with { Appearance = AppearanceOptions.From(settings.Current) };
        baseline = baseline with { Customization = (settings.Current.Customization ?? new()
        {
            DefaultShape = AppearanceOptions.From(settings.Current).TileShape,
        }).ForExistingShortcuts(shortcuts.Links.Select(l => l.Id)
            .Concat(shortcuts.Folders.Select(folder => folder.Id))) };
        return baseline;
    }
}
