/*
 * A dialog for creating or editing one login. The site box can be locked, and the password box is
 * cleared after a successful save and when the window closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>Creates or edits one local login without merging passwords behind the user's back.</summary>
public partial class LoginEditorWindow : Window
{
    readonly Action<string, string, string> save;

    internal LoginEditorWindow(string origin, string username, string password, bool lockSite, Action<string, string, string> save)
    {
        InitializeComponent();
        InstallerToolChrome.Adopt(this, false);
        this.save = save;
        SiteBox.Text = origin;
        SiteBox.IsReadOnly = lockSite;
        UsernameBox.Text = username;
        SecretBox.Password = password;
        Loaded += (_, _) => (origin.Length == 0 ? (UIElement)SiteBox : UsernameBox).Focus();
        Closed += (_, _) => SecretBox.Clear();
    }

    void SaveClick(object sender, RoutedEventArgs e)
    {
        // DialogResult is set only after the callback returns, so a failed save leaves the window
        // open. An ArgumentException shows its own message, and any other failure shows a generic
        // one.
        try { save(SiteBox.Text, UsernameBox.Text, SecretBox.Password); SecretBox.Clear(); DialogResult = true; }
        catch (ArgumentException ex) { ErrorMessage.Text = ex.Message; }
        catch { ErrorMessage.Text = "The login could not be saved. Check access to your local Lorrolix data folder."; }
    }
}
