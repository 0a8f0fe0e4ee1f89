using System.Runtime.InteropServices;
using CefSharp;

namespace Lorrolix.Shell;

/// <summary>
/// Top-level native windows for popups that keep a window of their own (sign-in and payment
/// popups, blank targets). Chromium makes the popup's browser inside the window Create returns.
/// Every call comes on Chromium's UI thread, whose message loop also runs these windows.
/// </summary>
internal static class PopupWindows
{
    private delegate nint WindowProcedure(nint window, uint message, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public int Size;
        public uint Style;
        public WindowProcedure Procedure;
        public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassEx(ref WindowClass windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint extendedStyle, string className, string title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
    [DllImport("user32.dll")]
    private static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint window);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint window, out LayoutRect bounds);
    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")]
    private static extern bool AdjustWindowRectEx(ref LayoutRect bounds, uint style, bool menu, uint extendedStyle);
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);
    [DllImport("user32.dll")]
    private static extern nint LoadCursor(nint instance, nint name);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    private const string ClassName = "LorrolixPopupWindow";
    private const uint Style = 0x00CF0000 /* WS_OVERLAPPEDWINDOW */ | 0x02000000 /* WS_CLIPCHILDREN */;
    private const int UseDefault = unchecked((int)0x80000000);
    private const uint Resize = 0x0005, CloseRequest = 0x0010, FinalDestroy = 0x0082;
    private const uint NoZOrder = 0x0004, NoActivate = 0x0010;

    // Kept in a field so the collector cannot free the procedure Windows calls.
    private static readonly WindowProcedure Procedure = OnMessage;
    // Each popup window and the browser inside it, null until Created reports it.
    private static readonly Dictionary<nint, IBrowser?> Popups = [];
    // Windows whose browser agreed to close; their next close request destroys them.
    private static readonly HashSet<nint> ClosingPopups = [];
    private static bool registered;

    /// <summary>
    /// Makes a hidden window sized as the page asked (in CSS pixels at the opener's scale), and
    /// gives its client size for the browser. 0 when no window could be made.
    /// </summary>
    internal static nint Create(IBrowser browser, IPopupFeatures features, out int width, out int height)
    {
        width = height = 0;
        var instance = GetModuleHandle(null);
        if (!registered)
        {
            var windowClass = new WindowClass
            {
                Size = Marshal.SizeOf<WindowClass>(), Procedure = Procedure, Instance = instance,
                Cursor = LoadCursor(0, 32512 /* IDC_ARROW */), Background = 6 /* COLOR_WINDOW + 1 */, ClassName = ClassName
            };
            registered = RegisterClassEx(ref windowClass) != 0;
            if (!registered) return 0;
        }
        var opener = GetAncestor(browser.GetHost().GetWindowHandle(), 2 /* GA_ROOT */);
        var dpi = opener == 0 ? 0 : GetDpiForWindow(opener);
        var scale = (dpi == 0 ? 96 : dpi) / 96.0;
        int x = UseDefault, y = UseDefault, outerWidth = UseDefault, outerHeight = UseDefault;
        if (features.Width is > 0 && features.Height is > 0)
        {
            var bounds = new LayoutRect { Right = (int)Math.Round(features.Width.Value * scale), Bottom = (int)Math.Round(features.Height.Value * scale) };
            AdjustWindowRectEx(ref bounds, Style, false, 0);
            outerWidth = bounds.Right - bounds.Left;
            outerHeight = bounds.Bottom - bounds.Top;
        }
        if (features.X is { } left && features.Y is { } top)
        {
            x = (int)Math.Round(left * scale);
            y = (int)Math.Round(top * scale);
        }
        var window = CreateWindowEx(0, ClassName, "Lorrolix", Style, x, y, outerWidth, outerHeight, 0, 0, instance, 0);
        if (window == 0) return 0;
        Popups[window] = null;
        GetClientRect(window, out var client);
        width = client.Right - client.Left;
        height = client.Bottom - client.Top;
        return window;
    }

    /// <summary>Shows the window once the popup's browser exists inside it.</summary>
    internal static void Created(IBrowser browser)
    {
        var window = GetAncestor(browser.GetHost().GetWindowHandle(), 2 /* GA_ROOT */);
        if (!Popups.ContainsKey(window)) return;
        Popups[window] = browser;
        ShowWindow(window, 1 /* SW_SHOWNORMAL */);
    }

    /// <summary>The popup agreed to close, so Chromium's close request for its window goes through.</summary>
    internal static void Closing(IBrowser browser)
    {
        if (Find(browser) is { } window) ClosingPopups.Add(window);
    }

    /// <summary>The popup's browser is gone; its window goes too if it is still there.</summary>
    internal static void Closed(IBrowser browser)
    {
        if (Find(browser) is { } window && IsWindow(window)) DestroyWindow(window);
    }

    private static nint? Find(IBrowser browser)
    {
        foreach (var (window, inside) in Popups)
            if (inside?.Identifier == browser.Identifier) return window;
        return null;
    }

    private static nint OnMessage(nint window, uint message, nint wParam, nint lParam)
    {
        switch (message)
        {
            case Resize:
                // The browser fills the client area.
                var child = GetWindow(window, 5 /* GW_CHILD */);
                if (child != 0 && GetClientRect(window, out var client))
                    SetWindowPos(child, 0, 0, 0, client.Right, client.Bottom, NoZOrder | NoActivate);
                return 0;
            case CloseRequest when !ClosingPopups.Contains(window) && Popups.GetValueOrDefault(window) is { } browser:
                // The page may keep itself open (beforeunload); if it agrees, Closing marks the
                // window and Chromium asks again.
                browser.GetHost().CloseBrowser(false);
                return 0;
            case FinalDestroy:
                Popups.Remove(window);
                ClosingPopups.Remove(window);
                break;
        }
        return DefWindowProc(window, message, wParam, lParam);
    }
}
