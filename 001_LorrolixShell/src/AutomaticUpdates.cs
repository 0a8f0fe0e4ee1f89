/*
 * Checks signed update manifests and downloaded installers, runs update checks, downloads and
 * restart preparation one at a time, and shows a window where the user picks the update channel
 * and automatic checking. The window forwards button clicks and preference edits to the
 * coordinator. The coordinator drives the backend's check, download, prepare and restart calls and
 * publishes each step through State, Message and the Changed event. The window redraws from those
 * values on every change. One semaphore in the coordinator keeps checks, restarts and gated
 * preference saves from overlapping.
 */
using System.Buffers;
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace Lorrolix.Shell;

internal static class AutomaticUpdateSecurity
{
    /// <summary>
    /// 2^31 bytes, i.e. 2 GiB; the largest installer length a manifest may declare.
    /// </summary>
    internal const long MaximumPackageBytes = 2_147_483_648;
    /// <summary>
    /// Outer JSON wrapper: Payload is base64 of the signed manifest bytes and Signature is base64
    /// of the RSA signature over exactly those bytes.
    /// </summary>
    private sealed record Envelope(string Payload, string Signature);

    internal static AutomaticUpdateManifest ReadManifest(byte[] bytes, string publicKey,
        Uri endpoint, string channel, Version current)
    {
        // Capped at 64 KiB before any parsing, so an oversized response is rejected without being
        // deserialized.
        if (bytes.Length > 64 * 1024) throw new InvalidDataException("Update manifest exceeds its limit.");
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(bytes) ??
                throw new InvalidDataException("Empty update manifest.");
            // The signature is checked over these raw decoded bytes before the manifest JSON is
            // parsed, so nothing unsigned is ever interpreted.
            var payload = Convert.FromBase64String(envelope.Payload);
            using var key = RSA.Create();
            key.ImportFromPem(publicKey);
            // Keys under 3072 bits fail even when the signature would verify; verification uses
            // SHA-256 with PSS padding.
            if (key.KeySize < 3072 || !key.VerifyData(payload,
                    Convert.FromBase64String(envelope.Signature),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                throw new CryptographicException("The update publisher signature is invalid.");
            var manifest = JsonSerializer.Deserialize<AutomaticUpdateManifest>(payload) ??
                throw new InvalidDataException("Empty signed update manifest.");
            RequireHttps(endpoint);
            if (manifest.Schema != 1 || manifest.Channel != channel ||
                channel is not ("stable" or "preview" or "early") || manifest.Version is null ||
                manifest.Version.Split('.').Length != 3 ||
                !Version.TryParse(manifest.Version, out var version) || version < current ||
                version.Revision > 0 || manifest.ExpiresUtc <= DateTimeOffset.UtcNow ||
                manifest.ExpiresUtc > DateTimeOffset.UtcNow.AddDays(14) ||
                manifest.ByteLength is < 1 or > MaximumPackageBytes ||
                manifest.Sha256 is null || manifest.Sha256.Length != 64 ||
                !manifest.Sha256.All(Uri.IsHexDigit) ||
                !Uri.TryCreate(manifest.Url, UriKind.Absolute, out var package))
                throw new InvalidDataException("The signed release is expired, incompatible, or outside its bounds.");
            RequireHttps(package);
            // Scheme, host and port must match the configured endpoint, and the path must end in
            // .exe in any letter case.
            if (package.GetLeftPart(UriPartial.Authority) != endpoint.GetLeftPart(UriPartial.Authority) ||
                !package.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The update installer must belong to the configured HTTPS origin.");
            return manifest;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or NullReferenceException)
        {
            throw new InvalidDataException("Malformed signed update manifest.", ex);
        }
    }

    internal static void RequireHttps(Uri uri)
    {
        // IsAbsoluteUri is tested first because reading Scheme on a relative Uri throws; loopback
        // hosts, embedded credentials, fragments and addresses over 2048 characters are refused.
        if (!uri.IsAbsoluteUri || uri.Scheme != "https" || uri.IsLoopback ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) ||
            uri.AbsoluteUri.Length > 2048)
            throw new InvalidDataException("Updates require a configured HTTPS address.");
    }

    internal static async Task VerifyHashAsync(string path, AutomaticUpdateManifest manifest, CancellationToken cancellation)
    {
        // FileShare.Read blocks other writers while the file is measured and hashed.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A cheap length check runs first, so a file of the wrong size is never hashed.
        if (stream.Length != manifest.ByteLength) throw new CryptographicException("Update installer length mismatch.");
        var digest = await SHA256.HashDataAsync(stream, cancellation).ConfigureAwait(false);
        // The manifest hash was already limited to 64 hex digits, so it decodes to the same 32
        // bytes a SHA-256 digest has.
        if (!CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(manifest.Sha256)))
            throw new CryptographicException("Update installer was changed or corrupted.");
    }
}

