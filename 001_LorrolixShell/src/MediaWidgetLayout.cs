using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Lorrolix.Shell;

/// <summary>
/// Where a floating media widget sits, as fractions of its browser window's client area, so the
/// place survives resizing and moving to another monitor.
/// </summary>
public sealed record MediaWidgetLayout(double X, double Y, double Width, double Height)
{
    private const double Smallest = 0.05;

    internal Rect Resolve(Rect client) => new(client.X + X * client.Width, client.Y + Y * client.Height,
        Width * client.Width, Height * client.Height);

    /// <summary>
    /// Sizes fall between 5% and 100% and the widget stays inside the client area; a value that is
    /// not a number takes the default place's value.
    /// </summary>
    internal MediaWidgetLayout Normalize()
    {
        static double Finite(double value, double fallback) => double.IsFinite(value) ? value : fallback;
        var width = Math.Clamp(Finite(Width, 0.32), Smallest, 1);
        var height = Math.Clamp(Finite(Height, 0.46), Smallest, 1);
        return new(Math.Clamp(Finite(X, 0.66), 0, 1 - width), Math.Clamp(Finite(Y, 0.48), 0, 1 - height), width, height);
    }

    /// <summary>The layout of a widget window at window, both rectangles in screen pixels.</summary>
    internal static MediaWidgetLayout Capture(Rect client, Rect window) =>
        new MediaWidgetLayout((window.X - client.X) / client.Width, (window.Y - client.Y) / client.Height,
            window.Width / client.Width, window.Height / client.Height).Normalize();

    /// <summary>Throws ArgumentException for a stored layout that Normalize would have to change.</summary>
    internal static void Validate(MediaWidgetLayout layout)
    {
        if (layout.Normalize() != layout)
            throw new ArgumentException("The music widget must stay inside the window.");
    }
}

/// <summary>Window and client rectangles in screen pixels, read and set through the native window.</summary>
internal static class MediaWindowGeometry
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Bounds { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out Bounds bounds);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint window, out Bounds bounds);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint window, ref LayoutPoint point);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    /// <summary>An empty rectangle while the window has no native window.</summary>
    internal static Rect ClientBounds(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var origin = new LayoutPoint();
        if (handle == 0 || !GetClientRect(handle, out var client) || !ClientToScreen(handle, ref origin)) return Rect.Empty;
        return new Rect(origin.X, origin.Y, client.Right, client.Bottom);
    }

    internal static Rect WindowBounds(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0 || !GetWindowRect(handle, out var bounds)) return Rect.Empty;
        return new Rect(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
    }

    /// <summary>Moves and sizes the window to pixels without activating it or changing its z-order.</summary>
    internal static void Apply(Window window, Rect pixels) =>
        SetWindowPos(new WindowInteropHelper(window).EnsureHandle(), 0, (int)Math.Round(pixels.X),
            (int)Math.Round(pixels.Y), (int)Math.Round(pixels.Width), (int)Math.Round(pixels.Height),
            0x0004 /* SWP_NOZORDER */ | 0x0010 /* SWP_NOACTIVATE */);
}
