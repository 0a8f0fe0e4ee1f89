/*
 * Builds, entirely in code, a window for managing the current profile's saved study collections.
 * Users can capture tabs from the owning browser window into an editable preview, then save,
 * rename or delete collections (with a ten-second undo), export them, or reopen them with
 * progress, cancellation and retry of failed entries. Collections flow from the store into
 * allCollections, then through ApplyFilter into the bound visibleCollections list. The library
 * selection is then loaded by ShowSelected into previewTabs and the name box. The capturePreview
 * flag keeps an unsaved capture or edit from being overwritten when the list is rebuilt. Mutating
 * actions run through Execute, which refuses to act while an open is in progress; buttons created
 * by ActionButton are also disabled for that time by SetOpeningState.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Interop;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using CefSharp.Wpf;
using Microsoft.Win32.SafeHandles;
using CefSharp.Handler;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Panel = System.Windows.Controls.Panel;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Clipboard = System.Windows.Clipboard;
using WpfButton = System.Windows.Controls.Button;
using WpfIOPath = System.IO.Path;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using Orientation = System.Windows.Controls.Orientation;
using SortDescription = System.ComponentModel.SortDescription;
using ListSortDirection = System.ComponentModel.ListSortDirection;

namespace Lorrolix.Shell
{
/// <summary>
/// Save and reopen named collections of normal tabs in the current profile.
/// </summary>
internal sealed class StudySessionsWindow : Window
{
    /// <summary>
    /// Window that supplies captured tabs and performs opening, retrying, exporting and recovery;
    /// the store only holds saved collections.
    /// </summary>
    private readonly MainWindow browserOwner;
    private readonly StudySessionStore store;
    /// <summary>
    /// Filtered subset of allCollections bound to the library list; ApplyFilter clears and refills
    /// it on each filter or refresh.
    /// </summary>
    private readonly ObservableCollection<StudyCollection> visibleCollections = new();
    private readonly ListBox library;
    /// <summary>
    /// Rows shown in the preview list and exactly what SavePreview hands to the store, so removing
    /// rows here changes what gets saved.
    /// </summary>
    private readonly ObservableCollection<CapturedStudyTab> previewTabs = new();
    private readonly ListBox preview;
    private readonly TextBox filter;
    private readonly TextBox name;
    private readonly TextBlock previewHeading;
    private readonly TextBlock excluded;
    private readonly TextBlock status;
    private readonly ProgressBar progress;
    private readonly Button cancel;
    private readonly Button retry;
    private readonly Button viewResults;
    private readonly Button recoverPrevious;
    private readonly Button undo;
    private readonly Button save;
    /// <summary>
    /// Every button made through ActionButton; SetOpeningState disables all of them while a
    /// collection is opening. Buttons made with plain Button, such as Close and Cancel opening, are
    /// not listed and stay usable.
    /// </summary>
    private readonly List<Button> mutatingButtons = new();
    /// <summary>
    /// Debounces filter typing: each keystroke restarts the 150 ms wait, so ApplyFilter runs once
    /// after typing pauses.
    /// </summary>
    private readonly DispatcherTimer filterTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Length of the undo window after a delete; its Tick calls ForgetUndo, hiding the Undo button.
    /// </summary>
    private readonly DispatcherTimer undoTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Last full list read from the store; filtering works on this snapshot without reading the
    /// store again.
    /// </summary>
    private IReadOnlyList<StudyCollection> allCollections = Array.Empty<StudyCollection>();
    /// <summary>
    /// Id of the collection the preview would update when saved; null means Save creates a new
    /// collection unless the duplicate-name dialog picks one to update. It also switches the save
    /// button between "Save collection" and "Save update".
    /// </summary>
    private string? editingId;
    /// <summary>
    /// True while the preview holds unsaved content: a capture, a branch, removed rows or a typed
    /// name. While it is set, ApplyFilter does not call ShowSelected, so list refreshes do not
    /// replace the pending preview.
    /// </summary>
    private bool capturePreview;
    /// <summary>
    /// Set while the library items or selection are changed in code, so SelectionChanged and the
    /// name box's TextChanged handler ignore those changes.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// True for the whole of OpenAsync; Execute, capture, branch and the save button check it to
    /// block changes while tabs are being opened.
    /// </summary>
    private bool opening;
    private bool isClosed;
    /// <summary>
    /// Set by SetName so assigning the name in code is not mistaken for a user edit that would set
    /// capturePreview.
    /// </summary>
    private bool updatingEditor;
    /// <summary>
    /// Undo state for the latest deletion: the removed collection, its former index in
    /// allCollections, and the store's ClearGeneration at that moment; RefreshLibrary drops it once
    /// ClearGeneration differs.
    /// </summary>
    private StudyCollection? deletedCollection;
    private int deletedPosition;
    private int deletionGeneration;
    /// <summary>
    /// Token source of the open in progress; null when idle, so Escape, Cancel opening and Closed
    /// only cancel a live open.
    /// </summary>
    private CancellationTokenSource? openCancellation;
    /// <summary>
    /// Result of the most recent open. Retry failed entries and View open results both read it.
    /// </summary>
    private StudyCollectionOpenOperation? lastOpen;

    internal StudySessionsWindow(MainWindow owner, StudySessionStore store)
    {
        browserOwner = owner;
        this.store = store;
        Owner = owner;
        // Merges the owner's resources first, so the FindResource calls in Label, Input, Button
        // and List below can resolve the chrome styles and brushes they request.
        Resources.MergedDictionaries.Add(owner.Resources);
        InstallerToolChrome.Adopt(this);
        Title = "Study sessions — " + ProfilePaths.CurrentDisplayName;
        Icon = owner.Icon;
        FontFamily = owner.FontFamily;
        FontSize = 13;
        Width = 900;
        MinWidth = 700;
        // Caps the height at the screen's work area; for example, a 700-pixel work area gives a
        // 700-pixel window instead of 780.
        Height = Math.Min(780, SystemParameters.WorkArea.Height);
        MinHeight = 510;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "ChromePanel");
        SetResourceReference(ForegroundProperty, "ChromeText");
        // Escape cancels an open that is running instead of closing the window; when idle it
        // closes. Marking it handled stops the key from reaching the focused control.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            if (opening) openCancellation?.Cancel(); else Close();
            e.Handled = true;
        };

        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel();
        header.Children.Add(Label("Study sessions", heading: true));
        header.Children.Add(Label("Profile: " + ProfilePaths.CurrentDisplayName + ". Saved collections contain links and tab layout. Reopened pages use this profile’s normal browsing context.", secondary: true));
        var actions = new WrapPanel { Margin = new Thickness(0, 2, 0, 12) };
        actions.Children.Add(ActionButton("Save selected tabs…", () => BeginCapture(true)));
        actions.Children.Add(ActionButton("Save current window…", () => BeginCapture(false)));
        // Visibility and enabled state of this button are set later by
        // RefreshRecoveryAvailability, not here.
        recoverPrevious = ActionButton("Recover previous session…", owner.OpenRecoveryWindow);
        actions.Children.Add(recoverPrevious);
        actions.Children.Add(ActionButton("Export selected collection…", ExportSelected));
        header.Children.Add(actions);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        progress = new ProgressBar { Height = 4, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
        footer.Children.Add(progress);
        status = Label(string.Empty, secondary: true);
        status.MinHeight = 38;
        AutomationProperties.SetName(status, "Study session status");
        footer.Children.Add(status);
        var closeBar = new DockPanel();
        var close = Button("Close", Close);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(close, Dock.Right);
        closeBar.Children.Add(close);
        var footerActions = new WrapPanel();
        // Uses Button rather than ActionButton so it is not in mutatingButtons and stays clickable
        // while opening.
        cancel = Button("Cancel opening", () => openCancellation?.Cancel());
        cancel.Visibility = Visibility.Collapsed;
        // Reruns only the failed entries of lastOpen; the newWindow argument is passed only to the
        // first-open call, so it plays no part on this path.
        retry = Button("Retry failed entries", async () => await OpenAsync(false, retryFailed: true));
        retry.Visibility = Visibility.Collapsed;
        viewResults = Button("View open results", ShowDetailedResults);
        viewResults.Visibility = Visibility.Collapsed;
        undo = Button("Undo deletion", UndoDelete);
        undo.Visibility = Visibility.Collapsed;
        footerActions.Children.Add(cancel);
        footerActions.Children.Add(retry);
        footerActions.Children.Add(viewResults);
        footerActions.Children.Add(undo);
        // Asks the store to reload, then rebuilds the list; through Execute it is ignored while
        // opening.
        footerActions.Children.Add(Button("Retry library read", () => Execute(() =>
        {
            store.Reload();
            RefreshLibrary();
        })));
        closeBar.Children.Add(footerActions);
        footer.Children.Add(closeBar);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var grid = new Grid();
        // Library takes 42% and details 58% of the width, with a fixed 18-pixel gutter in column 1
        // between them.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.42, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.58, GridUnitType.Star) });

        var listPanel = new DockPanel();
        filter = Input("Filter study collections", 80);
        filter.ToolTip = "Filter by collection name, page title or destination";
        var filterHint = WithHint(filter, "Filter by name, page title or address");
        filterHint.Margin = new Thickness(0, 0, 0, 8);
        DockPanel.SetDock(filterHint, Dock.Top);
        listPanel.Children.Add(filterHint);
        library = List(visibleCollections, CollectionTemplate());
        AutomationProperties.SetName(library, "Saved study collections");
        library.SelectionChanged += (_, _) =>
        {
            // Only user-driven selection changes reload the editor; rebuilds made by ApplyFilter
            // set refreshing and handle the editor themselves.
            if (!refreshing) ShowSelected();
        };
        listPanel.Children.Add(library);
        grid.Children.Add(listPanel);

        var details = new DockPanel();
        Grid.SetColumn(details, 2);
        var editor = new StackPanel();
        editor.Children.Add(Label("Collection name"));
        name = Input("Collection name", 80);
        // A name typed by the user marks the preview as edited so later refreshes keep it; SetName
        // and list rebuilds do not count.
        name.TextChanged += (_, _) => { if (!updatingEditor && !refreshing) capturePreview = true; };
        editor.Children.Add(name);
        var editActions = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        save = ActionButton("Save preview", SavePreview);
        editActions.Children.Add(save);
        editActions.Children.Add(ActionButton("Rename", RenameSelected));
        editActions.Children.Add(ActionButton("Update from selected tabs…", () => UpdateCapture(true)));
        editActions.Children.Add(ActionButton("Update from current window…", () => UpdateCapture(false)));
        editor.Children.Add(editActions);
        previewHeading = Label("Select a collection or capture tabs.");
        excluded = Label(string.Empty, secondary: true);
        editor.Children.Add(previewHeading);
        editor.Children.Add(excluded);
        DockPanel.SetDock(editor, Dock.Top);
        details.Children.Add(editor);
        var previewActions = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var previewButtons = new WrapPanel();
        previewButtons.Children.Add(ActionButton("Remove selected from preview", RemovePreviewTabs));
        previewButtons.Children.Add(ActionButton("Delete collection", DeleteSelected));
        previewActions.Children.Add(previewButtons);
        var restoreButtons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Both labels call OpenAsync(false); only the wording differs for a private owner window,
        // and where the tabs go is decided by the owner.
        restoreButtons.Children.Add(ActionButton(owner.IsPrivateWindow ? "Open in normal window" : "Open here", async () => await OpenAsync(false)));
        restoreButtons.Children.Add(ActionButton("Open in new normal window", async () => await OpenAsync(true)));
        previewActions.Children.Add(restoreButtons);
        previewActions.Children.Add(Label("Opening adds saved tabs. Background tabs stay asleep until selected. Ctrl/Shift selects several preview rows.", secondary: true));
        DockPanel.SetDock(previewActions, Dock.Bottom);
        details.Children.Add(previewActions);
        preview = List(previewTabs, TabTemplate());
        preview.SelectionMode = SelectionMode.Extended;
        preview.MinHeight = 96;
        AutomationProperties.SetName(preview, "Included tabs in source order");
        details.Children.Add(preview);
        grid.Children.Add(details);
        root.Children.Add(grid);
        Content = root;
        NativeToolAccessibility.Attach(this, root);
        filterTimer.Tick += (_, _) =>
        {
            // Stops the timer inside its own Tick so each pause in typing applies the filter once.
            filterTimer.Stop();
            ApplyFilter();
        };
        filter.TextChanged += (_, _) =>
        {
            filterTimer.Stop();
            // Clearing the filter applies at once; any other edit restarts the 150 ms debounce.
            if (filter.Text.Length == 0)
                ApplyFilter();
            else
                filterTimer.Start();
        };
        undoTimer.Tick += (_, _) => ForgetUndo();
        // Unsubscribed in Closed, so store changes stop reaching a closed window.
        store.Changed += StoreChanged;
        // Rechecks pending recovery data every time the window is activated, keeping the Recover
        // button in step with it.
        Activated += (_, _) => RefreshRecoveryAvailability();
        Closed += (_, _) =>
        {
            // isClosed is set first so progress callbacks, queued refreshes and the end of
            // OpenAsync skip UI updates after close.
            isClosed = true;
            openCancellation?.Cancel();
            filterTimer.Stop();
            ForgetUndo();
            store.Changed -= StoreChanged;
        };
        // Initial load runs after every control and handler is wired, because RefreshLibrary
        // reaches library, filter and the editor.
        RefreshLibrary();
        RefreshRecoveryAvailability();
    }

    private void ExportSelected()
    {
        // Exports the saved tabs of the selected collection, not the preview, so unsaved preview
        // edits are not included.
        if (library.SelectedItem is StudyCollection collection)
            browserOwner.OpenResearchExport(collection.Tabs);
        else
            status.Text = "Select a saved collection first.";
    }

    /// <summary>
    /// Starts a new capture: clears editingId so saving creates a collection, fills the preview as
    /// a capture, and puts the cursor in the name box with the default name selected for
    /// overtyping. Ignored while opening.
    /// </summary>
    internal void BeginCapture(bool selectedOnly)
    {
        if (opening) return;
        var capture = browserOwner.CaptureStudyTabsPreview(selectedOnly);
        editingId = null;
        SetName("Study collection");
        SetPreview(capture.Tabs, capture.Exclusions, true);
        status.Text = previewTabs.Count == 0
            ? "No eligible normal tabs to save. Choose normal web pages or New tab."
            : "Review the included tabs, remove any rows you do not want, and enter a name before saving.";
        name.Focus();
        name.SelectAll();
    }

    internal void BeginBranch(IReadOnlyList<CapturedStudyTab> branch, string suggestedName)
    {
        if (opening) return;
        editingId = null;
        // Cuts long suggestions to 80 characters, the name box's MaxLength; a 120-character
        // suggestion keeps its first 80.
        SetName(string.IsNullOrWhiteSpace(suggestedName)
            ? "Research branch"
            : suggestedName[..Math.Min(suggestedName.Length, 80)]);
        // Keeps non-null entries whose address the store accepts, then at most 100. For example,
        // 130 entries with 5 rejected give 125 eligible, of which 100 are kept, and the message
        // reports 30 excluded.
        var eligible = branch.Where(tab => tab is not null && StudySessionStore.TryNormalizeAddress(tab.Address, out _, out _)).Take(100).ToArray();
        SetPreview(
            eligible,
            branch.Count == eligible.Length ? "All branch pages are eligible." : $"Excluded {branch.Count - eligible.Length} unsupported, sensitive or excess branch entries.",
            true);
        status.Text = eligible.Length == 0
            ? "This branch contains no eligible normal links."
            : "Review this branch before saving.";
        name.Focus();
        name.SelectAll();
    }

    /// <summary>
    /// Loads a fresh capture for the selected collection and keeps its id in editingId, so Save
    /// replaces that collection; the store is untouched until then. While opening, its button is
    /// disabled through mutatingButtons.
    /// </summary>
    private void UpdateCapture(bool selectedOnly)
    {
        if (library.SelectedItem is not StudyCollection selected)
        {
            status.Text = "Select the collection to update first.";
            return;
        }

        var capture = browserOwner.CaptureStudyTabsPreview(selectedOnly);
        editingId = selected.Id;
        SetName(selected.Name);
        SetPreview(capture.Tabs, capture.Exclusions, true);
        status.Text = "Review the replacement tabs, then choose Save update. The saved collection changes only after a successful save.";
    }

    /// <summary>
    /// Loads the selected collection into the editor as a non-capture preview. With nothing
    /// selected it clears the editor, unless an unsaved capture is pending. A user selection still
    /// replaces a pending capture; only ApplyFilter avoids calling this while capturePreview is
    /// set.
    /// </summary>
    private void ShowSelected()
    {
        if (library.SelectedItem is not StudyCollection collection)
        {
            if (!capturePreview)
            {
                editingId = null;
                SetName(string.Empty);
                SetPreview(Array.Empty<CapturedStudyTab>(), string.Empty, false);
            }

            return;
        }

        editingId = collection.Id;
        SetName(collection.Name);
        SetPreview(collection.Tabs, "Pins, Keep awake, groups and sidebar membership are saved with each link.", false);
    }

    private void SetPreview(IEnumerable<CapturedStudyTab> tabs, string exclusions, bool capture)
    {
        // The capture flag decides whether later list refreshes will preserve this preview or
        // replace it.
        capturePreview = capture;
        previewTabs.Clear();
        foreach (var tab in tabs) previewTabs.Add(tab);
        excluded.Text = exclusions;
        UpdatePreviewHeading();
    }

    private void SetName(string value)
    {
        updatingEditor = true;
        try { name.Text = value; }
        finally { updatingEditor = false; }
    }

    private void UpdatePreviewHeading()
    {
        // Produces text such as "1 included tab • source order" or "4 included tabs • source
        // order".
        previewHeading.Text = previewTabs.Count + " included tab" + (previewTabs.Count == 1 ? string.Empty : "s") + " • source order";
        save.Content = editingId is null ? "Save collection" : "Save update";
        // Saving needs at least one row and no open in progress; SetOpeningState calls this to
        // reapply the rule.
        save.IsEnabled = !opening && previewTabs.Count > 0;
    }

    private void RemovePreviewTabs()
    {
        // Copies the selection to an array first, because removing items from the bound collection
        // changes SelectedItems while it is being read.
        foreach (var item in preview.SelectedItems.Cast<CapturedStudyTab>().ToArray())
            previewTabs.Remove(item);
        capturePreview = true;
        UpdatePreviewHeading();
        status.Text = "Preview edited. Choose Save to keep these changes.";
    }

    private void SavePreview()
    {
        Execute(() =>
        {
            // If validation throws, Execute reports the message in the status line and nothing is
            // saved.
            var validName = StudySessionStore.ValidateName(name.Text);
            var targetId = editingId;
            var collections = store.List();
            var existing = collections.FirstOrDefault(item => item.Id == targetId);
            var sameNameOthers = collections
                .Where(item => item.Id != targetId && string.Equals(item.Name, validName, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Prompts only when another collection already has this name, case-insensitively, and
            // the target is not already called that. Re-saving "Math" while another "math" exists
            // does not prompt if the edited collection is already "Math".
            if (sameNameOthers.Length > 0 &&
                (existing is null || !string.Equals(existing.Name, validName, StringComparison.OrdinalIgnoreCase)))
            {
                var (choice, chosenId) = ChooseDuplicateName(validName, sameNameOthers);
                // Choice 0 is cancel and saves nothing; 1 updates the chosen existing collection;
                // 2 saves a separate copy with a null target id.
                if (choice == 0) return;
                targetId = choice == 1 ? chosenId : null;
            }

            var saved = store.Save(validName, previewTabs.ToArray(), targetId);
            // Saved id becomes editingId so the next Save updates this collection rather than
            // creating another.
            editingId = saved.Id;
            // Cleared before refreshing so ApplyFilter's call to ShowSelected reloads the stored
            // copy into the editor.
            capturePreview = false;
            RefreshLibrary(saved.Id);
            status.Text = "Saved “" + saved.Name + "” with " + saved.Tabs.Count + " tabs.";
        });
    }

    private void RenameSelected()
    {
        Execute(() =>
        {
            if (library.SelectedItem is not StudyCollection selected)
            {
                status.Text = "Select a saved collection to rename.";
                return;
            }

            // Renames using the text in the name box. A clash with another collection's name,
            // compared case-insensitively, needs a Yes from the user.
            var validName = StudySessionStore.ValidateName(name.Text);
            if (store.List().Any(item => item.Id != selected.Id && string.Equals(item.Name, validName, StringComparison.OrdinalIgnoreCase)) &&
                LorrolixMessageBox.Show(this, "Another collection already uses this name. Rename this collection to the same name?", "Rename collection", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            store.Rename(selected.Id, validName);
            RefreshLibrary(selected.Id);
            status.Text = "Collection renamed. Its saved tabs and ID were retained.";
        });
    }

    private void DeleteSelected()
    {
        Execute(() =>
        {
            if (library.SelectedItem is not StudyCollection selected)
            {
                status.Text = "Select a saved collection to delete.";
                return;
            }

            // Index is taken before deletion so undo can restore the collection to the same place;
            // it is -1 if the id is not in allCollections.
            var position = allCollections.ToList().FindIndex(item => item.Id == selected.Id);
            // Generation is recorded before deleting; if the store's value later differs,
            // RefreshLibrary abandons this undo.
            var generation = store.ClearGeneration;
            store.Delete(selected.Id);
            // Ends any earlier undo first, so only the newest deletion can be undone and its
            // ten-second timer starts fresh.
            ForgetUndo();
            deletedCollection = selected;
            deletedPosition = position;
            deletionGeneration = generation;
            undo.Visibility = Visibility.Visible;
            undoTimer.Start();
            capturePreview = false;
            editingId = null;
            RefreshLibrary();
            if (library.SelectedItem is null)
            {
                SetName(string.Empty);
                SetPreview(Array.Empty<CapturedStudyTab>(), string.Empty, false);
            }
            status.Text = "Deleted “" + selected.Name + "”. Undo is available for ten seconds.";
        });
    }

    private void UndoDelete()
    {
        Execute(() =>
        {
            var collection = deletedCollection;
            if (collection is null) return;
            // Hands back the saved position and generation so the store can decide where, and
            // whether, the collection is restored.
            store.RestoreDeleted(collection, deletedPosition, deletionGeneration);
            ForgetUndo();
            RefreshLibrary(collection.Id);
            status.Text = "Collection restored.";
        });
    }

    private void ForgetUndo()
    {
        undoTimer.Stop();
        deletedCollection = null;
        undo.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Opens the selected collection, or with retryFailed reruns failed entries of lastOpen,
    /// through the owner. It disables editing for the duration, reports progress, and records the
    /// result for retry and the results dialog.
    /// </summary>
    private async Task OpenAsync(bool newWindow, bool retryFailed = false)
    {
        if (opening) return;
        var selected = library.SelectedItem as StudyCollection;
        if (!retryFailed && selected is null)
        {
            status.Text = "Select a saved collection to open.";
            return;
        }
        // A retry needs a previous operation; without one nothing happens.
        if (retryFailed && lastOpen is null) return;

        opening = true;
        // Each run gets its own token source; comparing it with openCancellation lets late
        // progress reports from an earlier run be dropped.
        var cancellation = new CancellationTokenSource();
        openCancellation = cancellation;
        SetOpeningState(true);
        try
        {
            var values = new Progress<StudyOpenProgress>(value =>
            {
                if (isClosed || !opening || !ReferenceEquals(openCancellation, cancellation)) return;
                // Progress as a percentage; 3 of 12 completed gives 25, and a total of 0 shows 0
                // instead of dividing by zero.
                progress.Value = value.Total == 0 ? 0 : 100.0 * value.Completed / value.Total;
                status.Text = value.Message;
            });
            status.Text = retryFailed ? "Retrying failed entries…" : "Creating saved tab headers…";
            var operation = retryFailed
                ? await browserOwner.RetryStudyCollectionAsync(lastOpen!, cancellation.Token, values)
                : await browserOwner.OpenStudyCollectionDetailedAsync(selected!, newWindow, cancellation.Token, values);
            // Replaces the previous result, so Retry and View open results always act on the
            // latest run.
            lastOpen = operation;
            if (!isClosed) ShowOpenResult(lastOpen);
        }
        catch (Exception opening)
        {
            // Any exception from the open is shown in the status line, if the window is open, and
            // logged.
            if (!isClosed) status.Text = "Opening failed. " + opening.Message;
            CrashLog.Write("Study collection open failed", opening);
        }
        finally
        {
            // Clears the busy state and the shared token source before disposing it, so later
            // Escape or Cancel clicks find null and do nothing.
            opening = false;
            if (!isClosed) SetOpeningState(false);
            openCancellation = null;
            cancellation.Dispose();
        }
    }

    private void ShowOpenResult(StudyCollectionOpenOperation operation)
    {
        // Summarises the results. For example, 7 opened, 2 skipped and 1 failed read "Added 7 tab
        // headers; 2 skipped; 0 cancelled; 1 failed." The line then adds the first failure's tab
        // title and error, and any warning from the operation.
        var results = operation.Results;
        var opened = results.Count(item => item.State == StudyOpenEntryState.Opened);
        var failed = results.Count(item => item.State == StudyOpenEntryState.Failed);
        var skipped = results.Count(item => item.State == StudyOpenEntryState.Skipped);
        var cancelled = results.Count(item => item.State == StudyOpenEntryState.Cancelled);
        status.Text = $"Added {opened} tab headers; {skipped} skipped; {cancelled} cancelled; {failed} failed.";
        var firstFailure = results.FirstOrDefault(item => item.State == StudyOpenEntryState.Failed);
        if (firstFailure is not null)
            status.Text += " " + operation.Collection.Tabs[firstFailure.Index].Title + ": " + firstFailure.Error;
        if (operation.Warning is not null)
            status.Text += " " + operation.Warning;
        // Retry is offered only when at least one entry failed; View open results appears after
        // every reported run.
        retry.Visibility = failed > 0 ? Visibility.Visible : Visibility.Collapsed;
        retry.ToolTip = "Retry only failed entries from “" + operation.Collection.Name + "”.";
        viewResults.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Lets other code show an operation that ran elsewhere; once it is stored in lastOpen, Retry
    /// and the results dialog work on it as well.
    /// </summary>
    internal void ShowOperation(StudyCollectionOpenOperation operation)
    {
        lastOpen = operation;
        ShowOpenResult(operation);
    }

    /// <summary>
    /// Switches the window between busy and idle. Busy disables every mutating control and input
    /// and shows Cancel and the progress bar. It then rechecks the recover and save buttons, which
    /// also depend on the opening flag.
    /// </summary>
    private void SetOpeningState(bool busy)
    {
        foreach (var control in mutatingButtons) control.IsEnabled = !busy;
        library.IsEnabled = !busy;
        name.IsEnabled = !busy;
        preview.IsEnabled = !busy;
        cancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        retry.IsEnabled = !busy;
        viewResults.IsEnabled = !busy;
        undo.IsEnabled = !busy;
        progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RefreshRecoveryAvailability();
        UpdatePreviewHeading();
    }

    private void RefreshRecoveryAvailability()
    {
        try
        {
            // Reads pending recovery data through the application's services; the button is shown
            // only when a snapshot exists and enabled only when not opening.
            var snapshot = ((App)Application.Current).Services.Recovery.ReadPending();
            var available = snapshot is not null;
            recoverPrevious.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            recoverPrevious.IsEnabled = available && !opening;
        }
        catch (Exception error)
        {
            // On a read error, visibility is left as it was, but the button is disabled and its
            // tooltip carries the error.
            recoverPrevious.IsEnabled = false;
            recoverPrevious.ToolTip = "Previous recovery data could not be read. " + error.Message;
            CrashLog.Write("Study library recovery availability could not be read", error);
        }
    }

    private void StoreChanged()
    {
        // Queues the refresh on the window's dispatcher at DataBind priority rather than running
        // it inside the store's event. It checks isClosed again when the refresh runs, because the
        // window may close in between.
        if (!isClosed && !Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() => { if (!isClosed) RefreshLibrary(); }));
    }

    private void RefreshLibrary(string? selectedId = null)
    {
        try
        {
            // On success the list is rebuilt from a fresh read, and the undo offer is dropped if
            // ClearGeneration moved since the deletion.
            allCollections = store.List();
            ApplyFilter(selectedId);
            if (deletedCollection is not null && store.ClearGeneration != deletionGeneration) ForgetUndo();
        }
        catch (Exception error)
        {
            allCollections = Array.Empty<StudyCollection>();
            // On failure the list is emptied with refreshing set, so the cleared selection does
            // not reload the editor; the error text goes to the status line.
            refreshing = true;
            try { visibleCollections.Clear(); }
            finally { refreshing = false; }
            status.Text = error.Message;
        }
    }

    private void ApplyFilter(string? requestedId = null)
    {
        if (isClosed) return;
        // Keeps the selection by id, since the refreshed list holds new collection objects; an
        // explicit requestedId wins over the current selection.
        var selectedId = requestedId ?? (library.SelectedItem as StudyCollection)?.Id;
        var query = filter.Text.Trim();
        // Trimmed, case-insensitive substring match on the collection name, any tab title or any
        // tab address. "calc" matches a collection named "Notes" when one of its tab addresses
        // contains "calculus".
        var filtered = allCollections.Where(collection =>
            query.Length == 0
            || collection.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || collection.Tabs.Any(tab => tab.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || tab.Address.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        refreshing = true;
        try
        {
            visibleCollections.Clear();
            foreach (var collection in filtered) visibleCollections.Add(collection);
            // If the kept id is filtered out, the selection becomes null.
            library.SelectedItem = filtered.FirstOrDefault(item => item.Id == selectedId);
        }
        finally
        {
            refreshing = false;
        }

        // An unsaved preview is left alone; otherwise the editor follows whatever is now selected.
        if (!capturePreview) ShowSelected();
    }

    /// <summary>
    /// Shows a modal list with one row per entry of the latest open, such as "1. Added • Title".
    /// "Opened" is renamed "Added", and any error appears on a second line.
    /// </summary>
    private void ShowDetailedResults()
    {
        var operation = lastOpen;
        if (operation is null) return;
        var dialog = new Window { Owner = this, Title = "Open results — " + operation.Collection.Name, Width = 650, MinWidth = 460, Height = 460, MinHeight = 300, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = Icon, FontFamily = FontFamily, FontSize = FontSize };
        dialog.Resources.MergedDictionaries.Add(Resources);
        dialog.SetResourceReference(BackgroundProperty, "ChromePanel");
        dialog.SetResourceReference(ForegroundProperty, "ChromeText");
        var layout = new DockPanel { Margin = new Thickness(18) };
        var summary = Label("Added means the tab header was created. Website loading and sign-in use the normal tab error and retry controls.", secondary: true);
        DockPanel.SetDock(summary, Dock.Top);
        layout.Children.Add(summary);
        var close = Button("Close", dialog.Close);
        close.IsCancel = true;
        close.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(close, Dock.Bottom);
        layout.Children.Add(close);
        var rows = operation.Results.Select(result =>
        {
            var state = result.State == StudyOpenEntryState.Opened ? "Added" : result.State.ToString();
            return $"{result.Index + 1}. {state} • {operation.Collection.Tabs[result.Index].Title}" + (result.Error is null ? string.Empty : "\n" + result.Error);
        }).ToArray();
        // Path "." binds each row to the string itself.
        var textTemplate = TextFactory(".", secondary: false);
        textTemplate.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        var list = List(rows, new DataTemplate(typeof(string)) { VisualTree = textTemplate });
        AutomationProperties.SetName(list, "Per-entry open results");
        layout.Children.Add(list);
        dialog.Content = layout;
        dialog.ShowDialog();
    }

    /// <summary>
    /// Modal choice for a duplicate name. It returns 0 for Cancel or closing the dialog, 1 with the
    /// id to update, or 2 to save a new copy. The picker appears only with two or more matches;
    /// with one, index 0 is preselected so Update targets it.
    /// </summary>
    private (int Choice, string? ExistingId) ChooseDuplicateName(string collectionName, IReadOnlyList<StudyCollection> matching)
    {
        var choice = 0;
        string? existingId = null;
        var dialog = new Window { Owner = this, Title = "Collection name already exists", Width = 480, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Icon = Icon, FontFamily = FontFamily, FontSize = FontSize };
        dialog.Resources.MergedDictionaries.Add(Resources);
        dialog.SetResourceReference(BackgroundProperty, "ChromePanel");
        dialog.SetResourceReference(ForegroundProperty, "ChromeText");
        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(Label("“" + collectionName + "” already exists."));
        content.Children.Add(Label("Update existing replaces that collection’s links. Save another copy creates a separate collection with a new ID.", secondary: true));
        var targetChoice = new ComboBox { Margin = new Thickness(0, 0, 0, 12), MinHeight = 30 };
        targetChoice.SetResourceReference(BackgroundProperty, "ChromeInput");
        targetChoice.SetResourceReference(ForegroundProperty, "ChromeText");
        AutomationProperties.SetName(targetChoice, "Existing collection to update");
        foreach (var item in matching)
        {
            // Each entry shows tab count, last-modified local time in short general format, and
            // the first tab's title, so same-named collections can be told apart.
            targetChoice.Items.Add(new ComboBoxItem
            {
                Content = item.Tabs.Count + " tabs • " + item.ModifiedAt.LocalDateTime.ToString("g") + " • " + item.Tabs[0].Title,
                Tag = item.Id,
                Foreground = (Brush)FindResource("ChromeText"),
                Background = (Brush)FindResource("ChromePanel")
            });
        }
        targetChoice.SelectedIndex = 0;
        if (matching.Count > 1)
        {
            content.Children.Add(Label("Choose the existing collection to update:"));
            content.Children.Add(targetChoice);
        }
        var actions = new WrapPanel();
        actions.Children.Add(Button("Update existing", () =>
        {
            existingId = (targetChoice.SelectedItem as ComboBoxItem)?.Tag as string;
            choice = 1;
            dialog.Close();
        }));
        actions.Children.Add(Button("Save another copy", () =>
        {
            choice = 2;
            dialog.Close();
        }));
        var cancelButton = Button("Cancel", dialog.Close);
        cancelButton.IsCancel = true;
        actions.Children.Add(cancelButton);
        content.Children.Add(actions);
        dialog.Content = content;
        dialog.ShowDialog();
        return (choice, existingId);
    }

    /// <summary>
    /// Runs a change only when idle and the window is open. ArgumentException messages appear as
    /// they are; other failures get a prefix saying the preview remains and are logged.
    /// </summary>
    private void Execute(Action action)
    {
        if (opening || isClosed) return;
        try { action(); }
        catch (ArgumentException messageException) { status.Text = messageException.Message; }
        catch (Exception exception)
        {
            status.Text = "The action could not be saved. Your preview is still available. " + exception.Message;
            CrashLog.Write("Study collection action failed", exception);
        }
    }

    /// <summary>
    /// Wrapped text block; secondary text uses the muted brush, and headings are 22 pt semibold
    /// instead of 13 pt normal.
    /// </summary>
    private TextBlock Label(string text, bool secondary = false, bool heading = false)
    {
        var label = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 7),
            FontSize = heading ? 22 : 13,
            FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, secondary ? "ChromeMutedText" : "ChromeText");
        return label;
    }

    /// <summary>
    /// Text box limited to maximumLength characters with the shared dialog input style and an
    /// accessible name.
    /// </summary>
    private TextBox Input(string accessibleName, int maximumLength)
    {
        var box = new TextBox { MaxLength = maximumLength, MinHeight = 30 };
        box.Style = (Style)FindResource("BookmarkDialogInput");
        AutomationProperties.SetName(box, accessibleName);
        return box;
    }

    /// <summary>
    /// Lays a placeholder over the box, hidden while the box has text. After loading it is aligned
    /// to the caret position of index 0, or to the left padding plus 2 when that rectangle is empty
    /// or NaN.
    /// </summary>
    private static Grid WithHint(TextBox box, string text)
    {
        var hint = new TextBlock
        {
            Text = text,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "ChromeMutedText");
        box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        box.Loaded += (_, _) => box.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            var caret = box.GetRectFromCharacterIndex(0);
            hint.FontSize = box.FontSize;
            hint.Margin = new Thickness(caret.IsEmpty || double.IsNaN(caret.X) ? box.Padding.Left + 2 : caret.X, 0, box.Padding.Right, 0);
        }));
        return new Grid { Children = { box, hint } };
    }

    /// <summary>
    /// Button with the dialog style that runs action on Click; not registered for disabling while
    /// opening.
    /// </summary>
    private Button Button(string text, Action action)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(11, 6, 11, 6),
            Margin = new Thickness(0, 0, 6, 4),
            Style = (Style)FindResource("BookmarkDialogButton")
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Same as Button, but added to mutatingButtons so it is disabled while a collection is
    /// opening.
    /// </summary>
    private Button ActionButton(string text, Action action)
    {
        var button = Button(text, action);
        mutatingButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Themed list with recycling virtualization and no horizontal scrolling, so long titles and
    /// addresses are cut with an ellipsis instead of widening the list.
    /// </summary>
    private ListBox List(object source, DataTemplate template)
    {
        var list = new ListBox
        {
            ItemsSource = (System.Collections.IEnumerable)source,
            ItemTemplate = template,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(2),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        list.SetResourceReference(BackgroundProperty, "ChromeInput");
        list.SetResourceReference(ForegroundProperty, "ChromeText");
        list.SetResourceReference(BorderBrushProperty, "ChromeDivider");
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(list, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 7, 8, 7)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.ForegroundProperty, FindResource("ChromeText")));
        list.ItemContainerStyle = style;
        return list;
    }

    /// <summary>
    /// Collection row: bold name, then text such as "5 saved tabs" and "Updated" with the short
    /// general date. The count and date bindings replace the plain ones TextFactory sets.
    /// </summary>
    private DataTemplate CollectionTemplate()
    {
        var factory = new FrameworkElementFactory(typeof(StackPanel));
        var title = TextFactory("Name", false);
        factory.AppendChild(title);
        var count = TextFactory("Tabs.Count", true);
        count.SetBinding(TextBlock.TextProperty, new Binding("Tabs.Count") { StringFormat = "{0} saved tabs" });
        factory.AppendChild(count);
        var updated = TextFactory("ModifiedAt", true);
        updated.SetBinding(TextBlock.TextProperty, new Binding("ModifiedAt") { StringFormat = "Updated {0:g}" });
        factory.AppendChild(updated);
        return new DataTemplate(typeof(StudyCollection)) { VisualTree = factory };
    }

    /// <summary>
    /// Tab row: title, address, and a layout line built by StudyTabLayoutConverter from five tab
    /// properties.
    /// </summary>
    private DataTemplate TabTemplate()
    {
        var factory = new FrameworkElementFactory(typeof(StackPanel));
        factory.AppendChild(TextFactory("Title", false));
        factory.AppendChild(TextFactory("Address", true));
        var layout = TextFactory("GroupName", true);
        layout.SetBinding(TextBlock.TextProperty, new MultiBinding
        {
            Converter = new StudyTabLayoutConverter(),
            Bindings =
            {
                new Binding("IsPinned"),
                new Binding("KeepAwake"),
                new Binding("GroupName"),
                new Binding("GroupCollapsed"),
                new Binding("IsVertical")
            }
        });
        factory.AppendChild(layout);
        return new DataTemplate(typeof(CapturedStudyTab)) { VisualTree = factory };
    }

    private FrameworkElementFactory TextFactory(string path, bool secondary)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(path));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(0, secondary ? 3 : 0, 0, 0));
        text.SetResourceReference(TextBlock.ForegroundProperty, secondary ? "ChromeMutedText" : "ChromeText");
        if (!secondary) text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        return text;
    }

    /// <summary>
    /// Turns the five bound values, in MultiBinding order (pinned, keep awake, group name, group
    /// collapsed, vertical), into one line. Pinned, keep awake, group "Calc" collapsed gives
    /// "Pinned • Keep awake • Group: Calc (collapsed)"; with no flags or group it returns an empty
    /// string.
    /// </summary>
    private sealed class StudyTabLayoutConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var parts = new List<string>();
            if (values[0] is bool pinned && pinned) parts.Add("Pinned");
            if (values[1] is bool awake && awake) parts.Add("Keep awake");
            if (values[4] is bool vertical && vertical) parts.Add("Vertical sidebar");
            if (values[2] is string group) parts.Add("Group: " + group + (values[3] is true ? " (collapsed)" : string.Empty));
            return string.Join(" • ", parts);
        }

        /// <summary>
        /// The layout line is display-only, so converting back is not supported.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
}