internal sealed class AutomaticUpdateCoordinator
{
    private IAutomaticUpdateBackend backend;
    /// <summary>
    /// Allows one operation at a time: CheckAsync and RestartAsync try it with a zero timeout and
    /// quietly return when busy.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly object automaticCheckGate = new();
    /// <summary>
    /// The linked token source of the running automatic check, if any, so a preference change can
    /// cancel it; read and written only under automaticCheckGate.
    /// </summary>
    private CancellationTokenSource? pendingAutomaticCheck;

    public AutomaticUpdateCoordinator(IAutomaticUpdateBackend backend)
    {
        this.backend = backend;
        State = backend.Configured ? AutomaticUpdateState.Idle : AutomaticUpdateState.Unconfigured;
        Message = backend.Configured
            ? "Ready to check for updates."
            : "Automatic updates are not configured for this development build. No online check or download has been performed.";
    }
    internal AutomaticUpdateState State { get; private set; }
    internal string Message { get; private set; }
    internal event Action? Changed;

    /// <summary>
    /// Changed fires on whatever thread calls Set, often a thread-pool continuation, so subscribers
    /// must marshal to their own thread.
    /// </summary>
    private void Set(AutomaticUpdateState state, string message)
    {
        State = state; Message = message; Changed?.Invoke();
    }

    internal async Task ChangePreferencesAsync(Action persist, bool checkForUpdates,
        bool automaticEnabled)
    {
        // Turning automatic checks off, or asking for a fresh check, cancels a running automatic
        // check first, which also makes it release the gate sooner.
        if (!automaticEnabled || checkForUpdates)
        {
            lock (automaticCheckGate) pendingAutomaticCheck?.Cancel();
        }
        if (checkForUpdates)
        {
            // When a check follows, persisting waits for the gate so it cannot overlap a running
            // download. The gate is released before CheckAsync, so if another operation takes it
            // in between, the requested check is skipped.
            await gate.WaitAsync().ConfigureAwait(false);
            try { persist(); }
            finally { gate.Release(); }
        }
        else
        {
            persist();
        }
        Changed?.Invoke();
        if (checkForUpdates) await CheckAsync().ConfigureAwait(false);
    }

