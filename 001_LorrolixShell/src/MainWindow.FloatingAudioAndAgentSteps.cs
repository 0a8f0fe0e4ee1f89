using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    // ----- Floating media -----

    /// <summary>
    /// Opens the now-playing window for the audio of tab. An automatic open comes from playback
    /// detection; closing that window leaves the tab alone until it plays something new.
    /// </summary>
    private async void OpenFloatingAudio(BrowserTab tab, bool automatic)
    {
        if (openingFloatingMedia || !CanOpenFloatingMedia(tab) || !MusicSourceSharesCurrentScope(tab)) return;
        if (ReferenceEquals(floatingMediaTab, tab) && floatingAudioWindow is { } open)
        {
            if (!automatic) open.Activate();
            return;
        }
        CloseFloatingAudioPlayer();
        openingFloatingMedia = true;
        var browser = tab.Browser;
        var navigation = (browser as TabWebBrowser)?.NativeNavigationVersion ?? 0;
        var lease = Guid.NewGuid().ToString("N");
        try
        {
            var attach = await MediaRuntimeAsync(browser, MusicPlaybackScripts.Attach(lease, MusicPlaybackPolicy.ProviderForAddress(tab.Address), true), !automatic);
            bool current = CanOpenFloatingMedia(tab) && ReferenceEquals(tab.Browser, browser)
                && (browser as TabWebBrowser)?.NativeNavigationVersion == navigation && floatingMediaTab is null;
            var refused = attach.TryGetProperty("error", out var blocked) ? blocked.GetString() ?? "" : null;
            if (!current || refused is not null)
            {
                await RetireMediaSourceAsync(tab, browser, lease);
                if (current && !automatic) ShowPlayerNotice("Nothing to play here", refused!);
                return;
            }
            floatingMediaTab = tab;
            floatingMediaBrowser = browser;
            floatingMediaLease = lease;
            floatingMediaNavigation = navigation;
            floatingMediaAutomatic = automatic;
            var window = new FloatingAudioWindow(this, ApplyFloatingMediaAction, () => { if (tabs.Contains(tab)) SelectTab(tab); }, tab.IsPrivate, automatic);
            floatingAudioWindow = window;
            window.SetMotion(AppearanceOptions.From(AppearancePreferences).Playback != "still");
            window.LayoutEdited += () => OnMusicWidgetLayoutChanged(CaptureMusicWidgetLayout());
            window.Loaded += (_, _) => ApplyMusicWidgetLayout();
            window.Closed += (_, _) =>
            {
                // Closed by the person rather than replaced: the tab is left alone until it plays
                // on another page.
                if (!ReferenceEquals(floatingAudioWindow, window)) return;
                dismissedMusicSource = tab;
                dismissedMusicNavigation = navigation;
                CloseFloatingAudioPlayer();
            };
            floatingMediaTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            floatingMediaTimer.Tick += PollFloatingMedia;
            floatingMediaTimer.Start();
            UpdateFloatingSourceFlag(tab);
            window.Show();
            PollFloatingMedia(this, EventArgs.Empty);
        }
        catch (Exception error) when (error is InvalidOperationException or KeyNotFoundException or TimeoutException or JsonException)
        {
            await RetireMediaSourceAsync(tab, browser, lease);
            if (!automatic) ShowPlayerNotice("The player couldn't open", error.Message);
        }
        finally
        {
            openingFloatingMedia = false;
            RefreshMusicWatchVisibility();
        }
    }

    /// <summary>A floating video open is still wanted while its tab shows the same page and no player was closed since.</summary>
    private bool StillUsesTab(BrowserTab tab, ChromiumWebBrowser browser, long navigation, int revision) =>
        !closed && revision == floatingVideoRevision && CanOpenFloatingMedia(tab) && MusicSourceSharesCurrentScope(tab)
        && ReferenceEquals(tab.Browser, browser) && ((browser as TabWebBrowser)?.NativeNavigationVersion ?? 0) == navigation;

    /// <summary>A control pressed in the floating video window runs in the video's own page.</summary>
    private Task RunManualFloatingAudioAsync(FloatingVideoSource source, MusicPlaybackAction action, double? volume)
    {
        ControlFloatingVideo(source, action, volume);
        return Task.CompletedTask;
    }

    /// <summary>The right-click menu of the floating video: back to its tab, or close it.</summary>
    private Task ShowFloatingVideoPosterMenuAsync(BrowserTab tab, ChromiumWebBrowser browser, long navigation, int revision)
    {
        if (!StillUsesTab(tab, browser, navigation, revision)
            || floatingVideos.Values.FirstOrDefault(source => ReferenceEquals(source.Tab, tab) && !source.Retired) is not { } source)
            return Task.CompletedTask;
        var menu = new ContextMenu { PlacementTarget = source.Window, Placement = PlacementMode.MousePoint };
        var back = new MenuItem { Header = "Show the video's tab" };
        back.Click += (_, _) => { if (tabs.Contains(tab)) { Activate(); SelectTab(tab); } };
        var close = new MenuItem { Header = "Close the player" };
        close.Click += (_, _) => CloseFloatingVideo(source);
        menu.Items.Add(back);
        menu.Items.Add(close);
        menu.IsOpen = true;
        return Task.CompletedTask;
    }

    // ----- The AI Hunting agent's steps -----

    /// <summary>A tab the agent opens for itself, in the background; a followed link keeps the trail it came from.</summary>
    private BrowserTab? OpenManagedTab(string address, bool link = false) =>
        AddTab(address, select: false, trailOpener: link && activeTab is { } opener ? ObservedTrailNode(opener) : null);

    /// <summary>Waits up to ten seconds for the tab's page to load; true when it did.</summary>
    private async Task<bool> WaitForPageAsync(BrowserTab tab, CancellationToken token)
    {
        for (var wait = 0; wait < 40; wait++)
        {
            if (!tabs.Contains(tab)) return false;
            if (tab.InitializationComplete && !tab.IsLoading) return true;
            await Task.Delay(250, token);
        }
        return false;
    }

    /// <summary>Waits for a page the agent opened; while it is still loading, the person decides whether to keep waiting.</summary>
    private async Task WaitOrAskAsync(BrowserTab tab, HuntingView view, BrowserTab? opened, string label, CancellationToken token)
    {
        if (opened is null) return;
        while (!await WaitForPageAsync(opened, token) && tabs.Contains(opened))
            if (!await AskHuntingConfirmationAsync(tab, view, "“" + label + "” is still loading. Keep waiting?", token)) return;
    }

    /// <summary>Searches with the person's own search engine in the tab.</summary>
    private void VisitSearch(BrowserTab tab, string text) =>
        Navigate(tab, settings.Current.SearchEndpoint.Replace("{query}", Uri.EscapeDataString(text), StringComparison.Ordinal));

    /// <summary>Stops the video the agent plays.</summary>
    private void StopYoutube()
    {
        youtubeCancel?.Cancel();
        youtubeCancel?.Dispose();
        youtubeCancel = null;
    }

    /// <summary>The agent's player changed what it plays; the Hunting pages show it.</summary>
    private void NotifyYoutubeChanged() => QueueUi(RefreshHuntingViews);

    // ----- Watches -----

    /// <summary>Reads the watch script's JSON answer; null when it answered nothing usable.</summary>
    private static WatchObservation? ObserveWatch(JavascriptResponse response)
    {
        if (!response.Success || response.Result is not string json) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            return new WatchObservation(root.TryGetProperty("login", out var login) && login.ValueKind == JsonValueKind.True,
                root.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String ? text.GetString()! : null!);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>One line of an earlier accepted text, at most 80 characters.</summary>
    private static string WatchPreview(string text)
    {
        var line = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return line.Length <= 80 ? line : line[..79] + "…";
    }

    /// <summary>
    /// Removes a confirmed watch while keeping it for ten seconds, in which Undo brings it back; a
    /// removal still pending is settled first. Returns the watch now waiting for undo.
    /// </summary>
    private async Task<WatchRecord?> RemoveWatchAfterConfirmationAsync(StudyToolWindow view, WatchRecord[] records, ListBox list,
        DispatcherTimer undoTimer, Button undoRemove, WatchRecord? removed, Action<bool> finishRemove, WatchRecord? candidate, bool confirmed)
    {
        if (!confirmed || candidate is null || !records.Contains(candidate)) return removed;
        if (removed is not null) finishRemove(false);
        var taken = await Task.Run(() => services.Watches.RemoveRetained(candidate.Id));
        if (taken is null || view.Retired) return null;
        list.SelectedIndex = -1;
        undoRemove.Visibility = Visibility.Visible;
        undoTimer.Stop();
        undoTimer.Start();
        view.Status.Text = "Removed “" + taken.Name + "”. Undo is available for ten seconds.";
        return taken;
    }

    // ----- Saving -----

    /// <summary>
    /// Asks where to save, writes through a temporary file beside the target and shows the result
    /// in the tool's status line. True once the file is in place. With always, a cancelled dialog
    /// is reported too; authorization is asked again right before the file is moved. Abandoning the
    /// tool's interaction (closing its exclusive window, or the tool) abandons the save.
    /// </summary>
    private async Task<bool> PresentSaveStatus(StudyToolWindow view, string title, string fileName, string filter, Action<Stream> write,
        bool always = false, Func<bool>? authorization = null)
    {
        var abandoned = view.InteractionToken.Token;
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = title, FileName = fileName, Filter = filter, OverwritePrompt = true, AddExtension = true };
        if (dialog.ShowDialog(view) != true)
        {
            if (always && !view.Retired) view.Status.Text = "Nothing was saved.";
            return false;
        }
        var destination = Path.GetFullPath(dialog.FileName);
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".lorrolix-save-{Guid.NewGuid():N}.tmp");
        try
        {
            await Task.Run(() =>
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    write(stream);
                    stream.Flush(flushToDisk: true);
                }
                if (authorization is not null && !authorization()) throw new OperationCanceledException("The export is no longer allowed.");
                abandoned.ThrowIfCancellationRequested();
                File.Move(temporary, destination, overwrite: true);
            }, abandoned);
            if (!view.Retired) view.Status.Text = "Saved " + destination;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException or InvalidOperationException)
        {
            if (!view.Retired) view.Status.Text = "Not saved. " + error.Message;
            return false;
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { }
        }
    }
}
