using System.Runtime.InteropServices;
using System.Text;

namespace Lorrolix.Shell;

/// <summary>
/// Chromium's own top-level windows in this process, such as detached developer tools and
/// popups: every browser hosted in a Lorrolix window is a child window and is not touched.
/// </summary>
internal static class AuxiliaryChromiumWindows
{
    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Asks each such window to close and waits, at most three seconds, until none is left. The
    /// windows live on Chromium's thread, so the wait never needs the caller's dispatcher.
    /// </summary>
    internal static async Task CloseAsync()
    {
        var windows = Find();
        foreach (var window in windows) PostMessage(window, 0x0010 /* WM_CLOSE */, 0, 0);
        for (var waited = 0; windows.Count > 0 && waited < 3000; waited += 50)
        {
            await Task.Delay(50).ConfigureAwait(false);
            windows = Find();
        }
    }

    private static List<nint> Find()
    {
        var found = new List<nint>();
        var name = new StringBuilder(64);
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var process);
            name.Clear();
            if (process == Environment.ProcessId && GetClassName(window, name, name.Capacity) > 0 &&
                name.ToString().StartsWith("Chrome_WidgetWin_", StringComparison.Ordinal))
                found.Add(window);
            return true;
        }, 0);
        return found;
    }
}
