using System.ComponentModel;
using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>A named, collapsible group of tabs in the strip. Private tabs only join private groups.</summary>
internal sealed class TabGroup(string id, string name, bool isPrivate) : INotifyPropertyChanged
{
    private static readonly Brush[] Accents = new[] { "#FF7FA7D9", "#FFD98F7F", "#FF8FC98F", "#FFD9C27F", "#FFB58FD9", "#FF7FC9C9" }
        .Select(hex => (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)).GetAsFrozen()).ToArray();
    private string name = name;
    private bool isCollapsed;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal string Id { get; } = id;
    internal bool IsPrivate { get; } = isPrivate;
    /// <summary>Chosen from the id, so a restored group keeps its colour.</summary>
    public Brush Accent => Accents[id.Sum(character => character) % Accents.Length];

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
