/*
 * Shows an installed extension's facts as read-only text boxes in a modal dialog, then gives
 * keyboard focus back to the element that had it. The constructor is private, so Show is the only
 * way in. Show records the focused element, blocks in ShowDialog until the dialog closes and then
 * restores focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrolix.Shell;

/// <summary>The details of an installed extension, over the extension list; closing it puts keyboard focus back where it was.</summary>
internal sealed class ExtensionDetailsOverlay : NativeBookmarkWindow
{
    private ExtensionDetailsOverlay(Window owner, InstalledExtension extension) : base(owner, extension.Name)
    {
        Width = 480; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        var fields = new StackPanel { Margin = new Thickness(22) };
        fields.Children.Add(Label(extension.Name, false));
        // Each pair becomes a caption and a wrapping read-only box, so long values such as
        // permissions and addresses wrap instead of being cut off; empty permissions and missing
        // page addresses show a phrase in place of an empty box.
        foreach (var (name, value) in new[]
        {
            ("State", extension.IsDisabled ? "Off" : "On"), ("Version", extension.Version), ("Manifest version", extension.ManifestVersion.ToString()),
            ("Identifier", extension.Id), ("Can use", extension.Permissions.Length == 0 ? "Nothing beyond its own pages" : extension.Permissions),
            ("Options page", string.IsNullOrEmpty(extension.OptionsAddress) ? "None" : extension.OptionsAddress),
            ("Toolbar page", string.IsNullOrEmpty(extension.PopupAddress) ? "None" : extension.PopupAddress),
        })
        {
            fields.Children.Add(Label(name, true));
            var text = Input(value, name, 0);
            text.IsReadOnly = true;
            text.TextWrapping = TextWrapping.Wrap;
            fields.Children.Add(text);
        }
        var close = ActionButton("Close", (_, _) => Close());
        // One button answers both Enter and Escape, so either key closes the dialog.
        close.IsCancel = close.IsDefault = true;
        close.HorizontalAlignment = HorizontalAlignment.Right;
        fields.Children.Add(close);
        Content = fields;
        NativeToolAccessibility.Attach(this, fields, close);
    }

    /// <param name="focus">The row action the extension list was last built for.</param>
    internal static void Show(MainWindow owner, InstalledExtension extension, string focus)
    {
        // Read before the dialog opens, because opening it moves keyboard focus into the dialog.
        var returnTo = Keyboard.FocusedElement;
        new ExtensionDetailsOverlay(owner, extension).ShowDialog();
        // If nothing had focus before, nothing is focused afterwards.
        returnTo?.Focus();
    }
}
