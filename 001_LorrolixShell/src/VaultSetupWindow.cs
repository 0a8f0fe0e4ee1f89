/*
 * Builds the dialog that makes a way into the card vault, either creating the vault or adding to
 * an open one. Create and Add differ only in the make callback they pass. Save derives a key for
 * the chosen kind, then hands kind, title, salt and key to that callback, and a true return closes
 * the dialog with a true result. The kind list, the password pair and the recovery-word box share
 * one layout, and which parts show follows the selected kind.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>
/// Makes a way into the card vault: the first one, which creates the vault, or another one while it
/// is open. A password needs 10 characters; recovery words are made here and shown once; the
/// computer way opens for this Windows account only; Windows Hello asks Hello.
/// </summary>
internal sealed class VaultSetupWindow : VaultWindow
{
    /// <summary>
    /// Order matters: the combo box lists these titles in this order and SelectedIndex maps
    /// straight back into this array, so the password comes first as the default.
    /// </summary>
    private static readonly (string Kind, string Title)[] Kinds =
        [(CardVault.Password, "A password"), (CardVault.Words, "Recovery words"), (CardVault.Computer, "This Windows account"), (CardVault.Hello, "Windows Hello")];

    /// <summary>A new vault with its first way in, opened; null when nothing was made.</summary>
    internal static OpenVault? Create(Window owner, CardVault vault)
    {
        OpenVault? created = null;
        // The callback writes created from inside the dialog; if the window is closed without a
        // save, created stays null and Create returns null.
        new VaultSetupWindow(owner, "Make your card vault", (kind, title, salt, key) => { created = vault.Create(kind, title, salt, key); return true; }).ShowDialog();
        return created;
    }

    /// <summary>True when another way in was added to the open vault.</summary>
    internal static bool Add(Window owner, CardVault vault, OpenVault open) =>
        new VaultSetupWindow(owner, "Add a way in", (kind, title, salt, key) => { vault.AddWay(open, kind, title, salt, key); return true; }).ShowDialog() == true;

    private VaultSetupWindow(Window owner, string heading, Func<string, string, byte[], byte[], bool> make) : base(owner, "Payment cards", 460, 520)
    {
        var layout = new StackPanel { Width = 360, HorizontalAlignment = HorizontalAlignment.Center };
        layout.Children.Add(Heading(heading, 22));
        layout.Children.Add(Small("The cards are encrypted; each way in unlocks the same vault.", 2));
        // SelectedIndex is set before the SelectionChanged handler exists, so the handler does not
        // run at start; the initial visibilities already match index 0, the password kind.
        var kind = new ComboBox { ItemsSource = Kinds.Select(item => item.Title).ToArray(), SelectedIndex = 0, Margin = new Thickness(0, 16, 0, 10) };
        System.Windows.Automation.AutomationProperties.SetName(kind, "Kind of way in");
        layout.Children.Add(kind);
        var first = new PasswordBox { MaxLength = 256 };
        var second = new PasswordBox { MaxLength = 256, Margin = new Thickness(0, 8, 0, 0) };
        System.Windows.Automation.AutomationProperties.SetName(first, "New password");
        System.Windows.Automation.AutomationProperties.SetName(second, "New password again");
        var passwords = new StackPanel();
        passwords.Children.Add(Round(first));
        passwords.Children.Add(Round(second));
        layout.Children.Add(passwords);
        var words = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontSize = 15, Visibility = Visibility.Collapsed };
        System.Windows.Automation.AutomationProperties.SetName(words, "Recovery words");
        layout.Children.Add(words);
        var problem = Small("", 10);
        layout.Children.Add(problem);
        kind.SelectionChanged += (_, _) =>
        {
            var chosen = Kinds[kind.SelectedIndex].Kind;
            passwords.Visibility = chosen == CardVault.Password ? Visibility.Visible : Visibility.Collapsed;
            words.Visibility = chosen == CardVault.Words ? Visibility.Visible : Visibility.Collapsed;
            // Words are made once per window, so switching away and back shows the same words
            // rather than new ones.
            if (chosen == CardVault.Words && words.Text.Length == 0) words.Text = RecoveryWords();
            problem.Text = chosen == CardVault.Words ? "Write these words down now. They are not shown again." : "";
        };
        Button save = null!;
        save = Primary("Save", async () =>
        {
            var (chosen, title) = Kinds[kind.SelectedIndex];
            if (chosen == CardVault.Password && (first.Password.Length < 10 || first.Password != second.Password))
            { problem.Text = "Type the same password twice, at least 10 characters."; return; }
            // Disabled while the Hello prompt or key derivation is awaited, so a second click
            // cannot start a second save; finally turns it back on whichever way the handler ends.
            save.IsEnabled = false;
            try
            {
                // Each way in gets a fresh salt. For the computer way the salt is replaced below,
                // and VaultUnlockWindow reads whatever is stored back through SaltOf and
                // unprotects it with the same entropy and CurrentUser scope.
                var salt = CardVault.NewSalt();
                byte[]? key = chosen switch
                {
                    CardVault.Password => CardVault.KeyFromText(first.Password, salt),
                    CardVault.Words => CardVault.KeyFromText(words.Text, salt),
                    CardVault.Computer => RandomNumberGenerator.GetBytes(32),
                    _ => await HelloKey.SignAsync(salt) is { } signature ? CardVault.KeyFromSignature(signature, salt) : null,
                };
                // The Hello branch yields null when SignAsync gives no signature; the message is
                // written for that case.
                if (key is null) { problem.Text = "Windows Hello is not available or did not confirm."; return; }
                // The computer way keeps its key sealed for this Windows account in place of a salt.
                if (chosen == CardVault.Computer) salt = ProtectedData.Protect(key, VaultUnlockWindow.ComputerEntropy, DataProtectionScope.CurrentUser);
                // An exception from Create or AddWay inside make lands in the catch below and
                // shows its message without closing the dialog.
                if (make(chosen, title, salt, key)) DialogResult = true;
            }
            catch (Exception error) when (error is InvalidOperationException or CryptographicException or System.IO.IOException)
            { problem.Text = error.Message; }
            finally { save.IsEnabled = true; }
        });
        save.Margin = new Thickness(0, 18, 0, 0);
        save.IsDefault = true;
        layout.Children.Add(save);
        Show(new ScrollViewer { Content = layout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, true);
        Loaded += (_, _) => first.Focus();
    }

    /// <summary>Eight groups of five letters from an alphabet without look-alikes: close to 200 bits.</summary>
    private static string RecoveryWords()
    {
        // 31 characters: the 23 letters left after dropping i, l and o, plus the digits 2 to 9.
        // Forty draws give 40 × log2(31) ≈ 40 × 4.95 ≈ 198 bits.
        const string Letters = "abcdefghjkmnpqrstuvwxyz23456789";
        return string.Join(" ", Enumerable.Range(0, 8).Select(_ => new string(Enumerable.Range(0, 5)
            .Select(_ => Letters[RandomNumberGenerator.GetInt32(Letters.Length)]).ToArray())));
    }
}
