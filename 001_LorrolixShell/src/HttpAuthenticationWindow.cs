using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>
/// Asks for the username and password a site or proxy requires. The password is kept only as bytes
/// the caller takes with CaptureLoginSecret; ClearCredentialBuffers wipes them and every buffer
/// handed to PreserveCredentialBuffers.
/// </summary>
internal sealed class HttpAuthenticationWindow : EverydayToolWindow
{
    private readonly PasswordBox password = new() { MaxLength = 4096, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 12) };
    private readonly List<byte[]> preserved = [];
    private byte[] secret = [];

    internal string? Username { get; private set; }
    internal string SubmittedUsername { get; private set; } = "";
    internal bool Accepted { get; private set; }
    internal bool RememberCredentials { get; private set; }

    internal HttpAuthenticationWindow(BrowserTab tab, string host, bool isProxy, string? ownerSpace, HttpAuthenticationRequest.Presentation presentation,
        string passwordHint, string usernamePlaceholder, string passwordPlaceholder, bool rememberAvailable, string rememberHint)
        : base(Window.GetWindow(tab.Browser), "Sign in", 480, 520)
    {
        var stack = new StackPanel();
        stack.Children.Add(Label("Sign in", true));
        stack.Children.Add(Label(presentation.DisplaySite + (isProxy ? " needs a username and password." : " asks for a username and password.")));
        if (Uri.TryCreate(tab.Address, UriKind.Absolute, out var page) && page.Scheme == "http" && !isProxy)
            stack.Children.Add(Label("Your connection to " + host + " is not private, so the password is sent without encryption."));
        if (!string.IsNullOrEmpty(ownerSpace)) stack.Children.Add(Label("For " + ownerSpace + "."));
        var user = Input(usernamePlaceholder, 512);
        user.Text = presentation.SuggestedUsername ?? "";
        user.Margin = new Thickness(0, 4, 0, 10);
        password.SetResourceReference(BackgroundProperty, "ChromeInput");
        password.SetResourceReference(ForegroundProperty, "ChromeText");
        System.Windows.Automation.AutomationProperties.SetName(password, passwordPlaceholder);
        stack.Children.Add(Label(usernamePlaceholder));
        stack.Children.Add(user);
        stack.Children.Add(Label(passwordPlaceholder));
        stack.Children.Add(password);
        stack.Children.Add(Label(passwordHint));
        var remember = new CheckBox { Content = rememberHint, IsEnabled = rememberAvailable };
        stack.Children.Add(remember);
        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var go = ActionButton("Sign in", () =>
        {
            Username = user.Text;
            SubmittedUsername = user.Text.Length > 0 ? user.Text : presentation.SuggestedUsername ?? "";
            SetLoginSecret(Encoding.UTF8.GetBytes(password.Password));
            password.Clear();
            RememberCredentials = rememberAvailable && remember.IsChecked == true;
            Accepted = true;
            DialogResult = true;
        });
        go.IsDefault = true;
        var cancel = ActionButton("Cancel", Close);
        cancel.IsCancel = true;
        row.Children.Add(go);
        row.Children.Add(cancel);
        stack.Children.Add(row);
        Body.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Loaded += (_, _) => (user.Text.Length > 0 ? (Control)password : user).Focus();
        Closed += (_, _) => password.Clear();
    }

    /// <summary>A copy of the submitted password's bytes; the caller wipes it.</summary>
    internal byte[] CaptureLoginSecret() => secret.ToArray();

    /// <summary>Replaces the held password bytes, wiping the old ones; an empty array just wipes.</summary>
    internal void SetLoginSecret(byte[] value)
    {
        CryptographicOperations.ZeroMemory(secret);
        secret = value;
    }

    /// <summary>Keeps a buffer made from the credentials so ClearCredentialBuffers wipes it too.</summary>
    internal void PreserveCredentialBuffers(byte[] buffer) => preserved.Add(buffer);

    internal void ClearCredentialBuffers()
    {
        SetLoginSecret([]);
        foreach (var buffer in preserved) CryptographicOperations.ZeroMemory(buffer);
        preserved.Clear();
    }
}
