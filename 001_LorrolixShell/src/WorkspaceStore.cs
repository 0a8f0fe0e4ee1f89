using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrolix.Shell;

/// <summary>
/// A persisted tab with its address and display title.
/// </summary>
internal sealed record WorkspaceTab(
    string Address,
    string Title,
    bool IsPinned = false,
    bool IsVertical = false,
    string? GroupKey = null,
    string? GroupName = null,
    bool GroupCollapsed = false);

/// <summary>
/// One user-saved tab set. The split indexes may be null.
/// </summary>
internal sealed record SavedWorkspace(
    string Id,
    string Name,
    DateTimeOffset ModifiedAt,
    IReadOnlyList<WorkspaceTab> Tabs,
    int ActiveIndex = 0,
    int? SplitLeft = null,
    int? SplitRight = null,
    double SplitRatio = 0.5,
    bool VerticalSidebarOpen = false);
