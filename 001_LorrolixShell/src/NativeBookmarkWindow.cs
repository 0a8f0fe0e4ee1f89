using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>
/// Base for the owned tool windows of a browser window (mods, media, profile tools): the owner's
/// Chrome* resources and fonts, centred on the owner, out of the taskbar, with the installer
/// frame unless a window draws its own. Subclasses set Content.
/// </summary>
internal class NativeBookmarkWindow : Window
{
    protected virtual bool UsesInstallerFrame => true;

    internal NativeBookmarkWindow(Window owner, string title)
    {
        Owner = owner;
        Title = title;
        Icon = owner.Icon;
        FontFamily = LorrolixStyledWindow.UiFont;
        FontSize = 13;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Resources.MergedDictionaries.Add(owner.Resources);
        if (UsesInstallerFrame) InstallerToolChrome.Adopt(this);
        SetResourceReference(BackgroundProperty, "ChromePanel");
        SetResourceReference(ForegroundProperty, "ChromeText");
    }

    /// <summary>Secondary labels are smaller and in the secondary text colour.</summary>
    protected static TextBlock Label(string text, bool secondary)
    {
        var label = new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, FontSize = secondary ? 12 : 13.5,
            Margin = new Thickness(0, 0, 0, 8),
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, secondary ? "ChromeSecondaryText" : "ChromeText");
        return label;
    }

    protected static Button ActionButton(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, MinHeight = 34, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 8) };
        AutomationProperties.SetName(button, text);
        button.Click += click;
        return button;
    }

    protected static TextBox Input(string value, string automationName, int max)
    {
        var box = new TextBox { Text = value, MaxLength = max, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 8) };
        box.SetResourceReference(BackgroundProperty, "ChromeInput");
        box.SetResourceReference(ForegroundProperty, "ChromeText");
        box.SetResourceReference(TextBox.CaretBrushProperty, "ChromeText");
        box.SetResourceReference(BorderBrushProperty, "ChromeDivider");
        AutomationProperties.SetName(box, automationName);
        return box;
    }

    protected static ListBox ThemedList(string name)
    {
        var list = new ListBox { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        list.SetResourceReference(BackgroundProperty, "ChromeInput");
        list.SetResourceReference(ForegroundProperty, "ChromeText");
        list.SetResourceReference(BorderBrushProperty, "ChromeDivider");
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(list, name);
        return list;
    }
}
