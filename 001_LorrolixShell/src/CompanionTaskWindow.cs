/*
 * A small dialog asks for the companion's task in a multi-line box and returns the text through
 * Task. Send trims the text and closes with a true result only when something is left, and Escape
 * closes the dialog without one.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>Asks what the cave companion should hunt for; Task holds the words once sent.</summary>
internal sealed class CompanionTaskWindow : LorrolixStyledWindow
{
    internal string Task { get; private set; } = "";

    protected override bool CanEscape => true;

    internal CompanionTaskWindow(MainWindow owner, string agent) : base(owner, "Give a task", 480, 340, "bhimbetka-hunt.jpg")
    {
        var layout = new StackPanel { Margin = new Thickness(36, 4, 36, 24) };
        layout.Children.Add(Heading("What should we hunt for?", 22));
        layout.Children.Add(Body(agent + " reads your open pages and answers in AI Hunting.", Muted, 13));
        var words = new TextBox { MaxLength = 2000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, Padding = new Thickness(10) };
        System.Windows.Automation.AutomationProperties.SetName(words, "Task");
        var field = Round(words);
        field.Margin = new Thickness(0, 14, 0, 16);
        layout.Children.Add(field);
        // An empty or all-space entry leaves the dialog open, but Task is still set to the empty
        // string.
        var send = Primary("Send", () => { Task = words.Text.Trim(); if (Task.Length > 0) DialogResult = true; });
        send.HorizontalAlignment = HorizontalAlignment.Right;
        layout.Children.Add(send);
        Show(layout);
        // Focus waits for Loaded, because the box can take focus only once the window is shown.
        Loaded += (_, _) => words.Focus();
    }
}
