/*
 * Shows imported shortcut covers in a list, each with a small preview, its kind, size, shortcut
 * use count and a short id, all read from the media store and the shortcut store. Refresh rebuilds
 * the list and a map from each row to its asset; Choose and Remove look up the selected row in
 * that map. In select mode, Choose takes a lease on the chosen cover, exposes it as Selected and
 * closes the dialog. Remove leaves it to the store to delete an unused cover, then reloads the
 * list, and every failure is shown as status text.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Lorrolix.Shell;

internal sealed record ShortcutMediaImport(ShortcutAsset Asset, IDisposable Lease);

// A picker and cover-set manager for imported shortcut covers.
internal sealed partial class ShortcutMediaLibraryWindow : NativeBookmarkWindow
{
    /// <summary>
    /// Rebuilt together with the list on each Refresh, so it only holds the rows currently shown.
    /// </summary>
    private readonly Dictionary<ListBoxItem, ShortcutAsset> items = new();
    private readonly ShortcutMediaStore media;
    private readonly HomeShortcutStore shortcuts;
    private readonly ListBox list;
    private readonly TextBlock status;
    /// <summary>
    /// Only in select mode is the button for using a cover added, and Choose refuses to act without
    /// it.
    /// </summary>
    private readonly bool selecting;
    private readonly WrapPanel actions;
    private readonly Button cancelImport;
    private CancellationTokenSource? importCancellation;
    internal ShortcutMediaImport? Selected { get; private set; }
    internal ShortcutMediaLibraryWindow(MainWindow owner, ShortcutMediaStore media, HomeShortcutStore shortcuts, bool select)
        : base(owner, "Shortcut media library")
    {
        this.media = media;
        this.shortcuts = shortcuts;
        selecting = select;
        Width = 580; Height = 550; MinWidth = 420; MinHeight = 380;
        Grid layout = new() { Margin = new(20) };
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Header and button rows size to their content, and the list takes the remaining height.
        layout.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.Children.Add(Label("Local picture and muted animation covers · 64 sets / 128 MB maximum", true));
        list = ThemedList("Imported shortcut covers"); list.Margin = new(0, 10, 0, 12); Grid.SetRow(list, 1); layout.Children.Add(list);
        StackPanel bottom = new();
        status = Label("", true); bottom.Children.Add(status);
        actions = new() { };
        if (select) actions.Children.Add(ActionButton("Use selected cover", (_, _) => Choose()));
        actions.Children.Add(ActionButton("Replace cover uses…", (_, _) => Replace()));
        actions.Children.Add(ActionButton("Remove unused cover", (_, _) => Remove()));
        actions.Children.Add(ActionButton("Refresh", (_, _) => Refresh()));
        actions.Children.Add(ActionButton(select ? "Cancel" : "Done", (_, _) => Close()));
        bottom.Children.Add(actions); Grid.SetRow(bottom, 2); layout.Children.Add(bottom);
        Content = layout;
        // Collapsed at first and placed below the other buttons; clicking it cancels the current
        // import token, if there is one.
        cancelImport = ActionButton("Cancel import", (_, _) => importCancellation?.Cancel());
        cancelImport.Visibility = Visibility.Collapsed;
        bottom.Children.Add(cancelImport);
        Closed += (_, _) =>
        {
            // Closing the window also cancels any import still running.
            importCancellation?.Cancel();
        };
        Refresh();
    }
    private void Refresh()
    {
        try
        {
            list.Items.Clear(); items.Clear();
            IReadOnlyList<ShortcutAsset> assets = media.List();
            foreach (ShortcutAsset asset in assets)
            {
                StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new(6) };
                Image preview = new() { Width = 64, Height = 64, Stretch = System.Windows.Media.Stretch.UniformToFill, Margin = new(0, 0, 14, 0) };
                BitmapImage image = new();
                // OnLoad reads the whole image when EndInit runs, so the cover file is not held
                // open, and decoding at no more than 96 pixels wide keeps previews small.
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = Math.Min(96, asset.Width);
                image.UriSource = new(ProfilePaths.FilePath("Mods", "ShortcutMedia", asset.CoverFile));
                image.EndInit(); image.Freeze(); preview.Source = image; row.Children.Add(preview);
                StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(Label((asset.Kind == "image" ? "Picture" : $"Animation · {asset.Duration:F2}s") + $" · {asset.Width}×{asset.Height}", false));
                int uses = shortcuts.UseCount(asset.Id);
                // Bytes divided by 1048576 gives MB, so 3145728 bytes shows as 3.00; an id shorter
                // than 12 characters throws an ArgumentOutOfRangeException, which the catch below
                // handles as an ArgumentException.
                text.Children.Add(Label($"{asset.Bytes / 1048576.0:F2} MB · {(uses == 1 ? "1 shortcut use" : $"{uses} shortcut uses")} · {asset.Id[..12]}", true));
                row.Children.Add(text);
                ListBoxItem item = new() { Content = row };
                items[item] = asset;
                list.Items.Add(item);
            }
            status.Text = assets.Count == 0
                ? "Choose Picture, GIF or Video in a shortcut's appearance editor to import a cover."
                : $"{assets.Count} {(assets.Count == 1 ? "set" : "sets")} · {assets.Sum(asset => asset.Bytes) / 1048576.0:F2} MB. Covers used by shortcuts or open editors cannot be removed.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or InvalidOperationException or FormatException or JsonException) { status.Text = ex.Message; }
    }
    private void Choose()
    {
        if (!selecting || list.SelectedItem is not ListBoxItem item || !items.TryGetValue(item, out ShortcutAsset? asset)) { status.Text = "Select a cover first."; return; }
        // Selected carries the lease from Acquire, and setting DialogResult closes a window opened
        // as a dialog.
        try { Selected = media.Acquire(asset.Id); DialogResult = true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { status.Text = ex.Message; }
    }
    private void Remove()
    {
        if (list.SelectedItem is not ListBoxItem item || !items.TryGetValue(item, out ShortcutAsset? asset)) { status.Text = "Select a cover first."; return; }
        // The list is reloaded only after a successful removal; on failure it is left as it was.
        try { media.RemoveUnused(asset.Id); Refresh(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { status.Text = ex.Message; }
    }
}
