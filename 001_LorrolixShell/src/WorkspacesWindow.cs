/*
 * Lists saved workspaces and runs save, open and delete against the store. Store calls run on the
 * thread pool with the window's Lifetime token, and saving or deleting ends with RefreshAsync,
 * which rebuilds the list from store.List. Open and Delete act on the record BoundRecord finds for
 * the list's selection and return without one.
 */
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>
/// Saved workspaces: save this window's website tabs under a name, open a saved one here or in a
/// new window (its tabs asleep until chosen), or delete one.
/// </summary>
internal sealed class WorkspacesWindow : StudyToolWindow
{
    private readonly WorkspaceStore store;
    private readonly ListBox list;

    internal WorkspacesWindow(MainWindow owner, WorkspaceStore store)
        : base(owner, "Workspaces", "Save the website tabs of this window, with their groups and split view, and open them again later. Private, local and sign-in pages are left out.")
    {
        this.store = store;
        var name = Input("Name for the current tabs", "", 80);
        Body.Children.Add(Button("Save current tabs", async () =>
        {
            var (workspace, summary) = owner.CaptureNamedWorkspace(name.Text);
            // Capturing runs on the UI thread; only the store write moves off it.
            await Task.Run(() => store.Save(workspace), Lifetime.Token);
            Status.Text = summary;
            name.Clear();
            await RefreshAsync();
        }));
        list = Library("Saved workspaces", nameof(Shown.Label));
        Body.Children.Add(Button("Open here", () => OpenAsync(false)));
        Body.Children.Add(Button("Open in a new window", () => OpenAsync(true)));
        Body.Children.Add(Button("Delete", async () =>
        {
            if (BoundRecord(Items(), list) is not { } chosen) return;
            await Task.Run(() => store.Delete(chosen.Workspace.Id), Lifetime.Token);
            Status.Text = "Deleted “" + chosen.Workspace.Name + "”.";
            await RefreshAsync();
        }));
        Loaded += async (_, _) => { try { await RefreshAsync(); } catch (Exception error) { Status.Text = "Workspaces could not be read. " + error.Message; } };
    }

    /// <summary>
    /// Before the first refresh ItemsSource is null, which reads here as an empty array.
    /// </summary>
    private Shown[] Items() => list.ItemsSource as Shown[] ?? [];

    private async Task OpenAsync(bool newWindow)
    {
        if (BoundRecord(Items(), list) is not { } chosen) return;
        Status.Text = "Opening “" + chosen.Workspace.Name + "”…";
        Status.Text = await ((MainWindow)Owner).RestoreNamedWorkspaceAsync(chosen.Workspace, newWindow, Lifetime.Token);
    }

    private async Task RefreshAsync()
    {
        var saved = await Task.Run(store.List, Lifetime.Token);
        // Leaves the list alone when the window was retired while the store was being read.
        if (Retired) return;
        list.ItemsSource = saved.Select(workspace => new Shown(workspace)).ToArray();
        // Set only when Status is empty, so a message such as a deletion notice is not
        // overwritten.
        if (saved.Length == 0 && Status.Text.Length == 0) Status.Text = "No saved workspaces yet.";
    }

    private sealed record Shown(SavedWorkspace Workspace)
    {
        /// <summary>
        /// Shown in the list through the Label path passed to Library; the time is converted to
        /// local time in short date and time form.
        /// </summary>
        public string Label => $"{Workspace.Name} · {Workspace.Tabs.Count} tabs · {Workspace.ModifiedAt.ToLocalTime():g}";
    }
}
