using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace Lorrolix.Shell;

/// <summary>
/// Keyboard and text-size behaviour shared by the native tool windows.
/// </summary>
internal static class NativeToolAccessibility
{
    /// <summary>
    /// Windows' "Text size" setting (Settings → Accessibility), 1.0 to 2.25.
    /// </summary>
    internal static double TextScale =>
        Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Accessibility", "TextScaleFactor", 100)
            is int percent && percent is >= 100 and <= 225 ? percent / 100.0 : 1.0;

    /// <summary>
    /// Scales root (and the window) by the text size, keeps Tab inside the window, names the
    /// content after the window (or name), puts focus on focus (or the first control) when the
    /// window loads, and on close returns focus to where it was in the owner unless restoreFocus
    /// says otherwise.
    /// </summary>
    internal static void Attach(Window window, FrameworkElement root, FrameworkElement? focus = null,
        string? name = null, Func<bool>? restoreFocus = null)
    {
        var scale = TextScale;
        if (scale > 1)
        {
            root.LayoutTransform = new ScaleTransform(scale, scale);
            if (!double.IsNaN(window.Width)) window.Width *= scale;
            if (!double.IsNaN(window.Height)) window.Height *= scale;
        }
        KeyboardNavigation.SetTabNavigation(root, KeyboardNavigationMode.Cycle);
        AutomationProperties.SetName(root, name ?? window.Title);
        var previous = Keyboard.FocusedElement;
        window.Loaded += (_, _) =>
        {
            if (focus is not null) focus.Focus();
            else root.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        };
        window.Closed += (_, _) =>
        {
            if (restoreFocus?.Invoke() ?? true)
                window.Owner?.Dispatcher.BeginInvoke(() => previous?.Focus());
        };
    }
}
