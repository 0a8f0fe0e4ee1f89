/*
 * Provides two windows for page watches: one turns a captured text region into a saved watch
 * record, the other is an inbox that lists saved watches with details and actions. Store work runs
 * on background tasks bound to each window's lifetime token. The creation window takes a snapshot
 * of page, selection, browser and store generation when it opens. The inbox rebuilds its detail
 * area below a fixed child index on each refresh or selection change, and keeps the latest removal
 * undoable for ten seconds.
 */
using System.Runtime.CompilerServices;
using CefSharp;
using CefSharp.Wpf.HwndHost;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Lorrolix.Shell
{
public partial class MainWindow
{
	private async Task WatchSelection(WatchCapture capture)
	{
		// Captured once, so switching tabs later does not point the watch at another page.
		var browserTab = activeBrowser;
		if (!CanAnnotate(browserTab, browserTab.Page)) return;
		var observedPage = browserTab.Page;
		var observedSelection = capture.Text;
		var observedBrowser = (TabWebBrowser)browserTab.Browser;
		// Read when the window opens, not when the button is pressed, and handed to Save with the
		// record.
		int generation = services.Watches.Generation;
		var window = new StudyToolWindow(this, "", ""); window.HideTitle(); window.HideChrome(); window.ApplyDarkCommandTheme();
		window.Width = 460; window.SizeToContent = SizeToContent.Height;
		// Not editable, so the selection is always one of allowedIntervals; it is parsed as
		// minutes at save time.
		var interval = new ComboBox { Width = 130, ItemsSource = WatchStore.allowedIntervals, SelectedItem = WatchStore.allowedIntervals[0], IsEditable = false };
		// Declared first so the click handler can hide its own button.
		Button? create = null;
		create = window.Button(UiText.T("Watch this region"), async () =>
		{
			// Refuses to build a record from a selection whose page is no longer shown.
			if (!CanAnnotate(browserTab, observedPage)) throw new InvalidOperationException("The source page changed.");
			// Record and source each get a fresh N-format GUID; the title is cut to 512 characters
			// and the anchor holds the selection with empty context strings.
			var record = new WatchRecord(Guid.NewGuid().ToString("N"), new SourceReference(Guid.NewGuid().ToString("N"), observedPage.Address, browserTab.Title.Length > 512 ? browserTab.Title[..512] : browserTab.Title, DateTimeOffset.UtcNow), new QuoteAnchor(observedSelection, "", "", null), capture.Target, capture.Text, int.Parse((string)interval.SelectedItem!), false, null, WatchStatus.NotChecked, "");
			// The last argument is a callback that asks Documents whether observedPage is still
			// current at the captured browser's navigation version.
			await Task.Run(() => services.Watches.Save(record, generation, true, null, () => services.Documents.IsCurrent(observedPage, observedBrowser.NativeNavigationVersion)), window.Lifetime.Token);
			// Hiding the button and disabling the interval keeps the same region from being saved
			// twice from this window.
			window.Status.Text = "Watch saved. Open the Watch inbox to check it or review changes."; create!.Visibility = Visibility.Collapsed; interval.IsEnabled = false;
		});
		window.Body.Children.Add(window.Label(UiText.T("Watch this region"), 20));
		window.Body.Children.Add(window.Label(SanitizeWatchSummary(observedSelection, 80) + "\n" + UiText.T("The exact saved text appears below."), 13));
		window.Input(UiText.T("Saved text"), capture.Text, 4000, true).IsReadOnly = true;
		window.Body.Children.Add(window.Label(UiText.T("How often to check"), 13)); window.Body.Children.Add(interval);
		window.Body.Children.Add(window.Label(UiText.T("Watches run only while Lorrolix is open. Scheduled checks do not move keyboard focus away from another window. Repeated unreachable or moved/deleted regions pause automatically."), 13));
		window.Body.Children.Add(create);
		window.RelativeTo(MenuToggleBtn); window.Show();
	}
	private async Task ShowWatches()
	{
		try
		{
			var view = new StudyToolWindow(this, "Watches", "Watch inbox for areas saved from pages."); view.ApplyDarkCommandTheme();
			var list = new ListBox { Margin = new Thickness(14, 0, 14, 10), MinHeight = 240 }; AutomationProperties.SetName(list, "Watches");
			// Last list loaded by Refresh; undo reselection searches it.
			WatchRecord[] records = Array.Empty<WatchRecord>();
			// Undo token of the latest removal; null means nothing can be undone.
			WatchUndo? removed = null;
			view.Body.Children.Add(list);
			Button? undoRemove = null;
			undoRemove = view.Button("Undo remove watch", async () =>
			{
				if (removed == null) return;
				// Copied before HideUndo sets removed to null.
				var undo = removed;
				HideUndo();
				await Task.Run(() => services.Watches.Restore(undo), view.Lifetime.Token);
				// Retired is checked after each background await so a closed window is not
				// touched.
				if (view.Retired) return;
				await Refresh();
				list.SelectedItem = records.FirstOrDefault(r => r.Id == undo.Record.Id);
				view.Status.Text = "Restored “" + undo.Record.Source.Title + "”.";
			});
			undoRemove.Visibility = Visibility.Collapsed;
			view.Body.Children.Add(undoRemove);
			var undoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
			// Called by the timer, on close and before each new removal, so only one removal is
			// undoable at a time.
			void HideUndo() { undoTimer.Stop(); removed = null; undoRemove!.Visibility = Visibility.Collapsed; }
			undoTimer.Tick += (_, __) => HideUndo();
			view.AfterClosed += (_, __) => HideUndo();
			// Children from this index on form the detail area; the list and undo button before it
			// stay.
			int detailStart = view.Body.Children.Count;
			async Task Refresh()
			{
				// Selection is kept by id across reloads, falling back to the first record, or
				// none when the list is empty.
				string? selected = (list.SelectedItem as WatchRecord)?.Id;
				records = await Task.Run(services.Watches.List, view.Lifetime.Token);
				if (view.Retired) return;
				list.ItemsSource = records;
				list.SelectedItem = records.FirstOrDefault(r => r.Id == selected) ?? records.FirstOrDefault();
				ShowDetail();
				view.Status.Text = records.Length == 0 ? "No watches. Select readable text on a page and choose Watch this region in its right-click menu." : records.Length + " / 20 watches.";
			}
			void ShowDetail()
			{
				while (view.Body.Children.Count > detailStart) view.Body.Children.RemoveAt(detailStart);
				if (list.SelectedItem is not WatchRecord current) return;
				view.Body.Children.Add(view.Label(current.Source.Title + " · " + current.IntervalMinutes + " min · " + (current.Paused ? "Paused" : WatchStatusText(current.Status)), 13));
				// Trim drops the leading newline when Detail is empty; the label is skipped when
				// both parts are missing.
				string note = (current.Detail + (current.CheckedAt == null ? "" : "\nLast check: " + current.CheckedAt.Value.ToLocalTime().ToString("g"))).Trim();
				if (note.Length > 0) view.Body.Children.Add(view.Label(note, 13));
				view.Input("Saved baseline", current.Baseline, 4000, true).IsReadOnly = true;
				if (current.Status == WatchStatus.Changed) view.Input("Latest observed text", current.LatestText, 4000, true).IsReadOnly = true;
				view.Body.Children.Add(view.Button("Open source", () => { AddTab(current.Source.Address, true, false); return Task.CompletedTask; }));
				view.Body.Children.Add(view.Button("Check now", async () => { Activate(); await CheckWatchAsync(current.Id); await Refresh(); }));
				// Uses the Paused value from the last load; Refresh then rebuilds the button with
				// the new label.
				view.Body.Children.Add(view.Button(current.Paused ? "Resume" : "Pause", async () => { await Task.Run(() => services.Watches.SetPaused(current.Id, !current.Paused), view.Lifetime.Token); await Refresh(); }));
				if (current.Status == WatchStatus.Changed) view.Body.Children.Add(view.Button("Accept reviewed text as baseline", async () =>
				{
					int generation = services.Watches.Generation;
					// Copies LatestText into Baseline and marks it Unchanged, passing the old
					// record and a fresh generation.
					await Task.Run(() => services.Watches.Save(current with { Baseline = current.LatestText, Status = WatchStatus.Unchanged }, generation, false, current, null), view.Lifetime.Token);
					await Refresh();
				}));
				view.Body.Children.Add(view.Button("Remove watch", async () => {
					if (LorrolixMessageBox.Show(view, "Remove this watch?", "Watch", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
					var undoToken = await Task.Run(() => services.Watches.RemoveWithUndo(current.Id), view.Lifetime.Token);
					if (view.Retired) return;
					// Any earlier pending undo is dropped before this one is armed.
					HideUndo();
					await Refresh();
					// With no token, the removal stays final and no undo is offered.
					if (undoToken == null) return;
					// The timer hides the undo button after ten seconds.
					removed = undoToken; undoRemove.Visibility = Visibility.Visible; undoTimer.Start();
					view.Status.Text = "Removed “" + current.Source.Title + "”. Undo is available for ten seconds.";
				}));
			}
			list.SelectionChanged += (_, __) => ShowDetail();
			view.Show();
			// Shown before the first load so the window appears while records are read.
			await Refresh();
		}
		catch (Exception error) { LogInternalError("Wait while Lorrolix loads watches", error); }
	}
}
}
