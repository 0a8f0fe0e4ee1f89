/*
 * Builds the site controls dialog in one of two forms: a short notice when the tab shows no web
 * page, or the site's title, a line about private tabs or the origin, the site's permissions
 * policy text, and two action buttons with a status line. All site work comes in as delegates from
 * the caller. Each button first calls current, so a press made after the tab has moved to another
 * page only closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>
/// The controls of the site in the address bar: its permissions, clearing its data and the
/// permissions policy the site sends. The actions work only while the same page is showing.
/// </summary>
internal sealed class SiteControlsWindow : LorrolixStyledWindow
{
    protected override bool CanEscape => true;

    /// <summary>Without a web page there are no site controls; this says so.</summary>
    internal SiteControlsWindow(MainWindow owner) : base(owner, "Site controls", 440, 260, "bhimbetka-hunt.jpg")
    {
        var layout = new StackPanel { Margin = new Thickness(36, 4, 36, 24) };
        layout.Children.Add(Heading("No site here", 22));
        layout.Children.Add(Body("Site controls are for web pages. Open a website in this tab to see its permissions and data.", Muted, 13));
        Show(layout, true);
    }

    internal SiteControlsWindow(MainWindow owner, string origin, ImageSource? favicon, bool isPrivate, Func<bool> current,
        Action<string> openPermissions, Func<Task> clear, Func<string?> hostPolicy)
        : base(owner, "Site controls", 480, 420, "bhimbetka-hunt.jpg")
    {
        var layout = new StackPanel { Margin = new Thickness(36, 4, 36, 24) };
        layout.Children.Add(SiteTitle(origin, favicon));
        layout.Children.Add(Body(isPrivate ? "Private tab: permissions and data last until its window closes." : origin, Muted, 12.5));
        // hostPolicy is read once while the window is built, so the text does not follow later
        // changes; null or an empty string gives the no-policy sentence.
        var policy = Body(hostPolicy() is { Length: > 0 } source ? "The site's own permissions policy: " + source : "The site sends no permissions policy.", Muted, 12.5);
        policy.Margin = new Thickness(0, 10, 0, 0);
        layout.Children.Add(policy);
        var status = Body("", Muted, 12.5);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 22, 0, 10) };
        // Both branches close the window; the permissions page is opened for origin only while
        // current still returns true.
        var permissions = Secondary("Permissions", () => { if (current()) { openPermissions(origin); Close(); } else Close(); });
        permissions.Margin = new Thickness(0, 0, 10, 0);
        actions.Children.Add(permissions);
        actions.Children.Add(Secondary("Clear site data", async () =>
        {
            // When the page has changed, nothing is cleared and the status line is never touched.
            if (!current()) { Close(); return; }
            status.Text = "Clearing…";
            // Only InvalidOperationException and IOException are turned into status text; any
            // other exception is not caught here.
            try { await clear(); status.Text = "This site's cookies and stored data were cleared."; }
            catch (Exception error) when (error is InvalidOperationException or System.IO.IOException) { status.Text = error.Message; }
        }));
        layout.Children.Add(actions);
        layout.Children.Add(status);
        Show(layout, true);
        NativeToolAccessibility.Attach(this, layout, permissions);
    }
}
