using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lorrolix.Shell;

public partial class MainWindow
{
#if RESEARCH_PHONE_HANDOFF_DUPLICATE // duplicate of SharePageToPhone (MainWindow.Notes.cs)
    private void OnResearchAddressChanged(CefSharp.Wpf.HwndHost.ChromiumWebBrowser browser)
    {
        if ((BrowserTab)browser.Tag is not { } tab || tab.IsBurning || !IsResearchPage(browser.Address) || tab != activeTab)
        {
            return;
        }
        // Any earlier hand-off dialog is expired before a new one is opened.
        ExpirePhoneHandoff();
        // The export file's own address reuses the tab's existing research page instead of
        // registering a new document.
        var page = browser.Address == ResearchExportFile ? tab.ResearchPage! : services.Documents.Set(tab.Id, browser.Address);
        researchViews[tab] = new(page, "");
        var dialog = new PhoneHandoffWindow(page)
        {
            Owner = this,
            ShowActivated = true
        };
        phoneHandoffWindow = dialog;
        phoneHandoffTab = tab;
        EventHandler changed = (_, _) =>
        {
            // The dialog closes once its browser or page stops being current, or when the shell
            // closes or data is cleared.
            if (IsShellClosed || clearingBrowsingData || !IsCurrentBrowser(tab, browser) || !IsCurrent(page))
            {
                dialog.Close();
            }
        };
        BrowserAddressDescriptor.AddValueChanged(browser, changed);
        dialog.Closed += (_, _) =>
        {
            // The browser may already be disposed by the time the dialog closes. Failing to unhook
            // is then ignored.
            try
            {
                BrowserAddressDescriptor.RemoveValueChanged(browser, changed);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or ArgumentException)
            {
            }
            // A newer dialog may already own these fields. Only clear them if they still point at
            // this one.
            if (ReferenceEquals(phoneHandoffWindow, dialog))
            {
                phoneHandoffWindow = null;
                phoneHandoffTab = null;
            }
            if (!IsShellClosed && MenuButton.IsVisible)
            {
                MenuButton.Focus();
            }
        };
        dialog.Show();
    }
#endif

