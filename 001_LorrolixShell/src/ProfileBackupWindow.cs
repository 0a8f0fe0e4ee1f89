using System.IO;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>
/// Saves an encrypted backup of this profile's saved data (settings, bookmarks, shortcuts,
/// workspaces, watches and the other lists), protected by a passphrase. Form drafts stay out: they
/// are sealed for this Windows account and could not be read anywhere else.
/// </summary>
internal sealed class ProfileBackupWindow : ProfileExperienceWindow
{
    internal ProfileBackupWindow(MainWindow owner) : base(owner, "Profile backup")
    {
        Fields.Children.Add(Label("Back up " + ProfilePaths.CurrentDisplayName, false));
        Fields.Children.Add(Label("The backup is encrypted with the passphrase you choose here. Without it, nobody can open the backup, including you. Watches from a backup can be merged back in the Watch library.", true));
        var first = new PasswordBox { MaxLength = 256, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        var second = new PasswordBox { MaxLength = 256, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        System.Windows.Automation.AutomationProperties.SetName(first, "Passphrase");
        System.Windows.Automation.AutomationProperties.SetName(second, "Passphrase again");
        Fields.Children.Add(Label("Passphrase (at least 10 characters)", false));
        Fields.Children.Add(first);
        Fields.Children.Add(Label("Passphrase again", false));
        Fields.Children.Add(second);
        Fields.Children.Add(MakeAsyncButton("Save backup…", async () =>
        {
            if (first.Password.Length < 10 || first.Password != second.Password) { Status.Text = "Type the same passphrase twice, at least 10 characters."; return; }
            var picker = new Microsoft.Win32.SaveFileDialog { Title = "Save profile backup", Filter = "Lorrolix backup (*.lxbackup)|*.lxbackup",
                FileName = "Lorrolix-" + DateTime.Now.ToString("yyyy-MM-dd") + ".lxbackup", AddExtension = true, OverwritePrompt = true };
            if (picker.ShowDialog(this) != true || !HasCurrentContext) return;
            var passphrase = first.Password;
            var count = await Task.Run(() =>
            {
                var files = Directory.GetFiles(ProfilePaths.DataDirectory, "*.json")
                    .Where(path => !Path.GetFileName(path).Equals("form-drafts.json", StringComparison.OrdinalIgnoreCase))
                    .Select(path => (Path.GetFileName(path), File.ReadAllBytes(path))).ToArray();
                ProfileBackupFile.Write(picker.FileName, passphrase, files);
                return files.Length;
            });
            first.Clear(); second.Clear();
            if (HasCurrentContext) Status.Text = $"Saved {count} files to {picker.FileName}.";
        }));
        Fields.Children.Add(Status);
    }
}
