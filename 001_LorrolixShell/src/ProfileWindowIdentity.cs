using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Lorrolix.WindowsIntegration;

namespace Lorrolix.Shell;

/// <summary>
/// A named profile's windows carry that profile into the taskbar: pinning one, or relaunching it
/// from its button, opens the same profile instead of the default one.
/// </summary>
internal static class ProfileWindowIdentity
{
    internal static void Configure(MainWindow window)
    {
        var executable = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Lorrolix.exe");
        try
        {
            ShortcutIdentity.SetWindowRelaunch(new WindowInteropHelper(window).Handle,
                "\"" + executable + "\" " + ProfilePaths.LaunchArgument,
                AppEdition.DisplayName + " · " + ProfilePaths.CurrentDisplayName);
        }
        catch (Exception error) when (error is COMException or ArgumentException)
        {
            CrashLog.Write("Profile window identity unavailable", error);
        }
    }
}
