/*
 * A modal dialog collects a numeric passcode for one of four history-lock actions (enable, change,
 * disable, unlock); the action decides its heading, button text and which passcode groups are
 * shown. Typed and pasted input is limited to digits, and codes are checked locally with
 * HistoryLockStore.ValidateCode before the supplied apply callback is awaited with the current and
 * new passcodes. While that callback runs, the shared busy flag disables every field and button
 * and cancels any attempt to close. Success sets DialogResult to true, and all passcode boxes are
 * cleared once the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrolix.Shell;

public partial class HistoryPasscodeWindow : Window
{
    private readonly HistoryPasscodeAction action;
    private readonly Func<string, string, Task> apply;
    private bool busy;
    internal HistoryPasscodeWindow(HistoryPasscodeAction action, Func<string, string, Task> apply)
    {
        InitializeComponent();
        InstallerToolChrome.Adopt(this, false);
        this.action = action;
        this.apply = apply;
        Heading.Text = action switch
        {
            HistoryPasscodeAction.Enable => "Lock Search History",
            HistoryPasscodeAction.Change => "Change history passcode",
            HistoryPasscodeAction.Disable => "Remove history lock",
            _ => "Unlock Search History"
        };
        Title = Heading.Text + " — Lorrolix";
        SubmitButton.Content = action switch
        {
            HistoryPasscodeAction.Enable => "Enable lock",
            HistoryPasscodeAction.Change => "Save code",
            HistoryPasscodeAction.Disable => "Remove lock",
            _ => "Unlock"
        };
        CurrentGroup.Visibility = action == HistoryPasscodeAction.Enable
            ? Visibility.Collapsed : Visibility.Visible;
        NewGroup.Visibility = action is HistoryPasscodeAction.Enable or HistoryPasscodeAction.Change
            ? Visibility.Visible : Visibility.Collapsed;
        if (action == HistoryPasscodeAction.Unlock) CurrentLabel.Content = "_Passcode";
        foreach (var box in new[] { CurrentBox, NewBox, ConfirmBox })
            DataObject.AddPastingHandler(box, PasteDigitsOnly);
        // Enable hides the current-passcode group, so focus starts on the new-passcode box
        // instead.
        Loaded += (_, _) => (action == HistoryPasscodeAction.Enable
            ? (Control)NewBox : CurrentBox).Focus();
        // Passcodes must not survive closing this transient dialog.
        Closed += (_, _) => { CurrentBox.Clear(); NewBox.Clear(); ConfirmBox.Clear(); };
    }

    /// <summary>
    /// Rejects a text-input event by marking it handled when any character falls outside 0–9.
    /// </summary>
    private void DigitsOnly(object sender, TextCompositionEventArgs e)
        => e.Handled = e.Text.Any(c => c is < '0' or > '9');
    /// <summary>
    /// A paste goes through only if it is Unicode text of one to five characters, all digits;
    /// anything else cancels the whole paste rather than filtering it.
    /// </summary>
    private void PasteDigitsOnly(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string pasted ||
            pasted.Length is < 1 or > 5 || pasted.Any(c => c is < '0' or > '9'))
            e.CancelCommand();
    }
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Blocks closing while apply is awaited, so the dialog cannot go away mid-save.
        if (busy) e.Cancel = true;
        base.OnClosing(e);
    }
    private async void SubmitClick(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        try
        {
            // Enable has no current passcode to check.
            if (action != HistoryPasscodeAction.Enable)
                HistoryLockStore.ValidateCode(CurrentBox.Password);
            if (action is HistoryPasscodeAction.Enable or HistoryPasscodeAction.Change)
            {
                HistoryLockStore.ValidateCode(NewBox.Password);
                if (NewBox.Password != ConfirmBox.Password)
                    throw new ArgumentException("The new passcodes do not match.");
            }
            // Busy is set only after local validation, so a validation error never leaves the
            // controls disabled.
            busy = true; CurrentBox.IsEnabled = NewBox.IsEnabled = ConfirmBox.IsEnabled =
                CancelButton.IsEnabled = SubmitButton.IsEnabled = false;
            ErrorMessage.Text = "Checking…";
            await apply(CurrentBox.Password, NewBox.Password);
            // Busy must be cleared before DialogResult is set, because setting it closes the
            // window and OnClosing would cancel that close while busy is still true.
            busy = false; DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Validation messages and errors of these two types from apply are shown as they are,
            // and the current passcode is cleared for a retry.
            ErrorMessage.Text = ex.Message;
            CurrentBox.Clear();
        }
        catch
        {
            // Any other failure shows a fixed message, and the typed passcodes are kept.
            ErrorMessage.Text = "The history lock could not be saved. Check access to your local Lorrolix data folder.";
        }
        finally
        {
            busy = false;
            CurrentBox.IsEnabled = NewBox.IsEnabled = ConfirmBox.IsEnabled =
                CancelButton.IsEnabled = SubmitButton.IsEnabled = true;
            // Focus returns to the first editable box only when the dialog stays open.
            if (DialogResult != true)
                (action == HistoryPasscodeAction.Enable ? (Control)NewBox : CurrentBox).Focus();
        }
    }
}
