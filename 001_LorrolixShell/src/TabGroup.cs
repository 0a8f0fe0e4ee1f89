using System.ComponentModel;
using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>A named, collapsible group of tabs in the strip. Private tabs only join private groups.</summary>
internal sealed class TabGroup(string id, string name, bool isPrivate) : INotifyPropertyChanged
{
    private string name = name;
    private bool isCollapsed;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal string Id { get; } = id;
    internal bool IsPrivate { get; } = isPrivate;
    /// <summary>What BrowserTab.GroupAccent shows for the group's tabs; groups take no colour of their own.</summary>
    public Brush Accent => Brushes.Transparent;

    public string Name
    {
        get => name;
        set { name = value; PropertyChanged?.Invoke(this, new(nameof(Name))); }
    }

    public bool IsCollapsed
    {
        get => isCollapsed;
        set { isCollapsed = value; PropertyChanged?.Invoke(this, new(nameof(IsCollapsed))); }
    }

    /// <summary>The strip tabs in the group, counted each time the strip is rebuilt.</summary>
    public int MemberCount { get; set; }

    /// <summary>Tells bindings that every property may have changed.</summary>
    internal void Refresh() => PropertyChanged?.Invoke(this, new(string.Empty));
}
