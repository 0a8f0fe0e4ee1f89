using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Lorrolix.Shell;

/// <summary>
/// The performance panel (Shift+Esc): this window's tabs with their state and script memory, read
/// again every two seconds while the panel is open.
/// </summary>
internal sealed class PerformancePanelWindow : EverydayToolWindow
{
    private readonly Func<IReadOnlyList<PerformanceTabRow>> read;
    private readonly TextBlock summary = Label("", false);
    private readonly ListBox rows = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };

    internal PerformancePanelWindow(MainWindow owner, Func<IReadOnlyList<PerformanceTabRow>> read, Action openSettings) : base(owner, "Performance", 560, 560)
    {
        this.read = read;
        DockPanel.SetDock(summary, Dock.Top);
        var settings = ActionButton("Performance settings", openSettings);
        settings.HorizontalAlignment = HorizontalAlignment.Left;
        DockPanel.SetDock(settings, Dock.Bottom);
        Body.Children.Add(summary);
        Body.Children.Add(settings);
        Body.Children.Add(rows);
        timer.Tick += (_, _) => Refresh();
        Loaded += (_, _) => { Refresh(); timer.Start(); };
        Closed += (_, _) => timer.Stop();
    }

    private void Refresh()
    {
        var tabs = read();
        summary.Text = BrowserHealthSummary.From(tabs).Description;
        rows.ItemsSource = tabs.Select(tab => tab.Title + " — " + tab.State
            + (tab.JsHeapBytes is { } heap ? " — " + PerformanceProcessRow.FormatBytes(heap) + " script memory" : "")).ToArray();
    }
}
