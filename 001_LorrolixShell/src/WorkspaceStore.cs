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

/// <summary>
/// The saved workspaces of this profile, in workspaces.json. Only ordinary website tabs are kept,
/// and every record is validated again on read and before it is restored.
/// </summary>
internal sealed class WorkspaceStore
{
    internal const int MaximumWorkspaces = 50;
    internal const int MaximumTabs = 100;
    private readonly object gate = new();
    private readonly BoundedProfileStore<SavedWorkspace> store = new("workspaces.json", MaximumWorkspaces, 16L * 1024 * 1024, IsValid);

    /// <summary>Newest first.</summary>
    internal SavedWorkspace[] List() => store.Read().OrderByDescending(workspace => workspace.ModifiedAt).ToArray();

    /// <summary>Adds the workspace, or replaces the one with the same id.</summary>
    internal void Save(SavedWorkspace workspace)
    {
        workspace = Validate(workspace);
        lock (gate)
        {
            var generation = store.Generation;
            store.Write(store.Read().Where(saved => saved.Id != workspace.Id).Prepend(workspace), generation);
        }
    }

    internal void Delete(string id)
    {
        lock (gate)
        {
            var generation = store.Generation;
            store.Write(store.Read().Where(saved => saved.Id != id), generation);
        }
    }

    /// <summary>
    /// Ordinary web pages only: http or https with a host, no sign-in details, at most 8,192
    /// characters. Local files, internal pages and addresses carrying credentials are refused.
    /// </summary>
    internal static bool TryNormalizeAddress(string? address, out string normalized)
    {
        normalized = "";
        if (address is null || address.Length > 8192 || !Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0 || uri.UserInfo.Length > 0) return false;
        normalized = uri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Returns the workspace with its name trimmed and its addresses normalized, or throws
    /// ArgumentException saying what is wrong: the name (1 to 80 characters), the tabs (1 to 100
    /// website tabs with titles of up to 512 characters), or the arrangement (an active index and a
    /// split pair inside the list, a split ratio from 0.1 to 0.9).
    /// </summary>
    internal static SavedWorkspace Validate(SavedWorkspace? workspace)
    {
        if (workspace is null || !Guid.TryParseExact(workspace.Id, "N", out _)) throw new ArgumentException("This workspace is damaged.");
        var name = workspace.Name?.Trim() ?? "";
        if (name.Length is < 1 or > 80 || name.Any(char.IsControl)) throw new ArgumentException("Use a workspace name of 1 to 80 characters.");
        if (workspace.Tabs is not { Count: > 0 and <= MaximumTabs }) throw new ArgumentException("A workspace holds 1 to 100 website tabs.");
        var tabs = new List<WorkspaceTab>();
        foreach (var tab in workspace.Tabs)
        {
            if (tab is null || !TryNormalizeAddress(tab.Address, out var address) || tab.Title is null || tab.Title.Length > 512
                || tab.Title.Any(char.IsControl) || tab.GroupKey?.Length > 64 || tab.GroupName?.Length > 80 || tab.GroupName?.Any(char.IsControl) == true)
                throw new ArgumentException("A saved tab is not an ordinary website tab.");
            tabs.Add(tab with { Address = address });
        }
        bool Inside(int? index) => index is null || index >= 0 && index < tabs.Count;
        if (workspace.ActiveIndex < 0 || workspace.ActiveIndex >= tabs.Count || !Inside(workspace.SplitLeft) || !Inside(workspace.SplitRight)
            || workspace.SplitLeft.HasValue != workspace.SplitRight.HasValue || workspace.SplitLeft is { } left && left == workspace.SplitRight
            || !double.IsFinite(workspace.SplitRatio) || workspace.SplitRatio is < .1 or > .9)
            throw new ArgumentException("The saved tab arrangement is not valid.");
        return workspace with { Name = name, Tabs = tabs.AsReadOnly() };
    }

    private static bool IsValid(SavedWorkspace workspace)
    {
        try { Validate(workspace); return true; }
        catch (ArgumentException) { return false; }
    }
}
