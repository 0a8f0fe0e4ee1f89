using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>One row of a page's right-click menu as Chromium built it, with its submenu.</summary>
    internal sealed record PageMenuEntry(MenuItemType Type, CefMenuCommand Command, string Label, bool Enabled,
        bool Checked, IReadOnlyList<PageMenuEntry> Children);

    private sealed partial record TabDropTarget
    {
        private MainWindow window;
        private BrowserTab beforeTab;
        private double markerX;

        /// <summary>A drop into window's strip before beforeTab (null: after the last tab), marked at markerX.</summary>
        public TabDropTarget(MainWindow window, BrowserTab? beforeTab, double markerX)
        {
            this.window = window;
            this.beforeTab = beforeTab!;
            this.markerX = markerX;
        }
    }

    private sealed partial class AddressFocusHandler
    {
        private readonly MainWindow owner;

        public AddressFocusHandler(MainWindow owner) => this.owner = owner;
    }

    /// <summary>The toolbar order and visibility edited in a tool window, saved by SaveToolbarAsync.</summary>
    private sealed partial class ToolbarSave
    {
        public List<string> order;
        public Dictionary<string, CheckBox> visibility;
        public MainWindow owner;
        public StudyToolWindow view;
    }

    /// <summary>The saved-bookmarks submenu, built on its first open.</summary>
    private sealed partial class SavedBookmarksMenu
    {
        public MainWindow owner;
        public MenuItem saved;
        public bool built;
        public Action? openManager;
    }

    /// <summary>The bookmarks the saved menu lists: those kept outside any folder.</summary>
    private sealed class OutsideFolderFilter
    {
        internal static readonly OutsideFolderFilter Instance = new();
        internal readonly Func<BookmarkEntry, bool> Matches = bookmark => string.IsNullOrWhiteSpace(bookmark.Folder);
    }

    /// <summary>One order from the AI Hunting page, run by Run on the UI thread.</summary>
    private sealed partial class HuntingOrder
    {
        public MainWindow owner;
        public BrowserTab tab;
        public ChromiumWebBrowser browser;
        public string action;
        public string documentId;
        public string provider;
        public string value;
        public string page;
        public bool act;
        public string data;
        public string address;
        public string model;
        public List<HuntingTurn> turns;
    }

    /// <summary>A message from a tab's page, read on Chromium's thread and acted on in the window.</summary>
    private sealed class PageMessageContext
    {
        public TabBrowserHooks hooks;
        public IDictionary<string, object?> message;
        public string text;

        /// <summary>A number the page sent under key, or NaN when it sent none.</summary>
        internal double Number(string key) => message.TryGetValue(key, out var value) ? value switch
        {
            int whole => whole,
            long wide => wide,
            double real => real,
            _ => double.NaN
        } : double.NaN;

        /// <summary>Text typed into the start page's search box goes where the address bar would send it.</summary>
        internal void SubmitSearchText()
        {
            if (hooks.IsCurrent() && !hooks.tab.IsBurning && ReferenceEquals(hooks.owner.activeTab, hooks.tab))
                hooks.owner.SubmitAddressText(text);
        }
    }

    /// <summary>A start or settings page that announced it is ready to be shown.</summary>
    private sealed class PresentationReady
    {
        public PageMessageContext context;
        public string documentId;
        public string frameAddress;

        internal void Reveal()
        {
            var hooks = context.hooks;
            if (hooks.IsCurrent() && !hooks.tab.IsBurning)
                _ = hooks.owner.TryRevealBrowserAsync(hooks.tab, hooks.browser, documentId, frameAddress);
        }
    }

    /// <summary>
    /// The start page's Shield button, given in page pixels: the Shield panel opens under it and
    /// goes back to its toolbar placement once closed.
    /// </summary>
    private sealed class StartPageShieldButton
    {
        public PageMessageContext context;
        public double left;
        public double top;
        public double width;
        public double height;

        internal void OpenShieldPanel()
        {
            var hooks = context.hooks;
            var owner = hooks.owner;
            if (!hooks.IsCurrent() || hooks.tab.IsBurning || !ReferenceEquals(owner.activeTab, hooks.tab)
                || !double.IsFinite(left) || !double.IsFinite(top) || !double.IsFinite(width) || !double.IsFinite(height))
                return;
            var popup = owner.ShieldPopup;
            owner.CloseAllPopups();
            var restore = new ShieldPopupPlacement
            {
                owner = owner, target = popup.PlacementTarget, placement = popup.Placement,
                across = popup.HorizontalOffset, down = popup.VerticalOffset
            };
            // Page pixels become window units through the tab's zoom.
            double scale = hooks.tab.ZoomPercent / 100d;
            popup.PlacementTarget = hooks.browser;
            popup.Placement = PlacementMode.Relative;
            popup.HorizontalOffset = left * scale;
            popup.VerticalOffset = (top + height) * scale;
            popup.Closed += restore.RestorePlacement;
            popup.IsOpen = true;
        }
    }

    private sealed partial class SettingsQueryScope
    {
        public MainWindow owner;
        public BrowserTab tab;
        public ChromiumWebBrowser browser;
        public string type;
        public string documentId;
        public string requestId;
        public string? key;
        public PageIdentity? notesSourcePage;
        public object? value;
        public long? historyEpoch;
    }

    /// <summary>Runs one checked settings-page message on the UI thread.</summary>
    private void ApplySettingsMessage(BrowserTab tab, ChromiumWebBrowser browser, string type, string documentId,
        string requestId, string? key, PageIdentity? notesSourcePage, object? value, long? historyEpoch) =>
        new SettingsQueryScope
        {
            owner = this, tab = tab, browser = browser, type = type, documentId = documentId, requestId = requestId,
            key = key, notesSourcePage = notesSourcePage, value = value, historyEpoch = historyEpoch
        }.Handle();

    /// <summary>
    /// A start page's cover pick for one shortcut: the import it holds now, the earlier ones it
    /// keeps until the edit ends, and the file it came from.
    /// </summary>
    private sealed class ShortcutMediaEdit(string documentId, string requestId, long expectedRevision, string? linkId)
    {
        internal string DocumentId { get; } = documentId;
        internal string RequestId { get; } = requestId;
        internal long ExpectedRevision { get; } = expectedRevision;
        internal string? LinkId { get; } = linkId;
        internal ShortcutMediaImport? Import { get; set; }
        internal string? SelectedSource { get; set; }
        internal string? PickedSource { get; set; }
        internal List<ShortcutMediaImport> History { get; set; } = [];
        /// <summary>True while an import for this edit runs.</summary>
        internal bool Busy { get; set; }

        /// <summary>Keeps an import the edit replaced, so its cover stays leased until the edit ends.</summary>
        internal void Retain(ShortcutMediaImport? import)
        {
            if (import is not null) History.Add(import);
        }
    }
}
