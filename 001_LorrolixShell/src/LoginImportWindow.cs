/*
 * A dialog imports a CSV password export into the login vault. Before a file is picked, it lists
 * the sites still locked and their remaining seconds. The picked path goes to the vault's Import,
 * and its counts of saved and incomplete rows, or its error message, are written to a status line,
 * so the dialog stays open for another try.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>
/// Imports the password export (CSV) of another browser into the login vault. Sites whose logins
/// are locked for now are listed with how long they stay locked.
/// </summary>
internal sealed class LoginImportWindow : NativeBookmarkWindow
{
    internal LoginImportWindow(MainWindow owner, LoginVault vault, IReadOnlyList<(string Origin, int LockedUntil)> locked) : base(owner, "Import logins")
    {
        Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        var fields = new StackPanel { Margin = new Thickness(22) };
        fields.Children.Add(Label("Import logins from another browser", false));
        fields.Children.Add(Label("Export your passwords from the other browser as a CSV file, then choose that file here. Logins already saved for the same site and username are replaced. Delete the CSV file afterwards: it holds your passwords in plain text.", true));
        // Adds one line per locked site; an empty list adds nothing.
        foreach (var (origin, until) in locked)
            fields.Children.Add(Label($"{origin} is locked for another {until} seconds and is not changed.", true));
        var status = Label("", true);
        var choose = ActionButton("Choose CSV file…", (_, _) =>
        {
            var picker = new Microsoft.Win32.OpenFileDialog { Title = "Choose a password export", Filter = "Password export (*.csv)|*.csv", CheckFileExists = true };
            // Cancelling the picker leaves the status line as it was.
            if (picker.ShowDialog(this) != true) return;
            // Only the listed file, format, argument, state and access errors are caught and shown
            // in the status line; any other exception is not handled here.
            try
            {
                var (saved, incomplete) = vault.Import(picker.FileName);
                // Example: 12 saved and 2 incomplete give "Saved 12 logins. 2 incomplete rows were
                // skipped." followed by the reminder; with no incomplete rows the middle sentence
                // is left out.
                status.Text = $"Saved {saved} logins." + (incomplete > 0 ? $" {incomplete} incomplete rows were skipped." : "") + " You can now delete the CSV file.";
            }
            catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
            { status.Text = "The file could not be imported. " + error.Message; }
        });
        var close = ActionButton("Close", (_, _) => Close());
        close.IsCancel = true;
        var actions = new WrapPanel();
        actions.Children.Add(choose);
        actions.Children.Add(close);
        fields.Children.Add(actions);
        fields.Children.Add(status);
        Content = fields;
        NativeToolAccessibility.Attach(this, fields, choose);
    }
}
