/*
 * Implements a searchable command palette, plus a helper that draws the Lorrolix wordmark. Typing
 * restarts a short timer, and choosing a source chip refreshes at once. Refresh captures the
 * query, source and entries, searches them off the UI thread, drops results that a newer refresh
 * has overtaken, and merges in suggestions. Running an entry re-searches when the list lags behind
 * the query, closes the window and only then awaits execute. The retired flag (set while closing)
 * and the authorized callback are checked around every await, so a closing or no-longer-permitted
 * palette never updates or runs anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lorrolix.Shell;

internal class CommandPaletteWindow : EverydayToolWindow {
   protected override bool RestoreOwnerFocusOnClose => false;
   internal bool Retired => retired;
   /// <summary>
   /// Supplies the chips after "All" and the result order for an empty query when a preview is
   /// shown. Sorting uses Array.IndexOf, so item.Source must match exactly; an unlisted source gets
   /// -1 and sorts first.
   /// </summary>
   static readonly string[] order = ["Open tab", "Command", "Settings", "Bookmark", "History"];
   readonly TextBox query;
   readonly ListBox results;
   readonly TextBlock status;
   readonly DispatcherTimer debounce;
   readonly Func<bool> authorized;
   readonly Func<LocalSearchItem, Task> execute;
   IReadOnlyList<LocalSearchItem> entries;
   string source;
   volatile bool retired;
   bool running;
   /// <summary>
   /// Incremented by each Refresh; a refresh writes results only if its captured value is still
   /// current after the search.
   /// </summary>
   int refreshVersion;
   /// <summary>
   /// Query and source that the visible list was built from; RunSelectedAsync compares them with
   /// the live values to tell whether the selection is stale.
   /// </summary>
   string displayedQuery, displayedSource;
   Border preview;

   /// <summary>
   /// Searches entries as the person types (after a short pause), optionally within one source,
   /// and runs the chosen entry with execute. authorized is asked before every search and run; the
   /// palette closes once it says no. With showPreview, the selected entry is described on the
   /// right.
   /// </summary>
   internal CommandPaletteWindow(Window owner, IReadOnlyList<LocalSearchItem> entries, Func<bool> authorized,
      Func<LocalSearchItem, Task> execute, bool showPreview = true) : base(owner, "Command palette", 820, 560) {
      this.entries = entries;
      this.authorized = authorized;
      this.execute = execute;
      query = Named(Input("Search commands, tabs, settings, bookmarks and history", 200), "PaletteQuery");
      query.Margin = new(0, 0, 0, 10);
      Body.Children.Add(DockTop(query));
      var sources = new WrapPanel { Margin = new(0, 0, 0, 8) };
      // A leading null becomes the "All" chip, checked at start; a null source means no filter.
      foreach (var name in new string[] { null }.Concat(order)) {
         var chip = new RadioButton { Content = name ?? "All", GroupName = "PaletteSource", IsChecked = name is null };
         // Chip changes refresh immediately, bypassing the typing debounce.
         chip.Checked += (_, _) => { source = name; Refresh(); };
         sources.Children.Add(chip);
      }
      Body.Children.Add(DockTop(sources));
      status = ChromeLabel("");
      DockPanel.SetDock(status, Dock.Bottom);
      Body.Children.Add(status);
      if (showPreview) {
         preview = new Border { Width = 250, Padding = new(16), Margin = new(12, 0, 0, 0), CornerRadius = new(12) };
         preview.SetResourceReference(Border.BackgroundProperty, "ChromeInput");
         DockPanel.SetDock(preview, Dock.Right);
         Body.Children.Add(preview);
      }
      results = Named(new ListBox { DisplayMemberPath = nameof(LocalSearchItem.DisplayTitle) }, "PaletteResults");
      results.SelectionChanged += (_, _) => ShowPreview(results.SelectedItem as LocalSearchItem);
      results.MouseDoubleClick += (_, _) => _ = RunSelectedAsync();
      Body.Children.Add(results);
      // Each keystroke stops and restarts the 120 ms timer, and the tick stops it, so a burst of
      // typing yields one Refresh.
      debounce = new DispatcherTimer(DispatcherPriority.Input, Dispatcher) { Interval = TimeSpan.FromMilliseconds(120) };
      debounce.Tick += (_, _) => { debounce.Stop(); Refresh(); };
      query.TextChanged += (_, _) => { debounce.Stop(); debounce.Start(); };
      query.PreviewKeyDown += (_, e) => {
         if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; _ = RunSelectedAsync(); }
         else if (e.Key is System.Windows.Input.Key.Down or System.Windows.Input.Key.Up && results.Items.Count > 0) {
            e.Handled = true;
            // Clamped stepping: from -1, Down selects 0; Up at 0 stays at 0; Down at the last item
            // stays there.
            results.SelectedIndex = Math.Clamp(results.SelectedIndex + (e.Key == System.Windows.Input.Key.Down ? 1 : -1), 0, results.Items.Count - 1);
            results.ScrollIntoView(results.SelectedItem);
         }
      };
      // The first search runs on load so the list is filled before any typing.
      Loaded += (_, _) => { query.Focus(); Refresh(); };
      Closed += (_, _) => debounce.Stop();
   }
   internal bool SuppressReturnFocus { get; private set; }
   internal void CloseForOwnerChange() { SuppressReturnFocus = true; if (!retired) Close(); }
   /// <summary>
   /// retired is raised before base closing logic so work that finishes during close is ignored,
   /// and lowered again if the close is cancelled.
   /// </summary>
   protected override void OnClosing(System.ComponentModel.CancelEventArgs e) { retired = true; base.OnClosing(e); if (e.Cancel) retired = false; }
   static TextBlock ChromeLabel(string text, bool heading = false) {
      var value = Label(text, heading);
      value.SetResourceReference(TextBlock.ForegroundProperty, heading ? "ChromeText" : "ChromeSecondaryText");
      return value;
   }
   static T DockTop<T>(T control) where T : UIElement { DockPanel.SetDock(control, Dock.Top); return control; }

   /// <summary>
   /// Swaps in a new entry list; notice is appended to the status text by this and later refreshes
   /// until replaced.
   /// </summary>
   internal void SetEntries(IReadOnlyList<LocalSearchItem> values, string notice = null) {
      if (retired) return;
      if (!authorized()) { Close(); return; }
      entries = values;
      Notice = notice;
      Refresh();
   }

   internal Func<string, IReadOnlyList<LocalSearchItem>> Suggest { get; set; }

   /// <summary>
   /// Suggestions whose UpdatedAt is DateTimeOffset.MaxValue go ahead of the search hits and the
   /// rest follow them. With suggestions [A(max), B(dated)] and hits [X, Y] the result is [A, X, Y,
   /// B]. Blank text or no Suggest returns the hits unchanged; Suggest gets trimmed text.
   /// </summary>
   IReadOnlyList<LocalSearchItem> WithSuggestions(IReadOnlyList<LocalSearchItem> found, string text) {
      if (Suggest is null || string.IsNullOrWhiteSpace(text)) return found;
      var suggestions = Suggest(text.Trim());
      return suggestions.Where(item => item.UpdatedAt == DateTimeOffset.MaxValue).Concat(found).Concat(suggestions.Where(item => item.UpdatedAt != DateTimeOffset.MaxValue)).ToArray();
   }
   /// <summary>
   /// Builds the side panel: a cropped banner when Picture yields an image, otherwise a 64 px tile
   /// holding Icon or, failing that, Glyph as a stroked path, then source, title, detail and
   /// shortcut badges.
   /// </summary>
   void ShowPreview(LocalSearchItem item) {
      if (preview is null) return;
      if (item is null) { preview.Child = null; return; }
      var stack = new StackPanel();
      if (item.Picture?.Invoke() is ImageSource picture) {
         stack.Children.Add(new Border { Height = 126, CornerRadius = new(10), Background = new ImageBrush(picture) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Top }, Margin = new(0, 0, 0, 14) });
      } else {
      var icon = new Border { Width = 64, Height = 64, CornerRadius = new(14), HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 14) };
      icon.SetResourceReference(Border.BackgroundProperty, "ChromeHover");
      if (item.Icon is ImageSource image) icon.Child = new Image { Source = image, Width = 34, Height = 34 };
      else if (item.Glyph is Geometry glyph) {
         var shape = new System.Windows.Shapes.Path { Data = glyph, Width = 28, Height = 28, Stretch = Stretch.Uniform, StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
         shape.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, "ChromeText");
         icon.Child = shape;
      }
      stack.Children.Add(icon);
      }
      var source = ChromeLabel(item.Source); source.FontSize = 11; source.Margin = new(0, 0, 0, 4); stack.Children.Add(source);
      var title = ChromeLabel(item.DisplayTitle, true); title.FontSize = 16; title.TextWrapping = TextWrapping.Wrap; title.MaxHeight = 88; title.TextTrimming = TextTrimming.CharacterEllipsis; title.Margin = new(0, 0, 0, 8); stack.Children.Add(title);
      var detail = ChromeLabel(item.DisplayDetail); detail.TextWrapping = TextWrapping.Wrap; detail.MaxHeight = 130; detail.TextTrimming = TextTrimming.CharacterEllipsis; stack.Children.Add(detail);
      if (item.Keys.Length > 0) {
         var keys = new WrapPanel { Margin = new(0, 12, 0, 0) };
         // Keys are split on '+', so "Ctrl+Shift+P" becomes three badges.
         foreach (var key in item.Keys.Split('+')) { var badge = new Border { Padding = new(8, 3, 8, 4), CornerRadius = new(6), BorderThickness = new(1, 1, 1, 2), Margin = new(0, 0, 5, 0), Child = ChromeLabel(key, true) }; ((TextBlock)badge.Child).FontSize = 12; ((TextBlock)badge.Child).Margin = new(0); badge.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider"); keys.Children.Add(badge); }
         stack.Children.Add(keys);
      }
      preview.Child = stack;
   }

   string Notice { get; set; }

   internal void SetError(string message) { if (!retired) { status.Text = message; query.IsEnabled = false; } }

   /// <summary>
   /// Runs from events as async void; the locals captured below keep the background search
   /// independent of later edits to the query, source or entries.
   /// </summary>
   async void Refresh() {
      if (retired) return;
      if (!authorized()) { Close(); return; }
      var revision = ++refreshVersion;
      var snapshot = entries;
      var text = query.Text;
      var filter = source;
      // Returns at most 80 items.
      var found = await Task.Run(() => LocalLibrarySearch.Find(snapshot, text, filter, 80));
      // OrderBy is stable, so items from the same source keep the search's order.
      if (preview is not null && text.Trim().Length == 0) found = found.OrderBy(item => Array.IndexOf(order, item.Source)).ToArray();
      found = WithSuggestions(found, text);
      // A refresh started during the await has raised refreshVersion, so this older result is
      // discarded.
      if (retired || revision != refreshVersion) return;
      if (!authorized()) { Close(); return; }
      displayedQuery = text;
      displayedSource = filter;
      results.ItemsSource = found;
      results.SelectedIndex = found.Count > 0 ? 0 : -1;
      // Reaching exactly 80 means the cap may have cut results: 80 gives "80 results · Refine your
      // search for more.", 1 gives "1 result.", 0 gives the no-match hint.
      status.Text = (found.Count == 0 ? "No matches. Try another word or source." : $"{found.Count} result{(found.Count == 1 ? "" : "s")}" + (found.Count == 80 ? " · Refine your search for more." : ".")) + (Notice is null ? "" : "  " + Notice);
   }

   /// <summary>
   /// running blocks a second run while one is resolving, e.g. Enter pressed during a double-click.
   /// </summary>
   async Task RunSelectedAsync() {
      if (running || retired) return;
      if (!authorized()) { Close(); return; }
      running = true;
      var text = query.Text; var filter = source;
      var item = results.SelectedItem as LocalSearchItem;
      // The list may predate the current text while the debounce is pending; then the first fresh
      // hit is run instead of the old selection.
      if (displayedQuery != text || displayedSource != filter) {
         var snapshot = entries;
         var found = await Task.Run(() => LocalLibrarySearch.Find(snapshot, text, filter, 80));
         item = WithSuggestions(found, text).FirstOrDefault();
      }
      // After the await, abort if the window is closing, permission was withdrawn, or the query or
      // source changed meanwhile; running is reset only on this path, because success closes the
      // window.
      if (retired || !authorized() || query.Text != text || source != filter || item is null) {
         running = false;
         if (!retired && !authorized()) Close();
         return;
      }
      // The palette closes before execute runs, so the action acts with the palette gone.
      Close();
      // Failures from execute are shown over the owner only while it is still visible; otherwise
      // they are dropped.
      try { await execute(item); }
      catch (Exception ex) { var owner = Owner; if (owner is not null && owner.IsVisible) LorrolixMessageBox.Show(owner, ex.Message, "Lorrolix", MessageBoxButton.OK, MessageBoxImage.Information); }
   }
}
/// <summary>
/// Draws the Lorrolix wordmark as a vector path filled with a cached picture brush.
/// </summary>
static class LorrolixLetters {
   static readonly Typeface Face = new(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, FontWeights.Black, FontStretches.Normal);

   internal static FrameworkElement Create(double size, Uri picture) {
      var geometry = new FormattedText("LORROLIX", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, size, Brushes.White, 1.0).BuildGeometry(new(0, 0));
      geometry.Freeze();
      var result = new System.Windows.Shapes.Path { Data = geometry, SnapsToDevicePixels = true, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
      // High contrast uses the system text brush and no stroke, so the picture and outline are not
      // used there.
      if (SystemParameters.HighContrast) result.SetResourceReference(System.Windows.Shapes.Path.FillProperty, SystemColors.WindowTextBrushKey);
      else {
         // Falls back to a solid colour when no picture brush could be loaded.
         result.Fill = (Brush)Picture(picture) ?? new SolidColorBrush(Color.FromRgb(0xC9, 0xA0, 0x74));
         result.Stroke = new SolidColorBrush(Color.FromArgb(0xD9, 0xF3, 0xEB, 0xDD));
         // Outline scales with size: size 40 gives 1.0, size 20 would give 0.5 and is raised to
         // 0.6.
         result.StrokeThickness = Math.Max(0.6, size / 40);
      }
      System.Windows.Automation.AutomationProperties.SetName(result, "Lorrolix");
      return result;
   }
   /// <summary>
   /// Cache keyed by file path, ignoring case; failed loads are not stored, so they are retried on
   /// each call.
   /// </summary>
   static readonly Dictionary<string, ImageBrush> Pictures = new(StringComparer.OrdinalIgnoreCase);
   static ImageBrush Picture(Uri custom) {
      // A custom picture is used only if it is an existing local file and not a .gif; otherwise
      // the bundled background under assets/backgrounds is used.
      string path = custom?.IsFile == true && System.IO.File.Exists(custom.LocalPath) && !custom.LocalPath.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ? custom.LocalPath : System.IO.Path.Combine(AppContext.BaseDirectory, "assets", "backgrounds", "bhimbetka-horse-1920.jpg");
      if (Pictures.TryGetValue(path, out var cached)) return cached;
      try {
         // OnLoad reads the file fully during EndInit, width 480 limits decode size, and freezing
         // makes the image immutable and shareable across threads.
         var image = new System.Windows.Media.Imaging.BitmapImage(); image.BeginInit(); image.UriSource = new(path, UriKind.Absolute); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.DecodePixelWidth = 480; image.EndInit(); image.Freeze();
         var brush = new ImageBrush(image) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Center }; brush.Freeze();
         Pictures[path] = brush;
         return brush;
      } catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException) { return null; }
   }
}
