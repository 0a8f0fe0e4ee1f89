/*
 * Shows a modal dialog that lists the vault's ways in and opens the vault with the chosen one.
 * Open builds the window, waits for it to close and returns the opened field. The Open button's
 * handler sets that field from vault.Open and closes the dialog only when the result is not null.
 * The computer way reverses what VaultSetupWindow stored: its salt is the DPAPI-protected key,
 * unprotected here with ComputerEntropy.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>Opens the card vault with one of its ways in: a password, the recovery words, this computer's account or Windows Hello.</summary>
internal sealed class VaultUnlockWindow : VaultWindow
{
    /// <summary>Mixed into the protection of the computer way's key.</summary>
    internal static readonly byte[] ComputerEntropy = Encoding.UTF8.GetBytes("Lorrolix.CardVault.Computer");
    private OpenVault? opened;

    /// <summary>The open vault, or null when the person gave up.</summary>
    internal static OpenVault? Open(Window owner, CardVault vault, string reason)
    {
        var window = new VaultUnlockWindow(owner, vault, reason);
        window.ShowDialog();
        return window.opened;
    }

    private VaultUnlockWindow(Window owner, CardVault vault, string reason) : base(owner, "Payment cards", 440, 440)
    {
        var ways = vault.Look().Ways;
        var layout = new StackPanel { Width = 340, HorizontalAlignment = HorizontalAlignment.Center };
        layout.Children.Add(Heading("Open your cards", 22));
        layout.Children.Add(Small(reason, 2));
        var way = new ComboBox { ItemsSource = ways.Select(item => item.Title).ToArray(), SelectedIndex = 0, Margin = new Thickness(0, 16, 0, 10) };
        System.Windows.Automation.AutomationProperties.SetName(way, "Way in");
        layout.Children.Add(way);
        var secret = new PasswordBox { MaxLength = 256 };
        System.Windows.Automation.AutomationProperties.SetName(secret, "Password or recovery words");
        var secretField = Round(secret);
        layout.Children.Add(secretField);
        // Computed once when the window opens and rounded up, so a wait of 12.3 seconds reads 13;
        // it does not count down.
        var problem = Small(vault.Wait() is { } wait ? $"Too many wrong tries. Wait {Math.Ceiling(wait.TotalSeconds)} seconds." : "", 10);
        // ElementAtOrDefault gives null when nothing is selected or the vault lists no ways, and
        // the text field is then hidden.
        void Shown() => secretField.Visibility = ways.ElementAtOrDefault(way.SelectedIndex)?.Kind is CardVault.Password or CardVault.Words
            ? Visibility.Visible : Visibility.Collapsed;
        way.SelectionChanged += (_, _) => Shown();
        Shown();
        Button open = null!;
        open = Primary("Open", async () =>
        {
            // Returns before disabling the button when there is no way to choose.
            if (ways.ElementAtOrDefault(way.SelectedIndex) is not { } chosen) return;
            open.IsEnabled = false;
            try
            {
                var salt = vault.SaltOf(chosen.Id);
                var key = chosen.Kind switch
                {
                    CardVault.Computer => ProtectedData.Unprotect(salt, ComputerEntropy, DataProtectionScope.CurrentUser),
                    CardVault.Hello => await HelloKey.SignAsync(salt) is { } signature ? CardVault.KeyFromSignature(signature, salt) : null,
                    _ => CardVault.KeyFromText(secret.Password, salt),
                };
                if (key is null) { problem.Text = "Windows Hello did not confirm."; return; }
                opened = vault.Open(chosen.Id, key);
                // A key the vault rejects leaves opened null; the field is cleared so the next try
                // starts empty.
                if (opened is null) { problem.Text = "That did not open the vault."; secret.Clear(); return; }
                DialogResult = true;
            }
            catch (Exception error) when (error is InvalidOperationException or CryptographicException or System.IO.IOException)
            { problem.Text = error.Message; }
            finally { open.IsEnabled = true; }
        });
        open.Margin = new Thickness(0, 18, 0, 0);
        open.IsDefault = true;
        layout.Children.Add(problem);
        layout.Children.Add(open);
        Show(layout, true);
        // Focuses the password field when the selected way needs typing, otherwise the way list.
        Loaded += (_, _) => (secretField.IsVisible ? secret : (Control)way).Focus();
    }
}
