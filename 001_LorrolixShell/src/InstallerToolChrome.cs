using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;

namespace Lorrolix.Shell;

/// <summary>
/// The installer's dark glass look for tool windows: glass brushes, a dark rounded native frame,
/// a title strip with a close button and a faint cave painting behind the content.
/// </summary>
internal static class InstallerToolChrome
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Gives an existing window the look. Its content, set before or after this call, is wrapped
    /// under the title strip once the native window exists.
    /// </summary>
    internal static void Adopt(Window window, bool resizable = true)
    {
        window.Resources.MergedDictionaries.Add(GlassResources());
        window.Background = LorrolixStyledWindow.Shell;
        window.Foreground = LorrolixStyledWindow.Ink;
        window.FontFamily = LorrolixStyledWindow.UiFont;
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.NoResize;
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = 0, ResizeBorderThickness = new Thickness(resizable ? 6 : 0),
            GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
        });
        window.SourceInitialized += (_, _) =>
        {
            RoundedDarkFrame(window);
            var content = window.Content as UIElement;
            window.Content = null;
            var layout = new DockPanel();
            var bar = TitleBar(window, window.Title, true);
            DockPanel.SetDock(bar, Dock.Top);
            layout.Children.Add(bar);
            if (content is not null) layout.Children.Add(content);
            var host = new Grid();
            host.Children.Add(Backdrop("bhimbetka-hunt.jpg"));
            host.Children.Add(layout);
            window.Content = host;
        };
    }

    /// <summary>The Chrome* brushes in their glass shades, merged after any owner's resources.</summary>
    internal static ResourceDictionary GlassResources() => new()
    {
        ["ChromeBackground"] = LorrolixStyledWindow.Shell,
        ["ChromePanel"] = LorrolixStyledWindow.Frozen("#F21A1511"),
        ["ChromeInput"] = LorrolixStyledWindow.Frozen("#29FFFFFF"),
        ["ChromeRaised"] = LorrolixStyledWindow.Card,
        ["ChromeText"] = LorrolixStyledWindow.Ink,
        ["ChromeSecondaryText"] = LorrolixStyledWindow.Muted,
        ["ChromeDivider"] = LorrolixStyledWindow.Line,
        ["ChromeHover"] = LorrolixStyledWindow.Frozen("#38FFFFFF"),
        ["ChromeAccent"] = CaveStage.Ochre,
    };

    /// <summary>Dark title colours and rounded corners on Windows 11; older systems ignore both.</summary>
    internal static void RoundedDarkFrame(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        int dark = 1, round = 2;
        DwmSetWindowAttribute(handle, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref dark, sizeof(int));
        DwmSetWindowAttribute(handle, 33 /* DWMWA_WINDOW_CORNER_PREFERENCE */, ref round, sizeof(int));
    }

    /// <summary>
    /// A strip that drags the window, with a close button; showTitle adds the title text, which
    /// otherwise only names the strip for assistive technology.
    /// </summary>
    internal static FrameworkElement TitleBar(Window window, string title, bool showTitle)
    {
        var bar = CloseStrip(window);
        AutomationProperties.SetName(bar, title);
        if (showTitle)
            bar.Children.Add(new TextBlock
            {
                Text = title, Foreground = LorrolixStyledWindow.Muted, FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        return bar;
    }

    /// <summary>A 40-unit strip that drags the window, with a close button at its right end.</summary>
    internal static DockPanel CloseStrip(Window window)
    {
        var bar = new DockPanel { Height = 40, Background = System.Windows.Media.Brushes.Transparent };
        bar.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) window.DragMove(); };
        var close = LorrolixStyledWindow.Secondary("✕", window.Close);
        close.Width = 32; close.Height = 28; close.MinWidth = 0; close.Padding = new Thickness(0);
        close.Margin = new Thickness(0, 0, 8, 0); close.BorderThickness = new Thickness(0);
        AutomationProperties.SetName(close, "Close");
        DockPanel.SetDock(close, Dock.Right);
        bar.Children.Add(close);
        return bar;
    }

    /// <summary>A cave painting from assets\backgrounds, darkened and faint.</summary>
    internal static FrameworkElement Backdrop(string painting) =>
        new Border { Background = CaveStage.Wall(painting), Opacity = 0.35, IsHitTestVisible = false };
}
