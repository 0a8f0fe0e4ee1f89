using System.Diagnostics;
using System.IO;

namespace Lorrolix.Shell;

/// <summary>
/// The Updates menu: check now, open the NorraRia updater, restart into a verified update. The
/// update backend is made on first use.
/// </summary>
internal sealed class BrowserUpdates
{
    private readonly Lazy<AutomaticUpdateCoordinator> coordinator = new(() => new(new AutomaticUpdateBackend(
        AutomaticUpdateDeployment.Configuration, typeof(BrowserUpdates).Assembly.GetName().Version ?? new Version(4, 0, 0),
        AppContext.BaseDirectory, ProfilePaths.LaunchArgument)));

    internal void CheckNow() => _ = coordinator.Value.CheckAsync();

    /// <summary>Does nothing until a verified update is ready.</summary>
    internal void RestartToInstall() => _ = coordinator.Value.RestartAsync();

    /// <summary>Starts NorraRia beside the browser; an install without it has nothing to open.</summary>
    internal void OpenSettings()
    {
        var updater = Path.Combine(AppContext.BaseDirectory, "NorraRia.exe");
        if (!File.Exists(updater) || !File.Exists(Path.Combine(AppContext.BaseDirectory, "install-state.ini")))
        {
            CrashLog.Write("NorraRia is not installed beside this browser");
            return;
        }
        try { using var _ = Process.Start(new ProcessStartInfo(updater) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory }); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            CrashLog.Write("NorraRia could not be started", exception);
        }
    }
}
