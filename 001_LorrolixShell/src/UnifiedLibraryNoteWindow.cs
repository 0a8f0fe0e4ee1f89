/*
 * Shows one saved page note as a read-only window. The source title, address and local change time
 * sit at the top, two action buttons sit at the bottom, and the quoted text with its note sits in
 * between. Each button closes the window before running its callback.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>Saved page note with its actions beside the reader.</summary>
internal sealed class UnifiedLibraryNoteWindow : EverydayToolWindow
{
    internal UnifiedLibraryNoteWindow(MainWindow owner, PageAnnotation annotation,
        Action openSource, Action manage) : base(owner, "Saved page note", 720, 590)
    {
        // Resource references make the colours follow theme resources that change while the window
        // is open.
        SetResourceReference(BackgroundProperty, "ChromePanel");
        SetResourceReference(ForegroundProperty, "ChromeText");
        var title = Label(annotation.Source.Title, true);
        title.SetResourceReference(TextBlock.ForegroundProperty, "ChromeText");
        DockPanel.SetDock(title, Dock.Top); Body.Children.Add(title);
        // The change time is shown in local time using the short date and time pattern "g".
        var source = Label(annotation.Source.Address + " · " + annotation.ModifiedAt.LocalDateTime.ToString("g"), false);
        source.SetResourceReference(TextBlock.ForegroundProperty, "ChromeSecondaryText");
        DockPanel.SetDock(source, Dock.Top); Body.Children.Add(source);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        actions.Children.Add(ActionButton("Open source", () => { Close(); openSource(); }));
        actions.Children.Add(ActionButton("Manage page notes", () => { Close(); manage(); }));
        DockPanel.SetDock(actions, Dock.Bottom); Body.Children.Add(actions);
        // The text box is added after the docked items, and the quote and note are shown under
        // plain QUOTE and NOTE headings.
        var text = new TextBox
        {
            Text = "QUOTE\n" + annotation.Anchor.Exact + "\n\nNOTE\n" + annotation.Note,
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        text.SetResourceReference(BackgroundProperty, "ChromeInput");
        text.SetResourceReference(ForegroundProperty, "ChromeText");
        AutomationProperties.SetName(text, "Saved quote and note");
        Body.Children.Add(text);
    }
}
