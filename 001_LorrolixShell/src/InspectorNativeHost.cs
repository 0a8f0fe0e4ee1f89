using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Lorrolix.Shell;

/// <summary>
/// A native child window in the inspector column that Chromium's DevTools view is embedded in.
/// The DevTools window follows its size; when the host window goes away the inspector browser is
/// retired first, so it never outlives its parent.
/// </summary>
internal sealed class InspectorNativeHost(Action onRetire) : HwndHost
{
    private const int ChildStyle = 0x40000000 | 0x10000000 | 0x02000000; // WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN

    internal IntPtr NativeHandle { get; private set; }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        NativeHandle = CreateWindowEx(0, "Static", "", ChildStyle, 0, 0, 1, 1, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        return new HandleRef(this, NativeHandle);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        onRetire();
        DestroyWindow(hwnd.Handle);
        NativeHandle = IntPtr.Zero;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        var child = NativeHandle == IntPtr.Zero ? IntPtr.Zero : GetWindow(NativeHandle, 5); // GW_CHILD
        if (child == IntPtr.Zero) return;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        SetWindowPos(child, IntPtr.Zero, 0, 0, Math.Max(1, (int)(ActualWidth * dpi.DpiScaleX)), Math.Max(1, (int)(ActualHeight * dpi.DpiScaleY)), 0x0004 | 0x0010); // SWP_NOZORDER | SWP_NOACTIVATE
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y, int width, int height,
        IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr window, uint command);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
}
