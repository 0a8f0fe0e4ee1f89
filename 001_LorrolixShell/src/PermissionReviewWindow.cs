using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>
/// The permissions of one site: camera, microphone, location and notifications, each Ask, Allow or
/// Block, and a reset that puts all four back to Ask in Lorrolix and in Chromium.
/// </summary>
internal sealed class PermissionReviewWindow : LorrolixStyledWindow
{
    private static readonly PermissionDecision[] Decisions = [PermissionDecision.Ask, PermissionDecision.Allow, PermissionDecision.Block];

    protected override bool CanEscape => true;

    internal PermissionReviewWindow(MainWindow owner, string origin, ImageSource? favicon, bool isPrivate, IReadOnlyList<SitePermissionRule> rules,
        Func<string, SitePermission, PermissionDecision, Task> change, Func<Task> reset)
        : base(owner, "Site permissions", 500, 520, "bhimbetka-hunt.jpg")
    {
        var layout = new StackPanel { Margin = new Thickness(36, 4, 36, 24) };
        layout.Children.Add(SiteTitle(origin, favicon));
        layout.Children.Add(Body(isPrivate ? "Private tab: these choices are forgotten when its window closes." : "Saved for this site in this profile.", Muted, 12.5));
        var status = Body("", Muted, 12.5);
        var boxes = new List<ComboBox>();
        foreach (var permission in Enum.GetValues<SitePermission>())
        {
            var row = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
            var decision = rules.LastOrDefault(rule => rule.TopOrigin == origin && rule.RequestingOrigin == origin && rule.Capability == permission)?.Decision ?? PermissionDecision.Ask;
            var box = new ComboBox { ItemsSource = Decisions, SelectedItem = decision, Width = 120 };
            System.Windows.Automation.AutomationProperties.SetName(box, PermissionArt.Name(permission));
            box.SelectionChanged += async (_, _) =>
            {
                try { await change(origin, permission, (PermissionDecision)box.SelectedItem); status.Text = PermissionArt.Name(permission) + ": " + box.SelectedItem + "."; }
                catch (Exception error) when (error is InvalidOperationException or System.IO.IOException) { status.Text = error.Message; }
            };
            boxes.Add(box);
            DockPanel.SetDock(box, Dock.Right);
            row.Children.Add(box);
            var label = PermissionArt.Badge(PermissionArt.Icon(PermissionArt.Glyph(permission)), 34);
            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            var name = Body(PermissionArt.Name(permission), Ink, 13.5);
            name.Margin = new Thickness(12, 6, 0, 0);
            row.Children.Add(name);
            layout.Children.Add(row);
        }
        var resetAll = Secondary("Reset all to Ask", async () =>
        {
            try
            {
                foreach (var box in boxes) box.SelectedItem = PermissionDecision.Ask;
                await reset();
                status.Text = "Every permission of this site asks again.";
            }
            catch (Exception error) when (error is InvalidOperationException or NotSupportedException) { status.Text = error.Message; }
        });
        resetAll.Margin = new Thickness(0, 22, 0, 10);
        resetAll.HorizontalAlignment = HorizontalAlignment.Left;
        layout.Children.Add(resetAll);
        layout.Children.Add(status);
        Show(new ScrollViewer { Content = layout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        NativeToolAccessibility.Attach(this, layout, boxes[0]);
    }
}
