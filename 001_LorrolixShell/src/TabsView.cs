using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>Pages as the tab tools compare them.</summary>
internal static class TabsPage
{
    /// <summary>The address without its #fragment.</summary>
    internal static string WithoutFragment(string address) => address.Split('#', 2)[0];
}

/// <summary>Helpers of the library views built on StudyToolWindow.</summary>
internal static class TabsView
{
    /// <summary>A backup file the person chose, with the passphrase they typed for it.</summary>
    internal sealed record BackupEntry(string File, string Passphrase);

    /// <summary>Restoring entries of a view from an encrypted profile backup, reported in the view's status.</summary>
    internal sealed class EntryState(StudyToolWindow view, MainWindow owner)
    {
        /// <summary>Asks for the backup file and its passphrase, then runs restore; nothing happens when either is cancelled.</summary>
        internal async Task RestoreFileAsync(Func<BackupEntry, Task> restore)
        {
            var picker = new Microsoft.Win32.OpenFileDialog { Title = "Choose a Lorrolix backup", Filter = "Lorrolix backup (*.lxbackup)|*.lxbackup", CheckFileExists = true };
            if (picker.ShowDialog(view) != true || view.Retired || !owner.IsVisible) return;
            var prompt = new PassphraseWindow(view);
            if (prompt.ShowDialog() != true || view.Retired) return;
            view.Status.Text = "Restoring…";
            try
            {
                await restore(new BackupEntry(picker.FileName, prompt.Passphrase));
                if (!view.Retired) view.Status.Text = "Restored from " + Path.GetFileName(picker.FileName) + ".";
            }
            catch (Exception error) when (error is InvalidDataException or IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
            {
                if (!view.Retired) view.Status.Text = error.Message;
                CrashLog.Write("Restore from backup failed", error);
            }
        }
    }

    private sealed class PassphraseWindow : NativeBookmarkWindow
    {
        internal string Passphrase { get; private set; } = "";

        internal PassphraseWindow(Window owner) : base(owner, "Backup passphrase")
        {
            Width = 400; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            var fields = new StackPanel { Margin = new Thickness(22) };
            fields.Children.Add(Label("The passphrase the backup was saved with", false));
            var box = new PasswordBox { MaxLength = 256, Margin = new Thickness(0, 0, 0, 10) };
            System.Windows.Automation.AutomationProperties.SetName(box, "Backup passphrase");
            fields.Children.Add(box);
            var open = ActionButton("Open backup", (_, _) => { if (box.Password.Length == 0) return; Passphrase = box.Password; DialogResult = true; });
            open.IsDefault = true;
            fields.Children.Add(open);
            Content = fields;
            Loaded += (_, _) => box.Focus();
        }
    }
}
