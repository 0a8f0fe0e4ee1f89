using System.Runtime.InteropServices;
using System.Windows;

namespace Lorrolix.Shell;

/// <summary>
/// Watches the pointer and keyboard for the whole of a tab drag, including the modal title-bar
/// drag Windows runs when a window follows the pointer: where the primary button was let go (in
/// screen pixels), and whether Escape cancelled the drag. Create and dispose it on the UI thread,
/// which must keep pumping messages for the hooks to be called.
/// </summary>
internal sealed class TabDragInput : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookData { public LayoutPoint Point; public uint Data, Flags, Time; public nint Extra; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookData { public uint Key, Scan, Flags, Time; public nint Extra; }

    private delegate nint HookProcedure(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int kind, HookProcedure procedure, nint module, uint thread);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string? name);

    private const int MouseLowLevel = 14, KeyboardLowLevel = 13;
    private const int LeftButtonUp = 0x0202, RightButtonUp = 0x0205, KeyDown = 0x0100, SystemKeyDown = 0x0104;
    private const uint Escape = 0x1B;

    // The delegates are kept in fields so the collector cannot free them while Windows calls them.
    private readonly HookProcedure mouseProcedure;
    private readonly HookProcedure keyboardProcedure;
    private nint mouseHook;
    private nint keyboardHook;

    internal TabDragInput()
    {
        mouseProcedure = OnMouse;
        keyboardProcedure = OnKeyboard;
        var module = GetModuleHandle(null);
        mouseHook = SetWindowsHookEx(MouseLowLevel, mouseProcedure, module, 0);
        keyboardHook = SetWindowsHookEx(KeyboardLowLevel, keyboardProcedure, module, 0);
    }

    internal bool IsCancelled { get; private set; }
    /// <summary>Where the primary button was let go; null while it is still held.</summary>
    internal Point? ReleasedAt { get; private set; }
    /// <summary>Only a drag that ended with a release, not with Escape, may join another window.</summary>
    internal bool CanMerge => ReleasedAt is not null && !IsCancelled;

    private nint OnMouse(int code, nint message, nint data)
    {
        // The primary button is the right one when the buttons are swapped.
        var release = GetSystemMetrics(23 /* SM_SWAPBUTTON */) != 0 ? RightButtonUp : LeftButtonUp;
        if (code >= 0 && (int)message == release && ReleasedAt is null)
        {
            var point = Marshal.PtrToStructure<MouseHookData>(data).Point;
            ReleasedAt = new Point(point.X, point.Y);
        }
        return CallNextHookEx(mouseHook, code, message, data);
    }

    private nint OnKeyboard(int code, nint message, nint data)
    {
        // A release already recorded ends the drag, so a later Escape no longer cancels it.
        if (code >= 0 && (int)message is KeyDown or SystemKeyDown && ReleasedAt is null
            && Marshal.PtrToStructure<KeyboardHookData>(data).Key == Escape)
            IsCancelled = true;
        return CallNextHookEx(keyboardHook, code, message, data);
    }

    public void Dispose()
    {
        if (mouseHook != 0) UnhookWindowsHookEx(mouseHook);
        if (keyboardHook != 0) UnhookWindowsHookEx(keyboardHook);
        mouseHook = keyboardHook = 0;
    }
}