    internal async Task CheckAsync(CancellationToken cancellation = default, bool automatic = false)
    {
        // A zero-timeout wait: a second caller returns at once and State and Message stay as they
        // are.
        if (!await gate.WaitAsync(0).ConfigureAwait(false)) return;
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Only automatic checks are registered, so ChangePreferencesAsync can cancel those but
        // never a manual check.
        if (automatic) lock (automaticCheckGate) pendingAutomaticCheck = operation;
        cancellation = operation.Token;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            if (!backend.Configured)
            {
                Set(AutomaticUpdateState.Unconfigured, "Automatic updates are not configured. No online check or download has been performed.");
                return;
            }
            // The normal sequence is Checking, then Current when nothing newer exists, or
            // Downloading then Ready.
            Set(AutomaticUpdateState.Checking, "Checking the selected update channel…");
            if (!await backend.CheckAsync(cancellation).ConfigureAwait(false))
            {
                Set(AutomaticUpdateState.Current, "No newer release is published on this channel.");
                return;
            }
            Set(AutomaticUpdateState.Downloading, "Downloading and verifying the update in the background. Keep browsing.");
            await backend.DownloadAsync(cancellation).ConfigureAwait(false);
            Set(AutomaticUpdateState.Ready, "Verified update ready. Save your work, then choose Restart to update.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the caller's token or from a preference change both end here.
            Set(AutomaticUpdateState.Cancelled, "Update cancelled. Your installed browser is unchanged. You can retry.");
        }
        catch (Exception ex)
        {
            Set(AutomaticUpdateState.Failed, "Update failed safely. Your installed browser is unchanged. " + ex.Message);
        }
        finally
        {
            // Clears the slot only if it still holds this operation's source, and does so before
            // the gate is released.
            lock (automaticCheckGate) if (ReferenceEquals(pendingAutomaticCheck, operation)) pendingAutomaticCheck = null;
            gate.Release();
        }
    }

    internal async Task RestartAsync(CancellationToken cancellation = default)
    {
        if (!await gate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // Without a verified download this returns without changing State or Message.
            if (State != AutomaticUpdateState.Ready) return;
            await backend.PrepareRestartAsync(cancellation).ConfigureAwait(false);
            backend.Restart();
            // Restarting is reported only after both the prepare and restart calls return without
            // throwing.
            Set(AutomaticUpdateState.Restarting, "Update helper started. Close Lorrolix when your work is saved; it will update and reopen this profile.");
        }
        catch (OperationCanceledException)
        {
            Set(AutomaticUpdateState.Cancelled, "Restart cancelled. Lorrolix remains open.");
        }
        catch (Exception ex)
        {
            Set(AutomaticUpdateState.Failed, "Could not prepare the update. Lorrolix remains open. " + ex.Message);
        }
        finally { gate.Release(); }
    }
}

internal sealed class AutomaticUpdatesWindow : EverydayToolWindow
{
    private readonly AutomaticUpdateBackend backend;
    private readonly AutomaticUpdateCoordinator coordinator;
    private readonly CancellationToken cancellation;
    private readonly TextBlock status;
    private readonly Button check;
    private readonly Button restart;
    private readonly ComboBox channel;
    private readonly CheckBox automatic;
    /// <summary>
    /// True while Refresh writes the controls, so the change handlers do not treat those writes as
    /// user edits.
    /// </summary>
    private bool refreshingPreferences;