    private void OnResearchBrowserMessage(SharedBrowserMessage message, BrowserTab tab, CefSharp.Wpf.HwndHost.ChromiumWebBrowser browser, PageIdentity sourcePage)
    {
        var control = LorrolixControlMessage.Parse(message.Text);
        if (control?.Type is not ("lorrolix.research.get" or "lorrolix.research.leave" or "lorrolix.research.lock" or "lorrolix.research.unlock" or "lorrolix.research.retention" or "lorrolix.research.clear" or "lorrolix.research.open" or "lorrolix.research.branch" or "lorrolix.research.save" or "lorrolix.research.export"))
        {
            return;
        }
        var type = control.Type;
        var documentId = control.TrailId ?? "";
        // days is null unless the payload is an object whose "days" is a number that fits in a
        // long.
        long? days = control.Payload.ValueKind == JsonValueKind.Object && control.Payload.TryGetProperty("days", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var actual) ? actual : null;
        var id = control.Id;
        // This runs without being awaited. Everything it needs from the message is copied into
        // locals above first.
        HandleResearchMessageAsync();

        async void HandleResearchMessageAsync()
        {
            if (!IsCurrentBrowser(tab, browser) || tab.IsBurning || !IsResearchPage(browser.Address) || clearingBrowsingData || !IsCurrent(sourcePage))
            {
                return;
            }
            if (type == "lorrolix.research.get")
            {
                // A get replaces the tab's view state with a fresh one for this page and trail id.
                // Commands based on the older state then no longer match.
                researchViews[tab] = new(sourcePage, documentId);
                SendResearchSnapshot(tab);
                return;
            }
            // Every command other than get needs an earlier get from this same page with the same
            // trail id. Anything else is ignored without a reply.
            if (!researchViews.TryGetValue(tab, out var state) || state.DocumentId != documentId || state.Page != sourcePage || !IsCurrent(state.Page))
            {
                return;
            }
            try
            {
                if (type is "lorrolix.research.leave" or "lorrolix.research.lock")
                {
                    RelockResearch(tab);
                    return;
                }
                if (type == "lorrolix.research.unlock")
                {
                    if (tab.IsPrivate || activeTab != tab || historyPasscodeDialogOpen)
                    {
                        throw new InvalidOperationException("Open a normal research view to unlock it.");
                    }
                    // The lock generation and view revision are taken before the modal dialog. The
                    // unlock only counts if neither changed and the same page is still active when
                    // the dialog closes.
                    var generation = services.HistoryLock.Generation;
                    var revision = state.Revision;
                    bool IsUnlockCurrent() =>
                        IsCurrent(state.Page) && activeTab == tab && !clearingBrowsingData && state.Revision == revision &&
                        services.HistoryLock.Generation == generation && IsResearchPage(browser.Address);
                    // While this flag is set, another unlock request fails the check above. The
                    // finally block resets it, so a throwing dialog cannot leave unlocking
                    // blocked.
                    historyPasscodeDialogOpen = true;
                    try
                    {
                        long? verified = null;
                        var ok = new HistoryPasscodeWindow(HistoryPasscodeAction.Unlock, async (code, _) =>
                        {
                            verified = await services.HistoryLock.ApplyAsync(HistoryPasscodeAction.Unlock, code, "", IsUnlockCurrent);
                        }) { Owner = this }.ShowDialog();
                        // A dialog returning true is not enough. The generation returned by the
                        // passcode check must still be the current one, or the view stays locked.
                        if (ok == true && IsUnlockCurrent() && verified == services.HistoryLock.Generation)
                        {
                            state.Unlocked = true;
                            state.LockGeneration = verified.Value;
                            state.Revision++;
                        }
                    }
                    finally
                    {
                        historyPasscodeDialogOpen = false;
                    }
                    SendResearchSnapshot(tab);
                    return;
                }
                if (!CanViewResearch(tab, state))
                {
                    throw new InvalidOperationException("Unlock research trails before viewing or changing them.");
                }
                if (type == "lorrolix.research.retention")
                {
                    // A missing or non-numeric days value becomes 0. A value outside the int range
                    // throws OverflowException, which goes back to the page as an error snapshot.
                    await Task.Run(() => services.ResearchTrails.SetRetention(checked((int)days.GetValueOrDefault())));
                }
                else if (type == "lorrolix.research.clear")
                {
                    if (LorrolixMessageBox.Show(this, "Clear all research trails in this profile? Saved study sessions are kept.", "Clear research trails", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        await Task.Run(services.ResearchTrails.Clear);
                    }
                }
                else if (type is "lorrolix.research.open" or "lorrolix.research.branch" or "lorrolix.research.save" or "lorrolix.research.export")
                {
                    var expectedPage = state.Page;
                    var expectedDocumentId = state.DocumentId;
                    var expectedRevision = state.Revision;
                    var expectedViewLockGeneration = state.LockGeneration;
                    var expectedLockGeneration = services.HistoryLock.Generation;
                    var expectedClearGeneration = services.ResearchTrails.ClearGeneration;
                    var expectedView = state;
                    var nodes = await Task.Run(() => services.ResearchTrails.GetBranch(id ?? ""));
                    // Loading the branch awaits, so everything read before it is checked again
                    // here: the same view object, page, trail id, revision and lock generation,
                    // and no relock, clear or browser swap since. If any of them changed, the
                    // result is dropped without a snapshot, so a stale branch is never opened,
                    // saved or exported.
                    if (!researchViews.TryGetValue(tab, out var currentView) || currentView != expectedView || currentView.Page != expectedPage || currentView.DocumentId != expectedDocumentId || currentView.Revision != expectedRevision || currentView.LockGeneration != expectedViewLockGeneration ||
                        services.HistoryLock.Generation != expectedLockGeneration || services.ResearchTrails.ClearGeneration != expectedClearGeneration || !IsCurrentBrowser(tab, browser) || tab.Browser != browser || !IsCurrent(expectedPage) || !CanViewResearch(tab, currentView))
                    {
                        return;
                    }
                    if (type == "lorrolix.research.open")
                    {
                        AddTab(nodes[^1].Address, true);
                    }
                    else
                    {
                        // The 100-page limit applies to save, export and collection. Open uses
                        // only the last node.
                        if (nodes.Count > 100)
                        {
                            throw new InvalidOperationException("This branch exceeds 100 pages. Choose an earlier step.");
                        }
                        var pages = nodes.Select(node => new CapturedStudyTab(node.Address, node.Title, false, false, null, false, false)).ToArray();
                        if (type == "lorrolix.research.export")
                        {
                            var browserVersion = ((TabWebBrowser)browser).NativeNavigationVersion;
                            // This check is captured now and runs again on every preview and
                            // export. It reads the view's current revision and unlock flag, so a
                            // relock, clear or navigation after the export page opens makes the
                            // export refuse to build.
                            OpenResearchExport(pages, () => services.Documents.IsCurrent(expectedPage, browserVersion) && services.ResearchTrails.ClearGeneration == expectedClearGeneration && services.HistoryLock.Generation == expectedLockGeneration && Volatile.Read(in expectedView.Revision) == expectedRevision && (!services.HistoryLock.IsEnabled || Volatile.Read(in expectedView.Unlocked)));
                        }
                        else if (type == "lorrolix.research.save")
                        {
                            // The session name is the last page's title, cut to 80 characters, so
                            // a 120-character title keeps its first 80.
                            SaveStudyBranch(pages, nodes[^1].Title[..Math.Min(80, nodes[^1].Title.Length)]);
                        }
                        else
                        {
                            await OpenStudyCollectionDetailedAsync(new(Guid.NewGuid().ToString("N"), "Research branch", DateTimeOffset.UtcNow, pages), false, CancellationToken.None);
                        }
                    }
                }
                SendResearchSnapshot(tab);
            }
            catch (Exception ex)
            {
                // Any failure, including a refused unlock or an oversized branch, is shown to the
                // page as the snapshot's error message rather than escaping the async void.
                SendResearchSnapshot(tab, ex.Message);
            }
        }
    }

#if RESEARCH_EXPORT_DUPLICATE // duplicate of OpenResearchExport (MainWindow.ReleaseNotesAndResearchTrails.cs), which the handler above calls
    private void OpenResearchExport(IReadOnlyList<CapturedStudyTab> selectedPages, Func<bool>? authorization = null)
    {
        // Clear generations are taken when the export opens. A later clear of annotations or study
        // sessions makes every build refuse.
        var generation = services.PageAnnotations.ClearGeneration;
        var studyGeneration = services.StudySessions.ClearGeneration;
        var view = OpenStudyToolPage("Research export", new("X", "#078B82"));
        view.Status.Text = "Select pages, get Visible text, edit authenticated metadata, preview, then save.";
        ResearchExportDocument[] candidates;
        ResearchExportDocument document;
        try
        {
            candidates = ResearchExportService.CreateResearchCandidates(selectedPages, annotations => annotations.Select(annotation => new PageAnnotation(annotation.Source, NormalizeTitle(annotation.Source.Title, "Untitled page"), annotation.NoteText, annotation.Highlights, annotation.IsBookmarked, annotation.LastModified)));
            // With no candidates, First throws and the status shows the failure instead of an
            // empty form.
            document = candidates.First();
        }
        catch (Exception ex)
        {
            view.Status.Text = "Export failed: " + ex.Message;
            return;
        }
        var title = view.Input("Document title", view.StudyDocument("Research export").Title);
        ((Panel)view.Body).Children.Add(title);
        var selected = new List<(CheckBox Enabled, SourceReference Source, TextBox Author, TextBox Published)>();
        for (var i = 0; i < candidates.Length; i++)
        {
            var csource = candidates[i];
            var csourcePanel = new StackPanel { Margin = new(0, 6, 0, 0) };
            // Pinned, bookmarked, archived, highlighted or annotated sources start checked. Plain
            // visited pages start unchecked.
            var initiallyIncluded = csource.Source.IsPinned || csource.Source.IsBookmarked || csource.Source.IsArchivePage || csource.Source.Highlights.Count > 0 || !string.IsNullOrWhiteSpace(csource.Source.NoteText);
            var include = new CheckBox { Content = csource.Source.Title, IsChecked = initiallyIncluded, Foreground = Brushes.White };
            csourcePanel.Children.Add(include);
            csourcePanel.Children.Add(view.Text(csource.Source.Address, 12, true));
            if (csource.Source.IsBookmarked)
            {
                csourcePanel.Children.Add(view.Text("Bookmarked", 12, true));
            }
            if (csource.Source.IsArchivePage)
            {
                csourcePanel.Children.Add(view.Text("Archive page", 12, true));
            }
            if (csource.Source.IsAmpPage)
            {
                csourcePanel.Children.Add(view.Text("AMP page; canonical matching enabled", 12, true));
            }
            if (csource.Source.ApproximateMatch)
            {
                csourcePanel.Children.Add(view.Text("Possible match; verify manually", 12, true));
            }
            if (csource.Source.SourceNotice is not null)
            {
                csourcePanel.Children.Add(view.Text(csource.Source.SourceNotice, 12, true));
            }
            var author = view.Input("Author", csource.Source.Author);
            var published = view.Input("Published date", csource.Source.PublishedDate);
            csourcePanel.Children.Add(author);
            csourcePanel.Children.Add(published);
            ((Panel)view.Body).Children.Add(csourcePanel);
            selected.Add((include, csource.Source, author, published));
        }
        var preview = view.Input("Preview", "", true);
        preview.MinHeight = 180;
        ((Panel)view.Body).Children.Add(preview);
        var format = new ComboBox { ItemsSource = new[] { "Html", "Markdown", "Json" }, SelectedItem = "Html", Margin = new(0, 6, 0, 0) };
        ((Panel)view.Body).Children.Add(format);
        bool IsAuthorized() =>
            generation == services.PageAnnotations.ClearGeneration && studyGeneration == services.StudySessions.ClearGeneration && (authorization?.Invoke() ?? true);
        ResearchExportDocument BuildDocument()
        {
            if (!IsAuthorized())
            {
                throw new OperationCanceledException("Export sources were cleared or relocked.");
            }
            // Annotations are kept only for checked sources, matched by address. Author and date
            // come from the edited boxes.
            return document with
            {
                Title = title.Text,
                Sources = selected.Where(s => s.Enabled.IsChecked == true).Select(s => s.Source with { Author = s.Author.Text, PublishedDate = s.Published.Text }).ToArray(),
                Annotations = document.Annotations.Where(n => selected.Any(s => s.Enabled.IsChecked == true && s.Source.Address == n.Source.Address)).ToArray()
            };
        }
        Task PreviewNow()
        {
            preview.Text = ResearchExportService.Render(BuildDocument(), Enum.Parse<ResearchExportFormat>((string)format.SelectedItem));
            return Task.CompletedTask;
        }
        async Task ExportNow()
        {
            var exportFormat = Enum.Parse<ResearchExportFormat>((string)format.SelectedItem);
            // Markdown maps to "md". The other formats use their lowercase names.
            var extension = exportFormat == ResearchExportFormat.Html ? "html" : exportFormat == ResearchExportFormat.Json ? "json" : "md";
            var rendered = ResearchExportService.Render(BuildDocument(), exportFormat);
            preview.Text = rendered;
            var picker = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save research export",
                FileName = $"lorrolix-research.{extension}",
                Filter = $"Research document (*.{extension})|*.{extension}",
                DefaultExt = "." + extension,
                OverwritePrompt = true
            };
            if (picker.ShowDialog(view) != true)
            {
                return;
            }
            var replacing = File.Exists(picker.FileName);
            // The authorization check and the view's lifetime token are passed on, so a clear or a
            // closed view can still stop the write.
            await ResearchExportService.ExportAsync(rendered, picker.FileName, replacing, IsAuthorized, view.Lifetime.Token);
            // The view may have been retired while saving. Its UI is then left untouched.
            if (!view.Retired)
            {
                view.Status.Text = $"Saved {picker.FileName}";
                if (exportFormat == ResearchExportFormat.Html)
                {
                    ((Panel)view.Body).Children.Add(view.Button("Open saved HTML for printing", () =>
                    {
                        // The saved path is turned into a file URI so it opens in a tab.
                        AddTab(new Uri(picker.FileName).AbsoluteUri, true);
                        return Task.CompletedTask;
                    }));
                }
            }
        }
        ((Panel)view.Body).Children.Add(view.Button("Preview", PreviewNow));
        ((Panel)view.Body).Children.Add(view.Button("Export", ExportNow));
    }
#endif
}
