using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Lorrolix.Shell;

internal sealed partial class ShortcutMediaLibraryWindow
{
    /// <summary>
    /// Imports a new cover and moves every shortcut and folder that uses the selected cover onto
    /// it. The old cover stays in the library, now unused, until it is removed.
    /// </summary>
    private async void Replace()
    {
        // One import at a time: a non-null importCancellation means one is in flight.
        if (importCancellation is not null) return;
        if (list.SelectedItem is not ListBoxItem item || !items.TryGetValue(item, out ShortcutAsset? old)) { status.Text = "Select a cover first."; return; }
        OpenFileDialog picker = new() { Title = "Choose the replacement cover", Filter = "Picture, GIF or video|*.png;*.jpg;*.jpeg;*.gif;*.mp4;*.webm", CheckFileExists = true, Multiselect = false };
        if (picker.ShowDialog(this) != true) return;
        // The source is disposed after the finally block has cleared the field, so Cancel import
        // and the Closed handler never reach a disposed source.
        using CancellationTokenSource cancellation = new();
        importCancellation = cancellation;
        actions.IsEnabled = false; cancelImport.Visibility = Visibility.Visible;
        Progress<string> progress = new(message => { if (!cancellation.IsCancellationRequested) status.Text = message; });
        try
        {
            ShortcutMediaImport imported = await media.ImportAsync(picker.FileName, new ShortcutImportOptions(), progress, cancellation.Token);
            // The lease keeps the new cover from being removed until the shortcuts reference it.
            using (imported.Lease)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                HomeShortcutDocument document = shortcuts.Read() ?? throw new InvalidOperationException("Load or migrate your shortcuts first.");
                ShortcutAppearance Swap(ShortcutAppearance appearance) => appearance.AssetId == old.Id
                    ? appearance with { Kind = imported.Asset.Kind, AssetId = imported.Asset.Id } : appearance;
                shortcuts.Save(document with
                {
                    Links = document.Links.Select(link => link with { Appearance = Swap(link.Appearance) }).ToArray(),
                    Folders = document.Folders.Select(folder => folder with { Appearance = Swap(folder.Appearance) }).ToArray()
                }, document.Revision);
            }
            Refresh();
        }
        catch (OperationCanceledException) { status.Text = "Import canceled."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or InvalidOperationException or FormatException or JsonException) { status.Text = ex.Message; }
        finally
        {
            importCancellation = null;
            actions.IsEnabled = true; cancelImport.Visibility = Visibility.Collapsed;
        }
    }
}
