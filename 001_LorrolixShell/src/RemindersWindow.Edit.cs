using System.Globalization;

namespace Lorrolix.Shell;

internal sealed partial class RemindersWindow
{
    /// <summary>
    /// Loads item into the editor. Saving then changes that reminder, as long as nobody else changed
    /// it meanwhile. A reminder without a due time gets one hour from now as its suggested time.
    /// </summary>
    private void Edit(ReminderItem item)
    {
        editing = item;
        editorHeading.Text = item.Completed ? "Completed reminder" : "Edit reminder";
        title.Text = item.Title;
        notes.Text = item.Notes;
        scheduled.IsChecked = item.DueUtc is not null;
        var due = item.DueUtc?.ToLocalTime() ?? DateTimeOffset.Now.AddHours(1);
        date.SelectedDate = due.Date;
        time.Text = due.ToString("HH:mm", CultureInfo.InvariantCulture);
        UpdateActions();
    }
}
