using System.Runtime.InteropServices;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>A native RECT in screen pixels, as GetWindowRect fills it for the cover check.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CoverRect { public int Left, Top, Right, Bottom; }

    /// <summary>GWL_EXSTYLE, the extended window styles.</summary>
    private const int GwlExStyle = -20;
    /// <summary>DWMWA_CLOAKED: non-zero while DWM keeps the window from being drawn.</summary>
    private const int DwmwaCloaked = 14;

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out CoverRect bounds);
    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll")]
    private static extern bool IsChild(nint parent, nint window);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out LayoutPoint point);
    /// <summary>GetAsyncKeyState: the 0x8000 bit is set while the key or mouse button is held.</summary>
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short ToolKeyState(int key);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")]
    private static extern bool SetRectRgn(nint region, int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")]
    private static extern int CombineRgn(nint destination, nint first, nint second, int mode);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>The frameless and web-frame layout reads the pointer and rounds browser windows.</summary>
    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool LayoutGetCursorPos(out LayoutPoint point);
    [DllImport("user32.dll", EntryPoint = "GetClientRect")]
    private static extern bool LayoutGetClientRect(nint window, out LayoutRect bounds);
    [DllImport("user32.dll", EntryPoint = "SetWindowRgn")]
    private static extern int LayoutSetWindowRgn(nint window, nint region, bool redraw);
    [DllImport("gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
    private static extern nint LayoutCreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);
    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool LayoutDeleteObject(nint handle);

    /// <summary>The toolbar drag ghost is a no-activate tool window placed at the pointer.</summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool PeekSetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int PeekGetWindowLong(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int PeekSetWindowLong(nint window, int index, int value);

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
    private static extern uint RegisterTaskbarWindowMessage(string name);

    /// <summary>Native keyboard focus, which hosted browser windows can hold apart from WPF's.</summary>
    [DllImport("user32.dll", EntryPoint = "GetFocus")]
    private static extern nint GetNativeFocus();
    [DllImport("user32.dll", EntryPoint = "SetFocus")]
    private static extern nint SetNativeFocus(nint window);
}
