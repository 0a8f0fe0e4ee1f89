/*
 * Offers a choice about the pending crash-recovery session read once at construction. That read
 * sets the message and whether Restore is enabled. While open, the window shows the coordinator's
 * progress messages. Restore awaits RestoreAsync with a cancellation source that the Closing
 * handler cancels. The decided flag is set only by a successful restore or discard. If the
 * start-up window closes without it, StartFresh runs.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>
/// Offers the tabs of a session that did not end cleanly: Restore reopens them (and can be
/// cancelled), Discard drops the saved copy. Closing the start-up offer without a choice starts
/// fresh while keeping the copy until a clean exit has saved a new session.
/// </summary>
internal sealed class RecoveryWindow : LorrolixStyledWindow
{
    private readonly RecoveryCoordinator recovery;
    private readonly TextBlock status = Body("", Muted, 13);
    private readonly Button restore;
    private readonly Button discard;
    /// <summary>
    /// Non-null only while a restore is running. The Closing handler reads it to decide whether to
    /// cancel instead of closing.
    /// </summary>
    private CancellationTokenSource? restoring;
    private bool decided;

    internal RecoveryWindow(RecoveryCoordinator recovery, MainWindow owner, bool startup)
        : base(owner, "Restore tabs", 520, 340, "bhimbetka-hunt.jpg")
    {
        this.recovery = recovery;
        var pending = recovery.ReadPending();
        var panel = new StackPanel { Margin = new Thickness(36, 0, 32, 24) };
        panel.Children.Add(Heading(startup ? "Lorrolix did not close properly" : "Restore your last session", 22));
        // Counts are pluralised separately; one tab in two windows reads "1 tab in 2 windows".
        panel.Children.Add(Body(pending is null ? "There are no tabs left to restore."
            : $"{pending.TabCount} tab{(pending.TabCount == 1 ? "" : "s")} in {pending.Windows.Count} " +
              $"window{(pending.Windows.Count == 1 ? "" : "s")} from {pending.Timestamp.ToLocalTime():g} can open again.",
            Muted, 13.5));
        status.Margin = new Thickness(0, 12, 0, 0);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        panel.Children.Add(status);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0),
        };
        discard = Secondary("Discard", Discard);
        discard.Margin = new Thickness(0, 0, 10, 0);
        actions.Children.Add(discard);
        restore = Primary("Restore", Restore);
        restore.IsDefault = true;
        // Discard stays enabled even with nothing pending.
        restore.IsEnabled = pending is not null;
        actions.Children.Add(restore);
        panel.Children.Add(actions);
        Show(panel, true);
        NativeToolAccessibility.Attach(this, panel, restore);
        // Unsubscribed in Closed, so the coordinator stops updating a window that has gone.
        recovery.ProgressChanged += ShowProgress;
        Closing += (_, e) =>
        {
            // A running restore is cancelled first; the window closes once it has stopped.
            if (restoring is not null) { restoring.Cancel(); e.Cancel = true; }
        };
        Closed += (_, _) =>
        {
            recovery.ProgressChanged -= ShowProgress;
            // StartFresh goes through Run, so its failures are logged instead of thrown from the
            // Closed handler.
            if (startup && !decided) Run(recovery.StartFresh);
        };
    }

    /// <summary>
    /// Posts to the window's dispatcher, so the status line is updated on the UI thread whichever
    /// thread raises the event.
    /// </summary>
    private void ShowProgress(RecoveryProgress progress) =>
        Dispatcher.BeginInvoke(() => status.Text = progress.Message);

    private async void Restore()
    {
        // Both buttons are disabled so neither can start a second action while the restore runs.
        restore.IsEnabled = discard.IsEnabled = false;
        status.Text = "Opening tabs…";
        restoring = new CancellationTokenSource();
        RecoveryResult? result = null;
        // Only InvalidOperationException is caught here. Its message is shown and result stays
        // null.
        try { result = await recovery.RestoreAsync(restoring.Token); }
        catch (InvalidOperationException error) { status.Text = error.Message; }
        finally
        {
            // Clearing restoring in finally lets a later Close go through instead of being
            // cancelled again.
            restoring.Dispose();
            restoring = null;
        }
        // A null result re-enables both buttons so the person can try again or discard.
        if (result is null) { restore.IsEnabled = discard.IsEnabled = true; return; }
        decided = true;
        // The window closes before the summary, so the message box is owned by the main window and
        // only shown while that is visible.
        Close();
        // For three restored tabs and one failure this reads "Opened 3 tabs. 1 failed, 0
        // incompatible and 0 cancelled."
        if (!result.IsComplete && Owner is { IsVisible: true } owner)
            LorrolixMessageBox.Show(owner,
                $"Opened {result.RestoredCount} tabs. {result.FailedEntryIds.Count} failed, {result.SkippedEntryIds.Count} incompatible and {result.CancelledEntryIds.Count} cancelled." +
                (result.SaveError is null ? "" : "\n\n" + result.SaveError),
                "Lorrolix session restore", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Discard()
    {
        // A failed discard keeps the window open, with the error in the status line.
        if (!Run(recovery.DiscardPreviousSession)) return;
        decided = true;
        Close();
    }

    /// <summary>Shows a refused or failed step in the window instead of throwing.</summary>
    private bool Run(Action step)
    {
        // Exceptions of any other kind propagate to the caller.
        try { step(); return true; }
        catch (Exception error) when (error is InvalidOperationException || SessionSnapshotStore.IsStorageError(error))
        {
            CrashLog.Write("Recovery choice failed", error);
            status.Text = error.Message;
            return false;
        }
    }
}
