/*
 * Saves the toolbar's current order and the set of unchecked visibility entries to settings off
 * the UI thread, then reports success in the tool view's status line.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using FormsClipboard = System.Windows.Forms.Clipboard;
using System.Windows.Automation;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Shell;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    private sealed partial class ToolbarSave
    {
        internal async System.Threading.Tasks.Task SaveToolbarAsync()
        {
            // Both arrays are built here on the UI thread, since IsChecked is a WPF property the
            // worker cannot read. Only true counts as shown, so an unset (null) checkbox puts its
            // key in the hidden list.
            string[] entries = order.ToArray();
            string[] hide = visibility.Where(p => p.Value.IsChecked != true).Select(p => p.Key).ToArray();

            // If the lifetime token is already cancelled, the work never starts and the await
            // throws, leaving the status text unchanged; once started, the two updates are not
            // interrupted by the token.
            await System.Threading.Tasks.Task.Run(() =>
            {
                owner.settings.Update("toolbarOrder", entries);
                owner.settings.Update("toolbarHiddenItems", hide);
            }, view.Lifetime.Token);

            view.Status.Text = "Toolbar order and visibility saved. Hidden tools remain in the app menu.";
        }
    }
}
