/*
 * A WPF tool window lists saved page annotations and edits the note on one selected or newly
 * captured quote. It saves, deletes, restores and reveals that note through the owning main
 * window. The library is read asynchronously into allRows, filtered into the observable rows bound
 * to the list, and read again after each save, delete, undo, store change or manual refresh. One
 * draft, with its store generation and an optional captured page, drives the detail pane, and the
 * dirty flag triggers a discard prompt before that draft is replaced or the window closes. The
 * busy flag, set through SetBusy, locks the editor, list and action buttons while an async call
 * runs, and the updating flag silences selection and text handlers during programmatic changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lorrolix.Shell;

sealed class PageNotesWindow : Window
{
    /// <summary>
    /// The owner handles delete, restore, read, open and copy, while the same object seen as the
    /// controller handles save and reveal.
    /// </summary>
    private readonly MainWindow owner;
    private readonly IPageNotesController controller;
    private readonly PageAnnotationStore store;
    private readonly ObservableCollection<PageAnnotation> rows = new();
    private readonly ListBox list = new();
    private readonly TextBox filter = new();
    /// <summary>
    /// The editor caps a note at 8,000 characters, which matches the limit named in its accessible
    /// name.
    /// </summary>
    private readonly TextBox editor = new()
    {
        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxLength = 8000, MinHeight = 140
    };
    private readonly TextBlock title = new();
    private readonly TextBlock source = new();
    private readonly TextBlock quote = new();
    private readonly TextBlock status = new();
    /// <summary>
    /// Save and Delete get extra enable rules in SetBusy, and Undo is only shown after a
    /// non-temporary delete.
    /// </summary>
    private readonly Button save; private readonly Button delete; private readonly Button undo;
    /// <summary>
    /// The undo offer lasts ten seconds, and each tick withdraws it through ForgetUndo.
    /// </summary>
    private readonly DispatcherTimer undoTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Debounces filtering, so typing a burst of characters rebuilds the list once, 150 ms after
    /// the last key.
    /// </summary>
    private readonly DispatcherTimer filterTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// The deleted note is kept with the store generation it was deleted under, so a later clear of
    /// the store can invalidate the undo.
    /// </summary>
    private PageAnnotation? deletedNote; private int deletedGeneration;
    /// <summary>
    /// The actions list holds every button made by the Button helper, including Close and Refresh,
    /// while needsNote holds the buttons that need a draft.
    /// </summary>
    private readonly List<Button> actions = new(); private readonly List<Button> needsNote = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// A non-null capturedPage marks a draft started by BeginDraft that has not been saved yet, and
    /// Delete stays disabled while it is set.
    /// </summary>
    private PageAnnotation? draft; private PageIdentity? capturedPage;
    private IReadOnlyList<PageAnnotation> allRows = Array.Empty<PageAnnotation>();
    /// <summary>
    /// refreshVersion is bumped for each refresh, so only the newest read may replace the rows.
    /// </summary>
    private int draftGeneration; private long refreshVersion;
    private bool dirty, updating, busy, closed, ownerClosing;
    internal bool Temporary { get; }

    internal PageNotesWindow(MainWindow owner, PageAnnotationStore store, bool temporary)
    {
        this.owner = owner; controller = owner; this.store = store; Temporary = temporary;
        Owner = owner; Icon = owner.Icon; FontFamily = owner.FontFamily; FontSize = 13;
        Resources.MergedDictionaries.Add(owner.Resources);
        InstallerToolChrome.Adopt(this, true);
        Title = temporary ? "Temporary page notes — Private" : $"Page notes — {ProfilePaths.CurrentDisplayName}";
        Width = 860; Height = 650; MinWidth = 650; MinHeight = 480; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "ChromePanel"); SetResourceReference(ForegroundProperty, "ChromeText");
        var root = new DockPanel { Margin = new Thickness(20) };
        var header = Label(temporary ? "Page notes · Temporary" : "Page notes", 20);
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var privacy = Label(temporary
            ? "Private quotes and notes stay in this window's memory and are erased when the browser window closes."
            : "Select article text and choose Add study note. Plain study notes remain in the existing notes tray.");
        DockPanel.SetDock(privacy, Dock.Top); root.Children.Add(privacy);
        status.TextWrapping = TextWrapping.Wrap; status.MinHeight = 42;
        status.SetResourceReference(ForegroundProperty, "ChromeSecondaryText");
        AutomationProperties.SetName(status, "Page notes status");
        var bottom = new StackPanel(); bottom.Children.Add(status);
        var close = Button("Close", Close); close.HorizontalAlignment = HorizontalAlignment.Right;
        bottom.Children.Add(close);
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.4, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.6, GridUnitType.Star) });
        var left = new DockPanel();
        filter.MaxLength = 160; filter.Margin = new Thickness(0, 0, 0, 8);
        Input(filter, "Filter page notes by title, source or note");
        // Clearing the filter applies at once, while any other edit restarts the debounce timer.
        filter.TextChanged += (_, _) =>
        {
            filterTimer.Stop();
            if (filter.Text.Length == 0) ApplyFilter();
            else filterTimer.Start();
        };
        // Stopping the timer inside its own tick makes it fire once per typing burst.
        filterTimer.Tick += (_, _) => { filterTimer.Stop(); if (!closed) ApplyFilter(); };
        // The filter's margin moves onto the host grid so that the hint overlay lines up with the
        // text box itself.
        var filterHost = WithHint(filter, "Filter by title, source or note"); filterHost.Margin = filter.Margin;
        filter.Margin = new Thickness();
        DockPanel.SetDock(filterHost, Dock.Top); left.Children.Add(filterHost);
        var refresh = Button("Refresh library", async () => await RefreshAsync());
        DockPanel.SetDock(refresh, Dock.Bottom); left.Children.Add(refresh);
        refresh.Margin = new Thickness(0, 8, 0, 0);
        list.ItemsSource = rows; list.DisplayMemberPath = "Source.Title";
        list.SetResourceReference(BackgroundProperty, "ChromeBackground");
        list.SetResourceReference(ForegroundProperty, "ChromeText");
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        AutomationProperties.SetName(list, "Page notes library");
        // If the user keeps a dirty draft, the selection is put back on that draft under the
        // updating flag, so this handler is not re-entered. Otherwise the clicked note loads with
        // no captured page and the current store generation.
        list.SelectionChanged += (_, _) =>
        {
            if (updating || list.SelectedItem is not PageAnnotation selected) return;
            if (!DiscardDraft()) { updating = true; list.SelectedItem = draft; updating = false; }
            else SetDraft(selected, null, store.ClearGeneration);
        };
        left.Children.Add(list); grid.Children.Add(left);

        var right = new StackPanel(); Grid.SetColumn(right, 2);
        foreach (var text in new[] { title, source, quote })
        { text.TextWrapping = TextWrapping.Wrap; text.Margin = new Thickness(0, 0, 0, 10); text.SetResourceReference(ForegroundProperty, "ChromeText"); }
        title.FontWeight = FontWeights.SemiBold;
        source.SetResourceReference(ForegroundProperty, "ChromeSecondaryText");
        right.Children.Add(title); right.Children.Add(source);
        right.Children.Add(new ScrollViewer { Content = quote, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Input(editor, "Page note (maximum 8,000 characters)");
        editor.TextChanged += (_, _) => { if (!updating) dirty = true; };
        var editorLabel = Label("Note");
        editorLabel.Margin = new Thickness(0, 0, 0, 6);
        right.Children.Add(editorLabel);
        right.Children.Add(editor);
        // This local panel hides the actions field inside the constructor, so the buttons are
        // placed in the panel here while Button still registers each one in the field list.
        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 8) };
        save = Button("Save", SaveAsync);
        delete = Button("Delete", DeleteAsync);
        undo = Button("Undo delete", UndoDeleteAsync);
        undo.Visibility = Visibility.Collapsed;
        undoTimer.Tick += (_, _) => ForgetUndo();
        actions.Children.Add(save); actions.Children.Add(delete); actions.Children.Add(undo);
        needsNote.Add(Button("Reveal current", async () => await RevealAsync(false)));
        needsNote.Add(Button("Return to passage", async () => await RevealAsync(true)));
        needsNote.Add(Button("Open source", () => { if (draft is not null) owner.OpenPageNoteSource(draft, temporary); }));
        needsNote.Add(Button("Copy quote", () => { if (draft is not null) owner.CopyPageNoteText(draft.Anchor.Exact); }));
        foreach (var button in needsNote) actions.Children.Add(button);
        actions.Children.Add(Button("Copy draft", () => owner.CopyPageNoteText(editor.Text)));
        // Export is offered only for persisted notes, not in temporary windows.
        if (!temporary) actions.Children.Add(Button("Export saved notes…", () => owner.OpenResearchExport(null, null)));
        right.Children.Add(actions);
        grid.Children.Add(new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The last child is the scroll viewer just added, so it goes into the 0.6-star column,
        // with column 1 acting as an 18-pixel gap.
        Grid.SetColumn(grid.Children[^1], 2);
        root.Children.Add(grid);
        Content = root;
        NativeToolAccessibility.Attach(this, root, null, null, null);
        Closing += OnClosing;
        // Setting closed lets pending async continuations skip UI work after close, and the token
        // is cancelled before it is disposed.
        Closed += (_, _) => { closed = true; ForgetUndo(); filterTimer.Stop(); lifetime.Cancel(); lifetime.Dispose();
            store.Changed -= StoreChanged; };
        // Only non-temporary windows follow store changes.
        if (!temporary) store.Changed += StoreChanged;
        Loaded += async (_, _) => await RefreshAsync();
        // Sets the first enabled states: with no draft yet, Save, Delete and the note buttons
        // start disabled.
        SetBusy(false);
    }

    /// <summary>
    /// Ignored while busy or when the user keeps a dirty draft. Selection is cleared under updating
    /// so the list handler does not load a saved note over the capture.
    /// </summary>
    internal void BeginDraft(PageAnnotation annotation, PageIdentity page, int generation)
    {
        if (busy || !DiscardDraft()) return;
        updating = true; list.SelectedItem = null; updating = false;
        // dirty is set after SetDraft, because SetDraft resets it, so a fresh capture counts as
        // unsaved before any typing.
        SetDraft(annotation, page, generation); dirty = true;
        status.Text = Temporary
            ? "Temporary draft — saved only in memory."
            : "Draft — Save writes this quote and note to this profile.";
        editor.Focus();
    }

    /// <summary>
    /// The editor text is assigned under updating so TextChanged does not mark the draft dirty, and
    /// SetBusy(false) recomputes the buttons for the new draft.
    /// </summary>
    private void SetDraft(PageAnnotation annotation, PageIdentity? page, int generation)
    {
        draft = annotation; capturedPage = page; draftGeneration = generation;
        title.Text = annotation.Source.Title; source.Text = annotation.Source.Address; quote.Text = annotation.Anchor.Exact;
        updating = true; editor.Text = annotation.Note; updating = false; dirty = false; SetBusy(false);
    }
    /// <summary>
    /// Returns true at once when nothing is unsaved, and otherwise only when the user answers Yes.
    /// </summary>
    private bool DiscardDraft() => !dirty || LorrolixMessageBox.Show(this,
        "Discard this unsaved draft? Copy draft keeps the text available before closing.",
        "Page notes", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private async void SaveAsync()
    {
        if (busy || draft is null) return;
        // The record copy takes the editor text, so the draft shown stays unchanged until the save
        // succeeds.
        var note = draft with { Note = editor.Text };
        SetBusy(true); status.Text = "Saving…";
        try
        {
            var saved = await controller.SaveAsync(note, capturedPage, Temporary, draftGeneration, lifetime.Token);
            // After any await the window may have closed, so UI state is touched only while it is
            // open.
            if (closed) return;
            draft = saved;
            // Clearing capturedPage turns the draft into a saved note, which enables Delete.
            capturedPage = null; dirty = false;
            status.Text = Temporary
                ? "Saved in memory for this browser window."
                : "Saved.";
            await RefreshAsync();
        }
        catch (Exception ex) { if (!closed) { dirty = true; status.Text = "Save failed — draft kept. " + ex.Message; } }
        finally { if (!closed) SetBusy(false); }
    }
    private async void DeleteAsync()
    {
        // A captured draft that has not been saved cannot be deleted.
        if (busy || draft is null || capturedPage is not null) return;
        if (LorrolixMessageBox.Show(this, "Delete this page note?",
            "Page notes", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var id = draft.Id; SetBusy(true);
        var removed = draft; var generation = draftGeneration;
        try
        {
            await owner.DeletePageNoteAsync(id, Temporary, generation);
            if (closed) return;
            // If the store generation moved during the delete, for example from 3 to 4 after a
            // clear, the editor keeps its content and only reports the change.
            if (generation != store.ClearGeneration) { status.Text = "The notes library changed."; return; }
            draft = null; dirty = false; capturedPage = null;
            updating = true; editor.Clear(); updating = false; title.Text = source.Text = quote.Text = "";
            ForgetUndo();
            if (Temporary) status.Text = "Deleted.";
            else
            {
                // Only persisted notes get an undo, so temporary deletes are final.
                deletedNote = removed; deletedGeneration = generation;
                undo.Visibility = Visibility.Visible; undoTimer.Start();
                status.Text = "Deleted. Undo is available for ten seconds.";
            }
            await RefreshAsync();
        }
        catch (Exception ex) { if (!closed) status.Text = "Delete failed — note kept. " + ex.Message; }
        finally { if (!closed) SetBusy(false); }
    }
    private async void UndoDeleteAsync()
    {
        if (busy || deletedNote is not { } note) return;
        // The generation is read before ForgetUndo, and ForgetUndo hides the button so the same
        // note cannot be restored twice.
        var generation = deletedGeneration;
        ForgetUndo(); SetBusy(true);
        try
        {
            await owner.RestorePageNoteAsync(note, generation);
            if (closed) return;
            await RefreshAsync();
            // The restored note is loaded into the editor only when nothing else is being edited.
            if (!dirty && draft is null)
            {
                SetDraft(note, null, generation);
                updating = true; list.SelectedItem = rows.FirstOrDefault(item => item.Id == note.Id); updating = false;
            }
            status.Text = "Note restored.";
        }
        catch (Exception ex) { if (!closed) status.Text = "Undo failed. " + ex.Message; }
        finally { if (!closed) SetBusy(false); }
    }
    private void ForgetUndo() { undoTimer.Stop(); deletedNote = null; undo.Visibility = Visibility.Collapsed; }

    /// <summary>
    /// openSource is true for Return to passage and false for Reveal current. Both a false result
    /// and an exception point the user to Copy quote or Open source.
    /// </summary>
    private async Task RevealAsync(bool openSource)
    {
        if (busy || draft is null) return;
        SetBusy(true);
        status.Text = openSource
            ? "Opening source and finding passage…"
            : "Finding passage…";
        try
        {
            var ok = await controller.RevealAsync(draft, openSource, lifetime.Token);
            if (!closed) status.Text = ok
                ? "Passage revealed."
                : "Passage changed or unavailable. Use Copy quote or Open source.";
        }
        catch (Exception ex)
        {
            if (!closed)
                status.Text = "Passage changed or unavailable. " + ex.Message + " Use Copy quote or Open source.";
        }
        finally { if (!closed) SetBusy(false); }
    }

    /// <summary>
    /// If refreshes 1 and 2 overlap and 1 finishes last, its version no longer equals
    /// refreshVersion, so its rows are dropped. A read is also dropped when the store generation
    /// changed or the shell closed, and errors show only for the newest refresh.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (closed) return;
        var version = ++refreshVersion;
        var generation = store.ClearGeneration;
        try
        {
            var values = await owner.ReadPageNotesAsync(Temporary, generation);
            if (closed || owner.IsShellClosed || version != refreshVersion || generation != store.ClearGeneration) return;
            allRows = values; ApplyFilter();
        }
        catch (Exception ex)
        {
            if (!closed && version == refreshVersion)
                status.Text = "Library unavailable. " + ex.Message;
        }
    }
    /// <summary>
    /// The handler is queued on this window's dispatcher. There it withdraws an undo from an older
    /// generation and keeps a stale draft but warns about it before re-reading.
    /// </summary>
    private void StoreChanged() => Dispatcher.BeginInvoke(new Action(async () =>
    {
        if (closed) return;
        if (deletedNote is not null && deletedGeneration != store.ClearGeneration) ForgetUndo();
        if (draft is not null && draftGeneration != store.ClearGeneration)
            status.Text = "Page notes were cleared. This editor draft is kept; copy it before closing.";
        await RefreshAsync();
    }));

    /// <summary>
    /// Each note matches when the filter is a case-insensitive substring of its title, address and
    /// note joined by spaces, so an empty filter keeps every row. updating stops the clear and
    /// reselect from firing the discard prompt, and a draft missing from the filtered rows leaves
    /// nothing selected.
    /// </summary>
    private void ApplyFilter()
    {
        updating = true;
        try
        {
            rows.Clear();
            foreach (var note in allRows.Where(item =>
                (item.Source.Title + " " + item.Source.Address + " " + item.Note).Contains(filter.Text, StringComparison.OrdinalIgnoreCase)))
                rows.Add(note);
            if (draft is not null) list.SelectedItem = rows.FirstOrDefault(item => item.Id == draft.Id);
        }
        finally { updating = false; }
    }

    /// <summary>
    /// The loop over actions first sets every button, then the later lines narrow the ones that
    /// need a note. For example, an idle captured draft gets Save enabled but Delete disabled.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value; editor.IsReadOnly = value; list.IsEnabled = !value;
        foreach (var button in actions) button.IsEnabled = !value;
        foreach (var button in needsNote) button.IsEnabled = !value && draft is not null;
        save.IsEnabled = !value && draft is not null;
        delete.IsEnabled = !value && draft is not null && capturedPage is null;
    }
    /// <summary>
    /// Every button made here is also added to the actions list, so SetBusy disables it while work
    /// runs.
    /// </summary>
    private Button Button(string text, Action action)
    {
        var button = new Button
        {
            Content = text,
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(10, 6, 10, 6)
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "ChromeActionButtonStyle");
        button.Click += (_, _) => action();
        actions.Add(button);
        return button;
    }
    private static TextBlock Label(string text, int size = 13) => new()
    { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
    /// <summary>
    /// Lays a click-through hint over the box that shows only while the box is empty. After layout,
    /// the hint's left margin is set to the caret x at index 0, or to the left padding plus 2 when
    /// that rect is empty or NaN.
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
        box.Loaded += (_, _) => box.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            var caret = box.GetRectFromCharacterIndex(0);
            hint.FontSize = box.FontSize;
            hint.Margin = new Thickness((caret.IsEmpty || double.IsNaN(caret.X) ? box.Padding.Left + 2 : caret.X),
                0, box.Padding.Right, 0);
        });
        return new Grid { Children = { box, hint } };
    }
    /// <summary>
    /// The name serves as both the accessible name and the tooltip.
    /// </summary>
    private static void Input(TextBox box, string name)
    {
        box.Padding = new Thickness(8);
        box.SetResourceReference(Control.BackgroundProperty, "ChromeBackground");
        box.SetResourceReference(Control.ForegroundProperty, "ChromeText");
        box.SetResourceReference(Control.BorderBrushProperty, "ChromeDivider");
        AutomationProperties.SetName(box, name);
        box.ToolTip = name;
    }
    /// <summary>
    /// Closing is refused while busy or when the user keeps the draft, unless the owner is closing.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!ownerClosing && (busy || !DiscardDraft())) e.Cancel = true;
    }

    /// <summary>
    /// ownerClosing is set before Close so OnClosing does not cancel. The token is cancelled so
    /// that pending save and reveal calls see cancellation.
    /// </summary>
    internal void CloseForOwner()
    {
        ownerClosing = true;
        lifetime.Cancel();
        Close();
    }
}
