/*
 * Builds the reminders window: a searchable list of saved reminders on the left and an editor for
 * one reminder on the right, both backed by the shared ReminderStore. Choosing a list entry passes
 * its ReminderItem to Edit, and Save converts the chosen local date and time to UTC before handing
 * it to the store. Button, shortcut and refresh work runs through Execute, which shows the handled
 * exception types in the status line instead of letting them escape. The fields editing,
 * refreshing and isClosed are shared state: the reminder being edited, a guard against selection
 * events while the list is rebuilt, and a stop for store notifications after closing. Store
 * changes can come from another thread and are queued onto the window's dispatcher.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Lorrolix.Shell;

internal sealed partial class RemindersWindow : EverydayToolWindow
{
    /// <summary>
    /// Its Changed event is subscribed in the constructor and removed again when the window closes.
    /// </summary>
    private readonly ReminderStore store;
    private readonly ListBox library;
    private readonly TextBox title;
    private readonly TextBox notes;
    private readonly DatePicker date;
    private readonly TextBox time;
    private readonly CheckBox scheduled;
    private readonly TextBox filter;
    private readonly CheckBox includeCompleted;
    private readonly TextBlock status;
    private readonly TextBlock editorHeading;
    private readonly TextBlock count;
    private readonly Button complete;
    private readonly Button snooze;
    private readonly Button delete;
    /// <summary>
    /// Null means the editor holds a new draft; otherwise its Id and ModifiedUtc go to store.Save
    /// so the existing reminder is updated.
    /// </summary>
    private ReminderItem? editing;
    /// <summary>
    /// True only while Refresh rebuilds the list, so re-selecting an entry in code does not run
    /// Edit and overwrite the editor.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Set on Closed so that late or already queued store notifications do not refresh a closed
    /// window.
    /// </summary>
    private bool isClosed;

    internal RemindersWindow(Window owner, ReminderStore store)
        : base(owner, "Reminders", 900, 760)
    {
        this.store = store;
        MinWidth = 750;
        MinHeight = 590;

        var header = new StackPanel();
        header.Children.Add(Label("Reminders & to do", true));
        header.Children.Add(Label("Local to " + ProfilePaths.CurrentDisplayName + ". Alerts run while Lorrolix is open; missed reminders appear once when you return.", false));
        count = Label("", false);
        header.Children.Add(count);
        DockPanel.SetDock(header, Dock.Top);
        Body.Children.Add(header);

        status = Named(Label("Create a to do, or add a date and time for an alert.", false), "ReminderStatus");
        status.MinHeight = 42; status.Margin = new(0, 14, 0, 0);
        DockPanel.SetDock(status, Dock.Bottom);
        Body.Children.Add(status);

        var layout = new Grid();
        layout.ColumnDefinitions.Add(new() { Width = new(0.46, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new() { Width = new(20) });
        layout.ColumnDefinitions.Add(new() { Width = new(0.54, GridUnitType.Star) });
        Body.Children.Add(layout);

        var libraryPanel = new DockPanel();
        layout.Children.Add(libraryPanel);
        var libraryActions = new StackPanel();
        libraryActions.Children.Add(Named(ActionButton("+ New reminder", New), "ReminderNew"));
        libraryActions.Children.Add(Label("Search", false));
        filter = Named(Input("Search reminders", 160), "ReminderFilter");
        filter.ToolTip = "Search titles and notes";
        filter.Margin = new(0, 0, 0, 8);
        libraryActions.Children.Add(filter);
        includeCompleted = new()
        {
            Content = "Show completed items",
            MinHeight = 28,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new(6, 0, 0, 0)
        };
        libraryActions.Children.Add(includeCompleted);
        DockPanel.SetDock(libraryActions, Dock.Top);
        libraryPanel.Children.Add(libraryActions);

        library = Named(new ListBox(), "ReminderList");
        library.SelectionChanged += (_, _) =>
        {
            // The "empty list" placeholder entry has no ReminderItem tag, so picking it does
            // nothing.
            if (!refreshing && library.SelectedItem is ListBoxItem { Tag: ReminderItem item }) Edit(item);
        };
        libraryPanel.Children.Add(library);

        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroller, 2);
        layout.Children.Add(scroller);
        var panel = new StackPanel();
        scroller.Content = panel;
        editorHeading = Label("New reminder", true);
        editorHeading.FontSize = 18;
        panel.Children.Add(editorHeading);

        panel.Children.Add(Label("Title", false));
        title = Named(Input("Reminder title", 160), "ReminderTitle");
        panel.Children.Add(title);
        panel.Children.Add(Label("Notes", false));
        notes = Named(Input("Reminder notes", 4000), "ReminderNotes");
        notes.AcceptsReturn = true; notes.TextWrapping = TextWrapping.Wrap;
        notes.MinHeight = 90; notes.MaxHeight = 130;
        notes.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        panel.Children.Add(notes);

        scheduled = new()
        {
            Content = "Remind me at a date and time",
            MinHeight = 28,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new(6, 0, 0, 0)
        };
        panel.Children.Add(Named(scheduled, "ReminderScheduled"));
        var duePanel = new Grid();
        duePanel.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        duePanel.ColumnDefinitions.Add(new() { Width = new(86) });
        date = Named(new DatePicker
        {
            SelectedDate = DateTime.Today,
            Margin = new(0, 0, 8, 0),
            FontSize = 14,
            VerticalContentAlignment = VerticalAlignment.Center,
            DisplayDateStart = new(2000, 1, 1),
            DisplayDateEnd = new(2199, 12, 31)
        }, "ReminderDate");
        date.ToolTip = "Local date";
        duePanel.Children.Add(date);
        time = Named(Input("Due time in 24-hour HH:mm format", 5), "ReminderTime");
        time.Text = "09:00";
        time.ToolTip = "Local time · 24-hour HH:mm";
        Grid.SetColumn(time, 1);
        duePanel.Children.Add(time);
        panel.Children.Add(duePanel);
        var zone = Label("Local time · " + TimeZoneInfo.Local.DisplayName, false);
        zone.Margin = new(0, 6, 0, 12);
        panel.Children.Add(zone);
        // The date and time inputs follow the checkbox, and start disabled because the box starts
        // unchecked.
        scheduled.Checked += (_, _) => duePanel.IsEnabled = true;
        scheduled.Unchecked += (_, _) => duePanel.IsEnabled = false;
        duePanel.IsEnabled = false;

        var saveButton = Named(ActionButton("Save reminder", Save), "ReminderSave");
        saveButton.Tag = "primary";
        panel.Children.Add(saveButton);
        var actions = new WrapPanel { Margin = new(0, 14, 0, 0) };
        complete = Named(ActionButton("Complete", () => Execute(() =>
        {
            var item = editing;
            if (item is null) return;
            store.SetCompleted(item.Id, !item.Completed);
            // Single throws InvalidOperationException if the reminder is gone; Execute catches
            // that and shows it in the status line.
            Edit(store.List().Single(current => current.Id == item.Id));
            Refresh();
            // item is the snapshot from before the toggle, so a reminder that was completed gets
            // the "Reopened" message.
            status.Text = item.Completed ? "Reopened reminder." : "Reminder completed.";
        })), "ReminderComplete");
        actions.Children.Add(complete);
        snooze = Named(ActionButton("Snooze 10 min", () => Execute(() =>
        {
            var item = editing;
            if (item is null) return;
            // The new due time is ten minutes after now in UTC, whatever the old due time was.
            store.Snooze(item.Id, DateTimeOffset.UtcNow.AddMinutes(10));
            Edit(store.List().Single(current => current.Id == item.Id));
            Refresh();
            status.Text = "Snoozed for 10 minutes.";
        })), "ReminderSnooze");
        actions.Children.Add(snooze);
        delete = Named(ActionButton("Delete", () => Execute(() =>
        {
            var item = editing;
            if (item is null) return;
            store.Delete(item.Id);
            New();
            status.Text = "Reminder deleted.";
        })), "ReminderDelete");
        actions.Children.Add(delete);
        panel.Children.Add(actions);
        actions.Children.Add(ActionButton("Reload saved", () => Execute(() =>
        {
            var item = editing;
            // Reloading throws away unsaved edits; with no reminder open it just resets to a blank
            // draft.
            if (item is not null) Edit(store.List().Single(current => current.Id == item.Id));
            else New();
        })));
        panel.Children.Add(Label("To do items without a due date stay in your list. Complete or delete them when finished.", false));
        filter.TextChanged += (_, _) => Refresh();
        includeCompleted.Checked += (_, _) => Refresh();
        includeCompleted.Unchecked += (_, _) => Refresh();
        // PreviewKeyDown sees keys before a focused text box does, so Ctrl+S and Ctrl+N work
        // anywhere in the window; the exact modifier check means Ctrl+Shift+S is ignored.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { Save(); e.Handled = true; }
            else if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control) { New(); e.Handled = true; }
        };
        store.Changed += StoreChanged;
        // Unsubscribing here means the store does not hold a handler into a closed window.
        Closed += (_, _) => { isClosed = true; store.Changed -= StoreChanged; };
        Loaded += (_, _) =>
        {
            // Applying the template early makes its PART_TextBox findable, so its style can be
            // replaced with the one keyed by its type.
            date.ApplyTemplate();
            if (date.Template.FindName("PART_TextBox", date) is DatePickerTextBox datePickerTextBox)
                datePickerTextBox.Style = (Style)FindResource(typeof(DatePickerTextBox));
            title.Focus();
        };
        Refresh();
        New();
    }

    private void StoreChanged()
    {
        if (isClosed || Dispatcher.HasShutdownStarted) return;

        // When Changed is raised off the UI thread, Refresh is queued with BeginInvoke; isClosed
        // is checked again because the window may close before the queued call runs.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(() =>
            {
                if (!isClosed) Refresh();
            });
            return;
        }

        Refresh();
    }

    /// <summary>
    /// Rebuilds the list from the store. A reminder shows if completed items are enabled or it is
    /// open, and if the search text is empty or occurs in its title or notes, ignoring case.
    /// Sorting puts open items first, then earliest effective due time with undated items last
    /// (MaxValue), then title. For example, an open item due tomorrow comes before an open undated
    /// one, and both come before any completed item.
    /// </summary>
    private void Refresh() => Execute(() =>
    {
        var saved = store.List();
        var selectedId = editing?.Id;
        var visible = saved
            .Where(item => (includeCompleted.IsChecked == true || !item.Completed) &&
                           (filter.Text.Length == 0
            || item.Title.Contains(filter.Text, StringComparison.OrdinalIgnoreCase)
            || item.Notes.Contains(filter.Text, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(item => item.Completed)
            .ThenBy(item => item.EffectiveDueUtc ?? DateTimeOffset.MaxValue)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        refreshing = true;
        try
        {
            library.Items.Clear();
            foreach (var item in visible)
            {
                var content = new StackPanel();
                content.Children.Add(new TextBlock
                {
                    Text = (item.Completed ? "✓  " : "") + item.Title,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeights.SemiBold
                });
                var summary = Label(item.Summary, false);
                summary.FontSize = 11;
                summary.Margin = new(0, 4, 0, 0);
                content.Children.Add(summary);
                var listItem = new ListBoxItem { Content = content, Tag = item };
                library.Items.Add(listItem);
                // The reminder being edited stays highlighted after the rebuild; the refreshing
                // flag keeps this from calling Edit.
                if (item.Id == selectedId) library.SelectedItem = listItem;
            }
            // Counts use every saved reminder, not just the visible ones, so searching does not
            // change them.
            count.Text = $"{saved.Count(item => !item.Completed)} active · {saved.Count(item => item.Completed)} completed · {saved.Count}/{500} saved";
            if (visible.Length == 0)
                library.Items.Add(new ListBoxItem
                {
                    Content = Label(saved.Count == 0 ? "Your list is clear. Add your first reminder." : "No matching reminders.", false),
                    IsEnabled = false
                });
        }
        finally { refreshing = false; }

        // If the open reminder is no longer in the store, the editor falls back to draft mode but
        // keeps its text, so the next Save sends a null Id and creates a new reminder.
        var previous = editing;
        if (previous is not null && saved.All(item => item.Id != previous.Id))
        {
            editing = null;
            editorHeading.Text = "New reminder";
            UpdateActions();
            status.Text = "This reminder was deleted in another window. Your draft is kept; saving will create a new reminder.";
        }
    });

    private void UpdateActions()
    {
        // Snooze is only offered for an open reminder that has a DueUtc; Complete doubles as
        // Reopen for completed ones.
        complete.IsEnabled = delete.IsEnabled = editing is not null;
        complete.Content = editing?.Completed == true ? "Reopen" : "Complete";
        snooze.IsEnabled = editing is not null && !editing.Completed && editing.DueUtc is not null;
    }

    private void New()
    {
        editing = null;
        library.SelectedItem = null;
        editorHeading.Text = "New reminder";
        title.Clear(); notes.Clear();
        scheduled.IsChecked = false;
        date.SelectedDate = DateTime.Today;
        // The default time is one hour from now, formatted with the invariant culture, e.g. 14:20
        // becomes "15:20".
        time.Text = DateTime.Now.AddHours(1).ToString("HH:mm", CultureInfo.InvariantCulture);
        UpdateActions();
        title.Focus();
    }

    /// <summary>
    /// Reads the editor, works out an optional UTC due time, saves, then refreshes the list and
    /// reloads the saved reminder into the editor.
    /// </summary>
    private void Save() => Execute(() =>
    {
        DateTimeOffset? due = null;
        if (scheduled.IsChecked == true)
        {
            // Without a date, or with time text that is not hours and minutes separated by a
            // colon, an ArgumentException is raised and shown through Execute.
            if (date.SelectedDate is not { } selectedDate
                || !TimeSpan.TryParseExact(time.Text, "hh\\:mm", CultureInfo.InvariantCulture, out var selectedTime))
                throw new ArgumentException("Choose a date and enter a 24-hour time such as 09:30.");
            // Unspecified kind makes TimeZoneInfo.Local read the value as local wall-clock time.
            var local = DateTime.SpecifyKind(selectedDate.Date + selectedTime, DateTimeKind.Unspecified);
            // A time in the spring-forward gap never happens locally, so it is rejected instead of
            // being silently shifted.
            if (TimeZoneInfo.Local.IsInvalidTime(local))
                throw new ArgumentException("This time is skipped by daylight saving. Choose another time.");
            // For a repeated fall-back hour the larger offset is used, which is the first
            // occurrence: 01:30 with offsets -4 and -5 hours picks -4, giving 05:30 UTC.
            var offset = TimeZoneInfo.Local.IsAmbiguousTime(local)
                ? TimeZoneInfo.Local.GetAmbiguousTimeOffsets(local).Max()
                : TimeZoneInfo.Local.GetUtcOffset(local);
            due = new DateTimeOffset(local, offset).ToUniversalTime();
        }

        var saved = store.Save(editing?.Id, title.Text, notes.Text, due, DateTimeOffset.UtcNow, editing?.ModifiedUtc);
        editing = saved;
        // Completed items are hidden unless shown, so the filter is switched on to keep the saved
        // reminder visible in the list.
        if (saved.Completed) includeCompleted.IsChecked = true;
        Refresh();
        Edit(saved);
        status.Text = "Saved locally. " + (due is null ? "No scheduled alert." : "Alerts run while Lorrolix is open; missed alerts appear on restart.");
    });

    /// <summary>
    /// Only the listed exception types are caught and shown in salmon, and any other exception is
    /// passed on. On success only the colour resets; callers set the message text after their own
    /// work.
    /// </summary>
    private void Execute(Action action)
    {
        try { action(); status.Foreground = Muted; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            status.Text = ex.Message;
            status.Foreground = Brushes.Salmon;
        }
    }
}
