/*
 * A corner alert that does not take activation. Its two buttons each run the caller's callback and
 * then close the window. UpdateCount rewrites the count line while it is open.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>
/// The small always-on-top alert in the corner of the screen, counting the reminders that are
/// due. It does not take focus from what the person is typing.
/// </summary>
internal sealed class ReminderAlertWindow : LorrolixStyledWindow
{
    private readonly TextBlock count = Body("", Muted, 13.5);

    internal ReminderAlertWindow(Action openLibrary, Action snooze)
        : base(null, "Reminders", 380, 236, "bhimbetka-horse.jpg")
    {
        Topmost = true;
        // Showing the window does not activate it, so keyboard focus stays where it was.
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The window sits 16 units inside the work area's bottom-right corner; a right edge of
        // 1920 gives Left = 1920 − 380 − 16 = 1524.
        Left = SystemParameters.WorkArea.Right - Width - 16;
        Top = SystemParameters.WorkArea.Bottom - Height - 16;
        var panel = new StackPanel { Margin = new Thickness(24, 0, 24, 20) };
        panel.Children.Add(Heading("Time for your reminder", 20));
        panel.Children.Add(count);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        var later = Secondary("Snooze 10 min", () => { snooze(); Close(); });
        later.Margin = new Thickness(0, 0, 10, 0);
        actions.Children.Add(later);
        actions.Children.Add(Primary("Open reminders", () => { openLibrary(); Close(); }));
        panel.Children.Add(actions);
        Show(panel, true);
        NativeToolAccessibility.Attach(this, panel, null, null, () => false);
    }

    /// <summary>
    /// Only exactly one is singular; zero reads "0 reminders are due."
    /// </summary>
    internal void UpdateCount(int reminders) =>
        count.Text = reminders == 1 ? "1 reminder is due." : $"{reminders} reminders are due.";
}
