/*
 * A dialog adds or edits one payment card in the vault's styled window. Its four text fields start
 * from the card being edited, or empty for a new one. Save checks the number and the expiry,
 * writes Result and sets DialogResult to true; any failed check shows a message instead and keeps
 * the dialog open.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>
/// Adds or edits one card. Result is set only when the fields make a valid card; the security
/// code is never asked for.
/// </summary>
internal sealed class CardEditWindow : VaultWindow
{
    internal SavedCard? Result { get; private set; }

    internal CardEditWindow(Window owner, SavedCard? card, string title) : base(owner, "Payment cards", 440, 560)
    {
        var layout = new StackPanel { Width = 340, HorizontalAlignment = HorizontalAlignment.Center };
        layout.Children.Add(Heading(title, 22));
        layout.Children.Add(Small("Kept encrypted in your card vault on this computer.", 2));
        // Local helper that adds a caption and a rounded box to the layout in call order, so the
        // fields appear in the order they are created below.
        TextBox Field(string label, string value, int length)
        {
            var caption = Body(label, Muted, 12.5);
            caption.Margin = new Thickness(0, 14, 0, 6);
            layout.Children.Add(caption);
            var box = new TextBox { Text = value, MaxLength = length };
            System.Windows.Automation.AutomationProperties.SetName(box, label);
            layout.Children.Add(Round(box));
            return box;
        }
        var label = Field("Name for this card", card?.Label ?? "", 40);
        var name = Field("Name on the card", card?.Name ?? "", 80);
        var number = Field("Card number", card?.Number ?? "", 40);
        // Month 3 and year 2027 show as 03/27; a card without a valid month or a positive year
        // shows an empty field.
        var expiry = Field("Expiry (MM/YY)", card is { Month: >= 1 and <= 12, Year: > 0 } ? $"{card.Month:00}/{card.Year % 100:00}" : "", 7);
        var problem = Small("", 10);
        layout.Children.Add(problem);
        var save = Primary("Save", () =>
        {
            var digits = CardNumbers.Digits(number.Text);
            if (!CardNumbers.IsValid(digits)) { problem.Text = "That card number is not valid."; return; }
            var parts = expiry.Text.Split('/', StringSplitOptions.TrimEntries);
            int month = 0, year = 0;
            // An empty expiry is accepted and saved as month 0 and year 0. Otherwise, a year under
            // 100 gets 2000 added inside the check, so 03/27 becomes March 2027, and the year must
            // lie between this year and thirty years ahead.
            if (expiry.Text.Trim().Length > 0 && (parts.Length != 2 || !int.TryParse(parts[0], out month) || !int.TryParse(parts[1], out year)
                || month is < 1 or > 12 || (year += year < 100 ? 2000 : 0) < DateTime.Now.Year || year > DateTime.Now.Year + 30))
            {
                problem.Text = "Write the expiry as MM/YY, for a date that has not passed.";
                return;
            }
            // Keeps the edited card's Id, and a new card gets an empty Id; the number is stored as
            // the digits that CardNumbers.Digits returned.
            Result = new SavedCard(card?.Id ?? "", label.Text.Trim(), name.Text.Trim(), digits, month, year);
            DialogResult = true;
        });
        save.Margin = new Thickness(0, 18, 0, 0);
        save.IsDefault = true;
        layout.Children.Add(save);
        Show(new ScrollViewer { Content = layout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, true);
        // A new card starts at its label field; an existing one starts at the number.
        Loaded += (_, _) => (card is null ? label : number).Focus();
    }
}