    internal AutomaticUpdatesWindow(Window owner, AutomaticUpdateBackend backend,
        AutomaticUpdateCoordinator coordinator, CancellationToken cancellation)
        : base(owner, "Browser updates", 640, 560)
    {
        this.backend = backend; this.coordinator = coordinator; this.cancellation = cancellation;
        var panel = new StackPanel { Orientation = Orientation.Vertical };
        Body.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = panel });
        panel.Children.Add(Label("Browser updates", true));
        panel.Children.Add(Label("Background downloads. You choose when to restart. Your profiles stay outside the installer payload.", false));
        // Index 1 means "preview"; any other stored channel shows as Stable.
        channel = Named(new ComboBox { ItemsSource = new[] { "Stable", "Preview" }, SelectedIndex = backend.Preferences.Channel == "preview" ? 1 : 0,
            Margin = new Thickness(0, 8, 0, 10), MinHeight = 34 }, "UpdateChannel");
        channel.Style = BrowserToolsTheme.ComboStyle;
        AutomationProperties.SetName(channel, "Update channel");
        panel.Children.Add(Label("Update channel", false));
        panel.Children.Add(channel);
        panel.Children.Add(Label("Preview can include unfinished features. Switching back to Stable waits for a newer stable version and never downgrades your profile.", false));
        automatic = Named(new CheckBox { Content = "Check automatically and download in the background",
            IsChecked = backend.Preferences.Automatic, Margin = new Thickness(0, 8, 0, 16) }, "AutomaticUpdateChecks");
        panel.Children.Add(automatic);
        status = Named(Label(coordinator.Message, false), "AutomaticUpdateStatus");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        panel.Children.Add(status);
        check = Named(ActionButton("Check for updates", () => RunCheck()), "CheckAutomaticUpdates");
        restart = Named(ActionButton("Restart to update…", () => PrepareRestart()), "RestartAutomaticUpdate");
        restart.Margin = check.Margin = new Thickness(0, 0, 8, 8);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 8), Children = { check, restart } };
        panel.Children.Add(actions);
        panel.Children.Add(Label("Restart prepares the verified installer. After saving your work, close Lorrolix normally; the helper updates and reopens this profile. Other open profiles must also be closed. No browser process is forced to quit.", false));
        try
        {
            // A leftover result file under 4096 bytes is shown as text; read errors are ignored
            // and the window still opens.
            var result = Path.Combine(AppEdition.UpdatesDirectory, "last-result.txt");
            if (File.Exists(result) && new FileInfo(result).Length < 4096)
                panel.Children.Add(Label(File.ReadAllText(result), false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // A channel change saves and then starts a check; the checkbox only saves.
        channel.SelectionChanged += (_, _) => SavePreferences(true);
        automatic.Checked += (_, _) => SavePreferences(false);
        automatic.Unchecked += (_, _) => SavePreferences(false);
        coordinator.Changed += Refresh;
        // Unsubscribes on close so the long-lived coordinator stops calling into a closed window.
        Closed += (_, _) => coordinator.Changed -= Refresh;
        Refresh();
    }

    /// <summary>
    /// Exceptions from the save callback surface here because it runs inside
    /// ChangePreferencesAsync; an unchecked box passes false, which cancels a running automatic
    /// check.
    /// </summary>
    private async void SavePreferences(bool checkForUpdates)
    {
        if (refreshingPreferences) return;
        try
        {
            await coordinator.ChangePreferencesAsync(() => backend.SavePreferences(
                channel.SelectedIndex == 1 ? "preview" : "stable", automatic.IsChecked == true),
                checkForUpdates, automatic.IsChecked == true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { status.Text = "Could not save update preferences. " + ex.Message; }
    }

    private async void RunCheck()
    {
        // If a check or restart already holds the gate, this click does nothing.
        await coordinator.CheckAsync(cancellation);
    }

    private async void PrepareRestart()
    {
        if (LorrolixMessageBox.Show(this,
            "Save your work first. The update helper will wait for you to close Lorrolix normally, then install and reopen this profile. Close other Lorrolix profiles too. Prepare the update now?",
            "Restart to update", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            return;
        await coordinator.RestartAsync(cancellation);
    }

    private void Refresh()
    {
        // Coordinator events can arrive off the UI thread because of ConfigureAwait(false), so the
        // call is reposted to the dispatcher.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(Refresh); return; }
        refreshingPreferences = true;
        try
        {
            channel.SelectedIndex = backend.Preferences.Channel == "preview" ? 1 : 0;
            automatic.IsChecked = backend.Preferences.Automatic;
        }
        finally { refreshingPreferences = false; }
        status.Text = coordinator.Message;
        // While busy, Check and the channel list are disabled, but the automatic checkbox stays
        // usable except while Restarting, so background checks can be turned off during a
        // download.
        var busy = coordinator.State is AutomaticUpdateState.Checking or AutomaticUpdateState.Downloading or AutomaticUpdateState.Restarting;
        check.IsEnabled = channel.IsEnabled = !busy;
        automatic.IsEnabled = coordinator.State != AutomaticUpdateState.Restarting;
        restart.IsEnabled = coordinator.State == AutomaticUpdateState.Ready;
    }
}
