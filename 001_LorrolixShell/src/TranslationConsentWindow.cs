/*
 * Shows, before anything is sent to Google Translate, the exact selected text or page URL that
 * will be shared, plus an extra warning for private tabs. It then lets the user choose a target
 * language. Confirming stores that language's code in TargetLanguage and sets DialogResult to
 * true, while Cancel just closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Lorrolix.Shell;

sealed class TranslationConsentWindow : EverydayToolWindow
{
    /// <summary>
    /// Set only by the confirm button, so it stays null when the dialog is cancelled or closed.
    /// </summary>
    internal string TargetLanguage { get; private set; }

    internal TranslationConsentWindow(Window owner, string source, bool selection, bool isPrivate) : base(owner, "Online translation", 600, 570)
    {
        var panel = new StackPanel();
        panel.Children.Add(Label(selection ? "Translate selected text" : "Translate this page", true));
        panel.Children.Add(Label(selection ?
            "Continuing opens Google Translate online and sends the exact selected text below to Google. The source tab stays open." :
            "Continuing opens Google Translate online and sends the full page URL below to Google. Google may retrieve the page; signed access in its URL may be shared. The source tab stays open.", false));
        if (isPrivate) panel.Children.Add(Label("This also shares data with Google from a private tab. The new translation tab remains private.", false));
        // The source length is passed but never below 1, so an empty source still yields 1.
        var content = Input(selection ? "Text to send to Google" : "Page URL to send to Google", Math.Max(source.Length, 1));
        content.IsReadOnly = true; content.Text = source; content.TextWrapping = TextWrapping.Wrap; content.VerticalContentAlignment = VerticalAlignment.Top;
        content.Height = 160; content.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        panel.Children.Add(content);
        panel.Children.Add(Label("Translate to", false));
        // Names keep the order of TranslationRequest.Languages, so the selected index maps
        // straight back to the matching entry's Code.
        var language = new ComboBox { ItemsSource = TranslationRequest.Languages.Select(item => item.Name).ToArray(), SelectedIndex = 0,
            Margin = new Thickness(0, 0, 0, 12), MinHeight = 32 };
        language.Style = BrowserToolsTheme.ComboStyle;
        AutomationProperties.SetName(language, "Translation target language");
        panel.Children.Add(language);
        var actions = new WrapPanel();
        actions.Children.Add(ActionButton("Open Google Translate", () => {
            // Guards against no selection, which would otherwise index the array at -1.
            if (language.SelectedIndex < 0) return;
            TargetLanguage = TranslationRequest.Languages[language.SelectedIndex].Code;
            // In a modal WPF dialog, setting DialogResult also closes the window.
            DialogResult = true;
        }));
        actions.Children.Add(ActionButton("Cancel", Close));
        panel.Children.Add(actions);
        // The scroll viewer lets the panel scroll when it is taller than the window.
        Body.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }
}
