/*
 * Builds a scrolling column of release notes from a ReleaseSummary: the header, the build, each
 * chapter, then the four fixed lists. Section adds each of these only when it has content. The
 * buttons are docked below the notes. After the window closes, the owner can read WasPresented and
 * OpenUpdatesRequested to learn whether it was seen and whether Updates was asked for.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>
/// The "what's new" dialog for the installed release: its chapters and the new, fixed, removed
/// and planned lists. "See updates" asks the owner to open the Updates settings after closing.
/// </summary>
internal sealed class ReleaseAnnouncementWindow : LorrolixStyledWindow
{
    internal FrameworkElement ReleaseContent { get; }
    /// <summary>True once the window has drawn its content.</summary>
    internal bool WasPresented { get; private set; }
    internal bool OpenUpdatesRequested { get; private set; }
    protected override bool CanEscape => true;

    internal ReleaseAnnouncementWindow(MainWindow owner, ReleaseSummary summary)
        : base(owner, "What's new", 620, 640, "bhimbetka-horse.jpg")
    {
        var notes = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        notes.Children.Add(Heading(summary.Header, 26));
        notes.Children.Add(Body("Version " + summary.CurrentBuild, Muted, 12.5));
        // Chapters may carry free text as well as points; the four lists after them pass points
        // only.
        foreach (var chapter in summary.Chapters) Section(notes, chapter.Title, chapter.Points, chapter.Text);
        Section(notes, ReleaseSummary.FeaturesHeading, summary.NewFeatures);
        Section(notes, ReleaseSummary.FixesHeading, summary.Fixes);
        Section(notes, ReleaseSummary.RemovedHeading, summary.Removed);
        Section(notes, ReleaseSummary.PlansHeading, summary.NextPlans);
        var layout = new DockPanel { Margin = new Thickness(36, 0, 28, 24) };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // The flag is set before Close, so it is already true when the owner reads it after the
        // window closes.
        var updates = Secondary("See updates", () => { OpenUpdatesRequested = true; Close(); });
        updates.Margin = new Thickness(0, 0, 10, 0);
        actions.Children.Add(updates);
        var done = Primary("Got it", Close);
        done.IsDefault = true;
        actions.Children.Add(done);
        // The actions are added first and docked to the bottom, so the scroll viewer added last
        // fills the remaining space.
        DockPanel.SetDock(actions, Dock.Bottom);
        layout.Children.Add(actions);
        layout.Children.Add(new ScrollViewer { Content = notes, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        ReleaseContent = layout;
        Show(layout);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        // ContentRendered fires after the first render, so this marks a dialog that actually
        // appeared on screen.
        WasPresented = true;
        base.OnContentRendered(e);
    }

    /// <summary>Empty sections are left out.</summary>
    private static void Section(Panel notes, string heading, string[] points, string text = "")
    {
        // With neither points nor text, not even the heading is added.
        if (points.Length == 0 && text.Length == 0) return;
        var title = Heading(heading, 17);
        title.Margin = new Thickness(0, 18, 0, 4);
        notes.Children.Add(title);
        if (text.Length > 0) notes.Children.Add(Body(text, Muted, 13.5));
        foreach (var point in points) notes.Children.Add(Body("•  " + point, Ink, 13.5));
    }
}
