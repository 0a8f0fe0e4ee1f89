/*
 * Runs three asynchronous main-window tasks: turning a text selection into a draft page
 * annotation, asking the hunting view's page a yes/no question, and sending a playback command to
 * the floating media session. Before each await, the code records the capture source, clear
 * generation or media generation. It checks them again afterward, so a result that arrives after
 * the tab, notes state or media owner has changed is dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    private async void AnnotateSelectionAsync(BrowserTab tab, PageIdentity page, string selection)
    {
        // Rejects inactive tabs and selections outside 1 to 4000 characters; an empty selection
        // returns here.
        if (activeTab != tab || !CanAnnotate(tab, page) || selection.Length is < 1 or > 4000) return;
        // Only the newest selection may open a draft. The 8-second timeout below ends a slow
        // capture with OperationCanceledException, which is swallowed.
        annotationCapture?.Cancel();
        annotationCapture?.Dispose();
        var capture = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        annotationCapture = capture;
        var generation = services.PageAnnotations.ClearGeneration;
        var title = ResearchTrailStore.CleanTitle(tab.Title, page.Address);
        try
        {
            var anchor = await CreateAnnotationResolver(tab, page, generation, capture.Token).CaptureAsync(page, selection, capture.Token);
            // The reference check on annotationCapture detects a newer capture that started during
            // the await.
            if (activeTab != tab || !CanAnnotate(tab, page) || generation != services.PageAnnotations.ClearGeneration || annotationCapture != capture) return;
            // The anchor must match the selection exactly, carry at most 64 characters of context
            // on each side, and start at an offset from 0 to 2,000,000.
            if (anchor is null || anchor.Exact != selection || anchor.Prefix is null || anchor.Prefix.Length > 64 || anchor.Suffix is null || anchor.Suffix.Length > 64 || (anchor.StartOffset is < 0 or > 2_000_000))
            {
                LorrolixMessageBox.Show(this, "This selection cannot be anchored safely. Select rendered article text in the main page, outside editable controls. The page may also have changed.", "Page notes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!PageAnnotationStore.TryAddress(page.Address, out var address)) return;
            // A notes window in the other privacy mode is closed. If it still exists afterward,
            // the next line stops so private and normal notes are never mixed.
            if (pageNotesWindow is not null && pageNotesWindow.Temporary != tab.IsPrivate) pageNotesWindow.Close();
            if (pageNotesWindow is not null && pageNotesWindow.Temporary != tab.IsPrivate) return;
            OpenPageNotes();
            var annotation = new PageAnnotation(Guid.NewGuid().ToString("N"), new SourceReference(Guid.NewGuid().ToString("N"), address, title, DateTimeOffset.UtcNow, null, null), anchor, "", DateTimeOffset.UtcNow);
            pageNotesWindow?.BeginDraft(annotation, page, generation);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (CanAnnotate(tab, page)) LorrolixMessageBox.Show(this, "The selection could not be captured. " + exception.Message, "Page notes", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            // Clears the field only if no newer capture has replaced it.
            if (annotationCapture == capture) annotationCapture = null;
            capture.Dispose();
        }
    }

    private async Task<bool> AskHuntingConfirmationAsync(BrowserTab tab, HuntingView view, string question, CancellationToken token)
    {
        // RunContinuationsAsynchronously keeps whoever sets the answer from running this method's
        // continuation inline.
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        view.Confirm = answer;
        view.ConfirmId = Guid.NewGuid().ToString("N");
        SendHuntingPayload(tab, view, new { documentId = view.DocumentId, kind = "confirm", id = view.ConfirmId, text = question });
        // The registration is disposed on return, which unhooks the cancellation callback.
        using var registration = token.Register(() => answer.TrySetCanceled(token));
        try
        {
            return await answer.Task;
        }
        finally
        {
            // Confirm is cleared on every exit, whether the question was answered, cancelled or
            // faulted.
            view.Confirm = null;
        }
    }

    private async void ApplyFloatingMediaAction(MusicPlaybackAction action)
    {
        if (!OwnsFloatingMedia()) return;
        var generation = floatingMediaGeneration;
        var browser = floatingMediaBrowser!;
        var lease = floatingMediaLease!;
        try
        {
            var result = await MediaRuntimeAsync(browser, MusicPlaybackScripts.Command(lease, action), true);
            // Drops the result if the floating media changed while the script ran.
            if (generation != floatingMediaGeneration || !OwnsFloatingMedia()) return;
            // Only an explicit applied=false reports an error. A missing property counts as
            // success and refreshes the state by polling.
            if (result.TryGetProperty("applied", out var applied) && !applied.GetBoolean())
                floatingAudioWindow?.ShowPlaybackError("This website does not expose that playback control.");
            else
                PollFloatingMedia(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            if (!closed && generation == floatingMediaGeneration)
                floatingAudioWindow?.ShowPlaybackError(exception.Message);
        }
    }
}
