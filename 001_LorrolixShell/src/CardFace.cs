/*
 * Draws a saved card as a rounded panel in the proportions of a real card: the label and network
 * at the top, then the number above the holder's name and expiry at the bottom. Every size comes
 * from the width through one scale factor, so the face can be drawn at any width. The number block
 * is kept in a field so Show can switch it between masked and full digits without rebuilding the
 * face.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>
/// One saved card drawn the way it looks in the hand: label, number, holder and expiry over a
/// colour of its network. The number shows only its last four digits until Show(true).
/// </summary>
internal sealed class CardFace : Border
{
    private readonly SavedCard card;
    private readonly TextBlock number;

    internal CardFace(SavedCard card, double width)
    {
        this.card = card;
        Width = width;
        // 1.586 is the width-to-height ratio of a standard bank card, so a width of 300 gives a
        // height of 189.
        Height = Math.Round(width / 1.586);
        CornerRadius = new CornerRadius(width / 22);
        BorderThickness = new Thickness(1);
        BorderBrush = LorrolixStyledWindow.Line;
        Padding = new Thickness(width / 14);
        Background = new LinearGradientBrush(Tint(card.Brand), Colors.Black, 35) { Opacity = 0.9 };
        // Font sizes are given for a face 300 wide; at a width of 150, the number's size 19
        // becomes 9.5.
        var scale = width / 300;
        TextBlock Line(string text, double size, Brush brush, FontFamily font) => new()
        {
            Text = text, FontSize = size * scale, Foreground = brush, FontFamily = font, TextTrimming = TextTrimming.CharacterEllipsis
        };
        number = Line("", 19, LorrolixStyledWindow.Ink, LorrolixStyledWindow.Display);
        number.Margin = new Thickness(0, 0, 0, 10 * scale);
        // The number starts masked, and only a call to Show(true) reveals all the digits.
        Show(false);
        // LastChildFill is off, so the number is docked at the bottom above the holder row instead
        // of filling the middle.
        var layout = new DockPanel { LastChildFill = false };
        var top = new DockPanel();
        var brand = Line(card.Brand, 13, LorrolixStyledWindow.Ink, LorrolixStyledWindow.UiFont);
        brand.FontWeight = FontWeights.SemiBold;
        DockPanel.SetDock(brand, Dock.Right);
        top.Children.Add(brand);
        top.Children.Add(Line(card.Label, 13, LorrolixStyledWindow.Muted, LorrolixStyledWindow.UiFont));
        DockPanel.SetDock(top, Dock.Top);
        layout.Children.Add(top);
        var bottom = new DockPanel();
        var expiry = Line(card.Month is >= 1 and <= 12 && card.Year > 0 ? $"{card.Month:00}/{card.Year % 100:00}" : "", 13, LorrolixStyledWindow.Ink, LorrolixStyledWindow.UiFont);
        DockPanel.SetDock(expiry, Dock.Right);
        bottom.Children.Add(expiry);
        bottom.Children.Add(Line(card.Name.ToUpperInvariant(), 13, LorrolixStyledWindow.Ink, LorrolixStyledWindow.UiFont));
        DockPanel.SetDock(bottom, Dock.Bottom);
        layout.Children.Add(bottom);
        DockPanel.SetDock(number, Dock.Bottom);
        layout.Children.Add(number);
        Child = layout;
        // The accessible name gives only the network and the last four digits, even while the full
        // number is shown.
        System.Windows.Automation.AutomationProperties.SetName(this, card.Brand + " card ending in " + card.Last4);
    }

    /// <summary>The whole number in groups of four, or only its last four digits.</summary>
    internal void Show(bool whole) => number.Text = whole
        ? string.Join(" ", card.Number.Chunk(4).Select(group => new string(group)))
        : "•••• •••• •••• " + card.Last4;

    /// <summary>
    /// Any network not named here, including an empty one, gets the neutral fallback tint; the tint
    /// fades to black across the face at 35 degrees.
    /// </summary>
    private static Color Tint(string brand) => (Color)ColorConverter.ConvertFromString(brand switch
    {
        "Visa" => "#FF1A3C8C",
        "Mastercard" => "#FF8C3A1A",
        "American Express" => "#FF1A6E78",
        "Discover" => "#FF8C5A1A",
        _ => "#FF4A4038",
    });
}
