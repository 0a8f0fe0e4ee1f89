using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;

namespace Lorrolix.Shell;

/// <summary>
/// Gives screen readers a name for every button that has none of its own: its text tooltip, else
/// its text content. Installed once for the whole application.
/// </summary>
internal static class AccessibleNames
{
    private static bool installed;

    internal static void Install()
    {
        if (installed) return;
        installed = true;
        EventManager.RegisterClassHandler(typeof(ButtonBase), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            var button = (ButtonBase)sender;
            if (AutomationProperties.GetName(button).Length > 0) return;
            var name = button.ToolTip as string ?? button.Content as string;
            if (!string.IsNullOrWhiteSpace(name)) AutomationProperties.SetName(button, name);
        }));
    }
}
