using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>The running cover import of each shortcut media edit, so it can be stopped.</summary>
    private readonly Dictionary<ShortcutMediaEdit, CancellationTokenSource> shortcutMediaImports = new();
    /// <summary>The pending favicon requests of each start page's shortcuts.</summary>
    private readonly Dictionary<BrowserTab, CancellationTokenSource> shortcutIconRequests = new();

    /// <summary>
    /// Start pages follow the stored shortcuts and the power source: a change in either reaches
    /// every open start page. The sidebar's shortcut folders follow the stored shortcuts too.
    /// </summary>
    private void InitializeShortcutMedia()
    {
        services.HomeShortcuts.Changed += ShortcutsChanged;
        SystemEvents.PowerModeChanged += ShortcutPowerChanged;
    }

    private void ShortcutsChanged() => QueueUi(() =>
    {
        foreach (var tab in tabs.Where(entry => IsNormalStartPage(entry.Browser.Address)).ToArray())
            ExecuteDashboardScript(tab, "window.lorrolixDashboard?.requestNativeShortcuts();");
        RefreshShortcutFolders();
    });

    private void ShortcutPowerChanged(object sender, PowerModeChangedEventArgs e) => QueueUi(RefreshStartPageVisibility);

    private void DisposeShortcutMedia()
    {
        services.HomeShortcuts.Changed -= ShortcutsChanged;
        SystemEvents.PowerModeChanged -= ShortcutPowerChanged;
        CancelShortcutMediaRequests();
    }

    /// <summary>
    /// The tab, its browser and the document id are still the live normal start page that asked.
    /// </summary>
    private bool IsShortcutIconDocument(BrowserTab tab, ChromiumWebBrowser browser, string documentId) =>
        IsCurrentBrowser(tab, browser) && !tab.IsBurning && IsNormalStartPage(browser.Address)
        && browser is TabWebBrowser view && view.Presentation.DocumentId == documentId;

    private bool IsShortcutMediaDocument(BrowserTab tab, ChromiumWebBrowser browser, string documentId) =>
        IsShortcutIconDocument(tab, browser, documentId);

    /// <summary>Drops the tab's cover edit: its running import stops and every cover it holds is released.</summary>
    private void CancelShortcutMedia(BrowserTab tab)
    {
        if (!shortcutMediaEdits.Remove(tab, out var edit) || edit is null) return;
        AbortImport(edit);
        edit.Import?.Lease.Dispose();
        edit.Import = null;
        foreach (var earlier in edit.History) earlier.Lease.Dispose();
        edit.History = [];
    }

    /// <summary>Stops the tab's running import only; the covers picked earlier stay in the edit.</summary>
    private void AbortShortcutMedia(BrowserTab tab)
    {
        if (shortcutMediaEdits.TryGetValue(tab, out var edit) && edit is not null) AbortImport(edit);
    }

    private void AbortImport(ShortcutMediaEdit edit)
    {
        if (shortcutMediaImports.Remove(edit, out var running)) running.Cancel();
    }

    /// <summary>
    /// A page that navigates, detaches or burns gives up its cover edit and the covers its last
    /// render held; with no tab, every page does.
    /// </summary>
    private void CancelShortcutMediaRequests(BrowserTab? tab = null)
    {
        foreach (var owner in tab is null ? shortcutMediaEdits.Keys.Concat(shortcutRenderLeases.Keys).Distinct().ToArray() : [tab])
        {
            CancelShortcutMedia(owner);
            if (shortcutRenderLeases.Remove(owner, out var rendered))
                foreach (var asset in rendered.Assets.Values) asset.Lease.Dispose();
        }
    }

    /// <summary>Stops the favicon requests of the tab's shortcuts, or of every tab.</summary>
    private void CancelShortcutIconRequests(BrowserTab? tab = null)
    {
        foreach (var owner in tab is null ? shortcutIconRequests.Keys.ToArray() : [tab])
            if (shortcutIconRequests.Remove(owner, out var pending))
            {
                pending.Cancel();
                pending.Dispose();
            }
    }

    /// <summary>
    /// Imports the picked file as the edit's new cover and tells the page how it went. The cover
    /// it replaces is kept in the edit's history; a result for an edit that was replaced or a page
    /// that moved on is released at once.
    /// </summary>
    private async void ImportShortcutMediaAsync(BrowserTab tab, ChromiumWebBrowser browser, ShortcutMediaEdit edit, ShortcutImportOptions options)
    {
        var cancellation = new CancellationTokenSource();
        shortcutMediaImports[edit] = cancellation;
        bool Current() => shortcutMediaEdits.TryGetValue(tab, out var current) && ReferenceEquals(current, edit)
            && IsShortcutMediaDocument(tab, browser, edit.DocumentId);
        try
        {
            var progress = new Progress<string>(status =>
            {
                if (Current()) SendShortcutMediaResult(tab, edit, "importing", status, null);
            });
            var imported = await services.ShortcutMedia.ImportAsync(edit.PickedSource, options, progress, cancellation.Token);
            if (!Current() || cancellation.IsCancellationRequested)
            {
                imported.Lease.Dispose();
                return;
            }
            edit.Retain(edit.Import);
            edit.Import = imported;
            SendShortcutMediaResult(tab, edit, "imported", null, services.ShortcutMedia.Describe(imported.Asset));
        }
        catch (OperationCanceledException)
        {
            if (Current()) SendShortcutMediaResult(tab, edit, "canceled", null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException or FormatException)
        {
            if (Current()) SendShortcutMediaResult(tab, edit, "error", ex.Message, null);
        }
        finally
        {
            edit.Busy = false;
            if (shortcutMediaImports.TryGetValue(edit, out var running) && running == cancellation) shortcutMediaImports.Remove(edit);
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// The downloads panel: the download hunt over one row per download, kept in step with the
    /// download list. ShowDownloads shows it in downloadsPopup.
    /// </summary>
    private FrameworkElement? downloadsPanel;
    private Popup? downloadsPopup;
    private readonly StackPanel downloadList = new();
    private readonly Dictionary<DownloadIdentity, DownloadPanelRow> downloadRows = new();

    private void InitializeDownloadsPanel()
    {
        // Clearing drops only this window's finished entries; the files stay on disk.
        var clear = CreateDownloadIcon("M2,4 L14,4 M2,8 L9,8 M2,12 L7,12 M10,10 L15,15 M15,10 L10,15", "Clear finished downloads");
        clear.HorizontalAlignment = HorizontalAlignment.Right;
        clear.Click += (_, _) => services.Downloads.ClearFinished(downloadWindowScope, IsPrivateWindow);
        downloadsPanel = new StackPanel { Children = { CreateDownloadHunt(), clear, downloadList } };
        services.Downloads.Changed += DownloadsChanged;
        services.Downloads.PanelRequested += DownloadsPanelRequested;
        RefreshDownloadsPanel();
    }

    private void DownloadsChanged() => QueueUi(RefreshDownloadsPanel);

    /// <summary>Only the window the person is using opens its panel.</summary>
    private void DownloadsPanelRequested() => QueueUi(() =>
    {
        if (IsActive) ShowDownloads(DownloadsButton.IsVisible ? DownloadsButton : MenuButton, new RoutedEventArgs());
    });

    private void RefreshDownloadsPanel()
    {
        var items = services.Downloads.GetSnapshot(downloadWindowScope, IsPrivateWindow);
        UpdateDownloadHunt(items);
        // Rows of entries gone from the list go; the others are updated and kept in list order.
        foreach (var gone in downloadRows.Keys.Except(items.Select(item => item.Identity)).ToArray())
            downloadRows.Remove(gone);
        downloadList.Children.Clear();
        foreach (var item in items)
        {
            if (!downloadRows.TryGetValue(item.Identity, out var row))
                downloadRows[item.Identity] = row = new DownloadPanelRow(this, item);
            row.Update(item);
            downloadList.Children.Add(row.Surface);
        }
    }

    private void CloseDownloadsPopup()
    {
        if (downloadsPopup is { IsOpen: true } popup) popup.IsOpen = false;
    }

    private void DisposeDownloadsPanel()
    {
        services.Downloads.Changed -= DownloadsChanged;
        services.Downloads.PanelRequested -= DownloadsPanelRequested;
        CloseDownloadsPopup();
    }

    /// <summary>Cancelled when the window closes, so a running music recognition stops listening.</summary>
    private CancellationTokenSource? musicFinderLifetime;

    private void InitializeMusicFinder() => musicFinderLifetime = new CancellationTokenSource();

    private void DisposeMusicFinder()
    {
        musicFinderLifetime?.Cancel();
        musicFinderLifetime?.Dispose();
        musicFinderLifetime = null;
    }
}
