/*
 * Shows the saved readings from the store in a list and the selected one as a flow document beside
 * it. Each reading is wrapped in an Entry whose Label property supplies the list text. Changing
 * the selection rebuilds the reader from scratch. Refresh runs once with the requested id at
 * start-up and again with null after a delete. Opening the original hands the article's SourceUrl
 * to the caller's callback and closes the window.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>
/// Offline reading: the saved articles on the left, the selected one to read on the right, as plain
/// text blocks. The original page opens through the browser window, which decides where.
/// </summary>
internal sealed class ReadingLibraryWindow : EverydayToolWindow
{
    private readonly ReadingLibraryStore store;
    private readonly ListBox list = new() { Width = 260, Margin = new Thickness(0, 0, 14, 0) };
    private readonly FlowDocumentScrollViewer reader = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock status = Label("", false);

    internal ReadingLibraryWindow(MainWindow owner, ReadingLibraryStore store, Action<string> openOriginal, string? id) : base(owner, "Offline reading", 960, 680)
    {
        this.store = store;
        DockPanel.SetDock(status, Dock.Bottom);
        var actions = new WrapPanel();
        // With nothing selected the button does nothing. Otherwise the window closes right after
        // handing over the address.
        actions.Children.Add(ActionButton("Open the original page", () => { if (Selected() is { } item) { openOriginal(item.Article.SourceUrl); Close(); } }));
        actions.Children.Add(ActionButton("Delete", () =>
        {
            if (Selected() is not { } item) return;
            // Refresh(null) selects the first remaining article. Because the status is set after
            // Refresh, "Deleted." replaces the empty-library hint when the last article goes.
            try { store.Delete(item.Id); Refresh(null); status.Text = "Deleted."; }
            catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException) { status.Text = error.Message; }
        }));
        DockPanel.SetDock(actions, Dock.Bottom);
        DockPanel.SetDock(list, Dock.Left);
        list.DisplayMemberPath = "Label";
        // Setting SelectedItem in Refresh also raises this event. A cleared selection passes null,
        // which leaves the reader with an empty document.
        list.SelectionChanged += (_, _) => Show(Selected());
        Body.Children.Add(status);
        Body.Children.Add(actions);
        Body.Children.Add(list);
        Body.Children.Add(reader);
        // Refresh runs after the SelectionChanged handler is attached, so the initial selection is
        // drawn in the reader.
        Refresh(id);
    }

    private SavedReading? Selected() => (list.SelectedItem as Entry)?.Item;

    private void Refresh(string? select)
    {
        var entries = store.List().Select(item => new Entry(item)).ToArray();
        list.ItemsSource = entries;
        // An unknown or null id falls back to the first entry. With no entries at all, the
        // selection is null.
        list.SelectedItem = entries.FirstOrDefault(entry => entry.Item.Id == select) ?? entries.FirstOrDefault();
        // The status line is written only for an empty library; otherwise it keeps whatever it
        // last showed.
        if (entries.Length == 0) status.Text = "No saved articles. Open an article, then choose Save for offline reading.";
    }

    private void Show(SavedReading? item)
    {
        var document = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 15, PagePadding = new Thickness(18) };
        // A resource reference rather than a fixed brush, so the text colour follows the
        // ChromeText resource if it changes.
        document.SetResourceReference(FlowDocument.ForegroundProperty, "ChromeText");
        if (item is not null)
        {
            var article = item.Article;
            document.Blocks.Add(new Paragraph(new Run(article.Title)) { FontSize = 26, FontWeight = FontWeights.SemiBold });
            // Empty parts are dropped before joining. With no byline, for example, the line reads
            // "site · date" with no leading separator.
            document.Blocks.Add(new Paragraph(new Run(string.Join(" · ", new[] { article.Byline, article.SiteName, item.SavedAt.ToLocalTime().ToString("d") }.Where(part => part.Length > 0)))) { Foreground = Muted });
            // Unrecognised block kinds fall through to a plain paragraph.
            foreach (var block in article.Blocks)
                document.Blocks.Add(block.Kind switch
                {
                    "heading" => new Paragraph(new Run(block.Text)) { FontSize = 20, FontWeight = FontWeights.SemiBold },
                    "quote" => new Paragraph(new Run(block.Text)) { Margin = new Thickness(24, 6, 0, 6), FontStyle = FontStyles.Italic },
                    "code" => new Paragraph(new Run(block.Text)) { FontFamily = new FontFamily("Consolas") },
                    "list" => new Paragraph(new Run("• " + block.Text)) { Margin = new Thickness(16, 2, 0, 2) },
                    _ => new Paragraph(new Run(block.Text)),
                });
        }
        reader.Document = document;
    }

    private sealed record Entry(SavedReading Item)
    {
        /// <summary>
        /// When SiteName is empty the host of SourceUrl is used. The Uri constructor throws if that
        /// address is not absolute.
        /// </summary>
        public string Label => Item.Article.Title + " · " + (Item.Article.SiteName.Length > 0 ? Item.Article.SiteName : new Uri(Item.Article.SourceUrl).Host);
    }
}
