/*
 * Nested helper types of the main browser window. A focus handler passes keyboard focus between
 * Chromium pages and the window chrome, two small holders keep state for an AI asking view and a
 * tab burn animation, a context menu handler extends Chromium's page menu, and a row renders one
 * entry of the downloads panel. The menu handler works in three steps: OnBeforeContextMenu edits
 * Chromium's model, RunContextMenu snapshots it and shows the window's own menu, and
 * OnContextMenuCommand captures what it needs and queues the chosen action. Queued work re-checks
 * the window, tab and page before acting, because they can change before it runs. A download row
 * is built once and then refreshed by Update with each new DownloadSnapshot.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Enums;

namespace Lorrolix.Shell;

public partial class MainWindow : Window, IPageNotesController
{
    private sealed partial class AddressFocusHandler : CefSharp.Handler.FocusHandler
    {
        /// <summary>
        /// Runs when Chromium hands focus out of the page. Tabbing forward past the page's last
        /// element (next is true) lands in the address bar, and tabbing backward lands in the
        /// toolbar.
        /// </summary>
        private void TakeFocus(IWebBrowser browserControl, bool next)
        {
            owner.QueueUi(() =>
            {
                // The request is ignored when the browser is no longer the active tab's, for
                // example after the user switched tabs before the queued work ran.
                if (owner.activeTab?.Browser != browserControl) return;
                if (next) owner.FocusAddressBar(); else owner.FocusToolbar();
            });
        }

        /// <summary>
        /// Both callbacks go through TakeFocus, so the Chromium arguments are reduced to the
        /// browser control and the direction.
        /// </summary>
        protected override void OnTakeFocus(IWebBrowser browserControl, IBrowser browser, bool next) => TakeFocus(browserControl, next);

        /// <summary>
        /// Runs when a page gains focus. It may select a split tab, and it ends address editing
        /// unless the address bar's own window still holds native focus.
        /// </summary>
        protected override void OnGotFocus(IWebBrowser browserControl, IBrowser browser)
        {
            owner.QueueUi(() =>
            {
                // Focus inside a presented split tab that is not the active tab selects that tab.
                var splitTab = owner.tabs.FirstOrDefault(candidate =>
                    ReferenceEquals(candidate.Browser, browserControl) && IsTabPresented(candidate) &&
                    owner.IsCurrentBrowser(candidate, candidate.Browser));
                // Only a presented split tab that is not already active is selected, so focusing
                // the active tab's page never reselects it.
                if (splitTab is not null && !ReferenceEquals(splitTab, owner.activeTab) && owner.IsSplitTab(splitTab))
                    owner.SelectTab(splitTab, false);
                var tab = owner.activeTab;
                // Everything below applies only to the active tab's current browser. Focus
                // reaching any other browser leaves the address bar state unchanged.
                if (tab is null || !ReferenceEquals(tab.Browser, browserControl) || !owner.IsCurrentBrowser(tab, tab.Browser)) return;
                // Keep address editing while the window hosting the address bar holds native focus.
                var addressSource = PresentationSource.FromVisual(owner.AddressBar) as HwndSource;
                // Compares the native focus handle with the window handle that hosts AddressBar.
                // When they match, the keyboard is still in the address bar and editing must
                // survive.
                if (addressSource is not null && GetNativeFocus() == addressSource.Handle) return;
                // The page has the keyboard now, so address editing, any pending mouse gesture and
                // the suggestion list are all dropped together.
                owner.addressEditing = false;
                owner.addressMouseGestureActive = false;
                owner.CloseAddressSuggestions();
            });
        }
    }

    /// <summary>
    /// State for one AI asking view, keyed by the document it belongs to. DocumentId is fixed at
    /// construction and the other members change while the view is used.
    /// </summary>
    private sealed class HuntingView
    {
        internal readonly string DocumentId;
        internal CancellationTokenSource? Asking;
        internal TaskCompletionSource<bool>? Confirm;
        internal string ConfirmId;
        /// <summary>The agent this view asks; empty asks the default one.</summary>
        internal string Provider = "";
        /// <summary>The replies under way, by the page they read and whether they may act on it.</summary>
        internal readonly HashSet<(string Page, bool Act)> Runs = [];

        /// <summary>Ends a reply's run; true when it was still counted, so the watch state changed.</summary>
        internal bool ReleaseRun(string page, bool act) => Runs.Remove((page, act));

        /// <summary>
        /// ConfirmId starts empty, and Provider starts empty, which selects the default agent.
        /// </summary>
        public HuntingView(string documentId)
        {
            DocumentId = documentId;
            ConfirmId = "";
        }
    }

    /// <summary>
    /// Bundles a tab header, its burn effect and the storyboard that drives it. Completion gives
    /// callers one task to await until the animation ends.
    /// </summary>
    private sealed class BurnAnimationState(FrameworkElement header, BurnTabEffect effect, Storyboard storyboard)
    {
        public FrameworkElement Header { get; } = header;
        public BurnTabEffect Effect { get; } = effect;
        public Storyboard Storyboard { get; } = storyboard;
        public bool IsStarted { get; set; }
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline on the
        /// thread that completes it.
        /// </summary>
        public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// These three handler properties keep the delegate instances that were attached. An event
        /// subscription can only be removed with the same instance.
        /// </summary>
        public EventHandler? CompletedHandler { get; set; }
        public RoutedEventHandler? UnloadedHandler { get; set; }
        public System.ComponentModel.PropertyChangedEventHandler? SystemSettingsChangedHandler { get; set; }
    }

    /// <summary>
    /// One instance serves one tab. The inspect and panel actions are supplied by the window, and
    /// the other custom commands call window methods directly.
    /// </summary>
    private sealed class PageContextMenuHandler : CefSharp.Handler.ContextMenuHandler
    {
        private readonly MainWindow owner;
        private readonly BrowserTab browserTab;
        private readonly Action<BrowserTab> inspectPage;
        private readonly Action<BrowserTab> openPanel;
        /// <summary>
        /// Custom command ids start just above CefMenuCommand.UserFirst, which keeps them clear of
        /// Chromium's built-in command ids.
        /// </summary>
        private const CefMenuCommand CopyCleanLink = CefMenuCommand.UserFirst + 1;
        private const CefMenuCommand InspectPage = CefMenuCommand.UserFirst + 2;
        private const CefMenuCommand OpenPanel = CefMenuCommand.UserFirst + 3;
        private const CefMenuCommand SharePhone = CefMenuCommand.UserFirst + 4;
        private const CefMenuCommand AddStudyNote = CefMenuCommand.UserFirst + 5;
        private const CefMenuCommand RescueForm = CefMenuCommand.UserFirst + 6;
        private const CefMenuCommand WatchRegion = CefMenuCommand.UserFirst + 7;
        private const CefMenuCommand FloatingPlayer = CefMenuCommand.UserFirst + 8;
        private const CefMenuCommand FactCheck = CefMenuCommand.UserFirst + 9;
        private const CefMenuCommand ScreenshotVisible = CefMenuCommand.UserFirst + 10;
        private const CefMenuCommand ScreenshotFull = CefMenuCommand.UserFirst + 11;
        private const CefMenuCommand CustomizeStart = CefMenuCommand.UserFirst + 12;
        private const CefMenuCommand HuntThis = CefMenuCommand.UserFirst + 13;
        // Chromium's own Search the web for, Inspect element and View source commands.
        private const CefMenuCommand ChromeSearchWebFor = (CefMenuCommand)50191;
        private const CefMenuCommand ChromeInspectElement = (CefMenuCommand)50162;
        private const CefMenuCommand ChromeViewSource = (CefMenuCommand)35002;

        /// <summary>
        /// The handler holds its tab and the two callbacks for its whole life. A later change of
        /// the tab's browser is caught by the checks in OnContextMenuCommand.
        /// </summary>
        public PageContextMenuHandler(MainWindow owner, BrowserTab tab, Action<BrowserTab> inspect, Action<BrowserTab> panel)
        {
            this.owner = owner;
            browserTab = tab;
            inspectPage = inspect;
            openPanel = panel;
        }

        protected override void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Popup windows keep Chromium's unmodified menu, and the other two callbacks skip
            // popups in the same way.
            if (browser.IsPopup) return;
            // The start page drops the reload commands and offers its own customization.
            if (owner.IsStartPage(parameters.PageUrl))
            {
                model.Remove(CefMenuCommand.Reload);
                model.Remove(CefMenuCommand.ReloadNoCache);
                if (owner.IsNormalStartPage(parameters.PageUrl) && !browserTab.IsPrivate &&
                    string.IsNullOrWhiteSpace(parameters.LinkUrl) && !parameters.IsEditable)
                    model.InsertItemAt(0, CustomizeStart, UiText.T("Customize start page"));
            }
            // Chromium's Inspect element is always removed. The custom InspectPage item added
            // below takes its place.
            model.Remove(ChromeInspectElement);
            // Name the configured search provider in Chromium's search command.
            if (model.GetIndexOf(ChromeSearchWebFor) >= 0)
                model.SetLabel(ChromeSearchWebFor, SearchLabel(owner.settings.Current.SearchEndpoint, parameters.SelectionText));
            // Link targets win over the page: right-clicking a link cleans that link, and anywhere
            // else cleans the page address.
            string cleanTarget = string.IsNullOrWhiteSpace(parameters.LinkUrl)
                ? parameters.PageUrl : parameters.LinkUrl;
            // The separator divides Chromium's items from the custom items appended below.
            model.AddSeparator();
            // Copy clean link appears only when CleanLink can produce a cleaned form of the
            // target.
            if (CleanLink.TryClean(cleanTarget, out _))
                model.AddItem(CopyCleanLink, UiText.T(string.IsNullOrWhiteSpace(parameters.LinkUrl)
                    ? "Copy clean page link" : "Copy clean link"));
            model.AddItem(InspectPage, UiText.T("Inspect in Lorrolix"));
            // Screenshots are offered only without a selection or an editable target.
            if (string.IsNullOrEmpty(parameters.SelectionText) && !parameters.IsEditable)
            {
                model.AddItem(ScreenshotVisible, UiText.T("Screenshot visible area"));
                model.AddItem(ScreenshotFull, UiText.T("Screenshot full page"));
            }
            // Form rescue is offered for editable fields of a secure main frame outside private tabs.
            if (frame.IsMain && parameters.IsEditable &&
                parameters.PageUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !browserTab.IsPrivate)
                model.AddItem(RescueForm, "Form rescue: enable / stop saving this field");
            if (frame.IsMain && !parameters.IsEditable)
            {
                // A study note or a region watch needs a non-empty selection of at most 4000
                // characters on an address PageAnnotationStore accepts. OnContextMenuCommand
                // recomputes the same test as eligibleSelection.
                int selected = parameters.SelectionText.Length;
                if (selected > 0 && selected <= 4000 &&
                    PageAnnotationStore.TryAddress(parameters.PageUrl, out _))
                {
                    model.AddItem(AddStudyNote, UiText.T("Add study note"));
                    // Watching a region is not offered in private tabs.
                    if (!browserTab.IsPrivate) model.AddItem(WatchRegion, UiText.T("Watch this region…"));
                }
            }
            // Fact checking is available in private tabs too. Such a check opens in a private tab,
            // as OnContextMenuCommand shows.
            if (!parameters.IsEditable && FactCheckRequest.IsEligible(parameters.SelectionText))
                model.AddItem(FactCheck, UiText.T("Fact check this"));
            // AI hunting is offered only when enabled, outside private tabs and editable targets.
            if (owner.settings.Current.AiHunting && !browserTab.IsPrivate && !parameters.IsEditable &&
                FactCheckRequest.IsEligible(parameters.SelectionText))
                model.AddItem(HuntThis, UiText.T("Hunt this with AI"));
            // Page panel, phone sharing and the floating player are offered only for absolute http
            // or https page addresses.
            if (Uri.TryCreate(parameters.PageUrl, UriKind.Absolute, out var pageUri) &&
                pageUri.Scheme is "http" or "https")
            {
                model.AddItem(OpenPanel, UiText.T("Open page in website panel"));
                model.AddItem(SharePhone, UiText.T("Share page to phone…"));
                model.AddItem(FloatingPlayer, UiText.T("Open floating media player…"));
            }
        }

        /// <summary>
        /// Replaces Chromium's native menu with the window's own menu. The entries are read
        /// synchronously, then display is queued, and Chromium is answered later through the
        /// callback.
        /// </summary>
        protected override bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            if (browser.IsPopup) return false; // let Chromium handle child-window menus natively
            // The model object is valid only inside this synchronous callback.
            // Capture a stable snapshot here, then perform native UI work later.
            IReadOnlyList<PageMenuEntry> entries;
            // ReadPageMenu starts at index 0 of the model, so the snapshot includes the items
            // added in OnBeforeContextMenu.
            try { entries = MainWindow.ReadPageMenu(model, 0); }
            catch (Exception error)
            {
                CrashLog.Write("Page menu model could not be read", error);
                return false; // let Chromium show its stock menu if Lorrolix cannot borrow its model
            }
            // An empty model gives the window nothing to show, so Chromium handles the menu
            // itself.
            if (entries.Count == 0) return false;

            // Both ShowPageMenu and the guard below can try to answer the callback. The
            // Interlocked flag makes sure Chromium gets exactly one Continue or Cancel, and any
            // later call is ignored.
            int answered = 0;
            void Continue(CefMenuCommand command)
            {
                if (Interlocked.Exchange(ref answered, 1) == 0)
                    callback.Continue(command, CefEventFlags.None);
            }
            void Cancel()
            {
                if (Interlocked.Exchange(ref answered, 1) == 0) callback.Cancel();
            }
            try
            {
                // Dispatcher.BeginInvoke returns right away, so the menu appears after this
                // callback has already returned true.
                owner.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A window or tab that closed or began burning while the menu was queued
                    // cancels the menu instead of showing it.
                    if (owner.closed || browserTab.BrowserClosing || browserTab.IsBurning) { Cancel(); return; }
                    owner.ShowPageMenu(entries, Continue, Cancel);
                }));
            }
            catch (Exception error)
            {
                CrashLog.Write("Page menu could not be queued", error);
                Cancel();
            }
            return true; // Chromium waits for an explicit answer; never leave it dangling
        }

        /// <summary>
        /// Builds the label for Chromium's search command from the provider name and the selection.
        /// For example, "  new\n  moon  " becomes "Search the web for “new moon”" when the provider
        /// name is the generic fallback.
        /// </summary>
        private static string SearchLabel(string endpoint, string selection)
        {
            string provider = NavigationRouter.SearchProviderName(endpoint);
            // Splitting on a null separator array splits on whitespace. Dropping the empty pieces
            // and joining with single spaces collapses every run of spaces, tabs and line breaks.
            string label = string.Join(' ', (selection ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
            // A 40-character selection keeps its first 32 characters, loses any trailing space and
            // gains an ellipsis.
            if (label.Length > 32) label = label[..32].TrimEnd() + "…";
            // Chromium menu labels read a single & as a mnemonic marker, so every ampersand is
            // doubled to display it literally.
            return (provider == "your search provider" ? "Search the web for “" + label + "”" : "Search " + provider + " for “" + label + "”").Replace("&", "&&", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returning true means the command was handled here, and false hands it back to Chromium.
        /// Custom commands are queued so that no window state changes during Chromium's callback.
        /// </summary>
        protected override bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            if (browser.IsPopup) return false;
            // Reloading does nothing on the start page; every website keeps Chromium's own handling.
            if ((commandId == CefMenuCommand.Reload || commandId == CefMenuCommand.ReloadNoCache) && owner.IsStartPage(parameters.PageUrl))
                return true;
            // View source and Search the web for open a new tab with the same private mode.
            if (commandId is ChromeViewSource or ChromeSearchWebFor)
            {
                string selected = parameters.SelectionText ?? "";
                // Queue every tab/profile mutation. CEF can still borrow its native frame while
                // delivering this selector, but Lorrolix must not enumerate or grow a live
                // collection from that borrowed callback turn.
                string pageAddress = parameters.PageUrl;
                // The selection, page address and command kind are copied into locals so the
                // queued work never touches the parameters object after this callback returns.
                bool search = commandId == ChromeSearchWebFor;
                owner.QueueUi(() =>
                {
                    if (owner.closed || browserTab.BrowserClosing || browserTab.IsBurning) return;
                    if (search)
                    {
                        // A blank selection opens nothing. Otherwise the trimmed text is escaped
                        // into the endpoint's {query} slot, so "cats & dogs" becomes
                        // "cats%20%26%20dogs".
                        if (string.IsNullOrWhiteSpace(selected)) return;
                        owner.AddTab(owner.settings.Current.SearchEndpoint.Replace("{query}", Uri.EscapeDataString(selected.Trim()), StringComparison.Ordinal),
                            true, browserTab.IsPrivate);
                    }
                    else if (Uri.TryCreate(pageAddress, UriKind.Absolute, out var pageUri) && pageUri.Scheme is "http" or "https")
                        owner.AddTab("view-source:" + pageUri.AbsoluteUri, true, browserTab.IsPrivate);
                }, DispatcherPriority.Normal);
                return true;
            }
            // Every custom command takes this path. The values it needs are captured now, and the
            // action runs in one queued UI turn.
            if (commandId is CopyCleanLink or InspectPage or OpenPanel or SharePhone or AddStudyNote or RescueForm
                or WatchRegion or FloatingPlayer or FactCheck or ScreenshotVisible or ScreenshotFull or CustomizeStart or HuntThis)
            {
                // The link under the pointer wins over the page address, matching the choice made
                // when the Copy clean link item was built.
                string address = string.IsNullOrWhiteSpace(parameters.LinkUrl) ? parameters.PageUrl : parameters.LinkUrl;
                // The page seen when the command was chosen. Commands that act on page content
                // compare it with IsCurrent later, so a navigation in between drops the action.
                PageIdentity? observedPage = owner.services.Documents.CurrentPage(browserTab.Session.SessionId);
                string selectedText = parameters.SelectionText;
                // Repeats the menu-time test for study notes and region watches, since the command
                // can arrive without the menu that offered it.
                bool eligibleSelection = frame.IsMain && !parameters.IsEditable && selectedText.Length > 0 &&
                    selectedText.Length <= 4000 && PageAnnotationStore.TryAddress(parameters.PageUrl, out _);
                owner.QueueUi(() =>
                {
                    // The queued action is skipped when the window closed, the tab is closing or
                    // burning, or the tab's browser is no longer the one that raised the menu.
                    if (owner.closed || browserTab.BrowserClosing || browserTab.IsBurning ||
                        !ReferenceEquals(browserTab.Browser, chromiumWebBrowser) || !owner.IsCurrentBrowser(browserTab, browserTab.Browser)) return;
                    if (commandId == CustomizeStart)
                    {
                        owner.ExecuteDashboardScript(browserTab, "window.lorrolixDashboard?.openHomepageCustomization();");
                        return;
                    }
                    if (commandId is ScreenshotVisible or ScreenshotFull)
                    {
                        owner.TakeScreenshot(commandId == ScreenshotFull);
                        return;
                    }
                    if (commandId is HuntThis)
                    {
                        // Private mode and selection eligibility are checked again, and the
                        // selection is passed URL-escaped after "#about=".
                        if (!browserTab.IsPrivate && FactCheckRequest.IsEligible(selectedText))
                            owner.OpenAiHunting("#about=" + Uri.EscapeDataString(selectedText));
                        return;
                    }
                    if (commandId is FactCheck)
                    {
                        if (FactCheckRequest.IsEligible(selectedText))
                            owner.AddTab(FactCheckRequest.Address(FactCheckPageAddress, selectedText), true, browserTab.IsPrivate);
                        return;
                    }
                    if (commandId is AddStudyNote)
                    {
                        // Re-check the current document before the note is added.
                        if (eligibleSelection && observedPage is not null && owner.IsCurrent(observedPage))
                            owner.AnnotateSelectionAsync(browserTab, observedPage, selectedText);
                        return;
                    }
                    if (commandId is RescueForm)
                    {
                        if (observedPage is not null && owner.IsCurrent(observedPage)) owner.EnableSelectedFormRescue(browserTab);
                        return;
                    }
                    if (commandId is WatchRegion)
                    {
                        if (eligibleSelection && observedPage is not null && owner.IsCurrent(observedPage))
                            owner.AddSelectedWatch(browserTab, observedPage, selectedText);
                        return;
                    }
                    // Among the commands that reach this chain, the final else can only be
                    // OpenPanel. Copying a clean link cleans the captured address again at run
                    // time.
                    if (commandId is CopyCleanLink)
                    {
                        if (CleanLink.TryClean(address, out var clean)) owner.CopyBrowserToolText(clean);
                    }
                    else if (commandId is SharePhone)
                    {
                        if (observedPage is not null && owner.IsCurrent(observedPage)) owner.SharePageToPhone(browserTab);
                    }
                    else if (commandId is InspectPage)
                        inspectPage(browserTab);
                    else if (commandId is FloatingPlayer)
                    {
                        if (observedPage is not null && owner.IsCurrent(observedPage)) owner.OpenFloatingPlayer(browserTab);
                    }
                    else openPanel(browserTab);
                });
                return true;
            }
            // Built-in commands other than reload on the start page, view source and web search go
            // to Chromium's default handling.
            return false; // All other commands remain Chromium's own.
        }
    }

    /// <summary>
    /// A bordered row with three columns (file icon, text lines, action buttons). Update rewrites
    /// the row from a new snapshot, and the buttons always act on the most recent one.
    /// </summary>
    private sealed class DownloadPanelRow
    {
        private readonly MainWindow owner;
        public Border Surface { get; }
        /// <summary>
        /// Replaced on every Update. The button lambdas read this field when clicked, so they act
        /// on the latest state rather than the state at construction.
        /// </summary>
        private DownloadSnapshot item;
        private readonly TextBlock name;
        private readonly TextBlock status;
        private readonly TextBlock source;
        private readonly TextBlock feedback;
        private readonly DabBar progress;
        private readonly Button open, folder, pauseResume, cancel, remove, retry;
        private readonly Image icon;
        private const string PauseGlyph = "M4,2 L4,14 M10,2 L10,14";
        private const string PlayGlyph = "M3,2 L13,8 L3,14 Z";
        private const string CancelGlyph = "M2,2 L14,14 M14,2 L2,14";
        private const string FolderGlyph = "M1,4 L1,14 L15,14 L15,5 L8,5 L6,3 L1,3 Z";
        private const string RetryGlyph = "M14,8 A6,6 0 1 1 11.5,3 M11.5,0 L12,3.4 L8.6,4";
        private const string OpenGlyph = "M6,2 L2,2 L2,14 L14,14 L14,10 M9,2 L14,2 L14,7 M14,2 L7,9";

        /// <summary>
        /// Builds the row's controls once. Text, visibility and enabled states are left for Update
        /// to fill in.
        /// </summary>
        public DownloadPanelRow(MainWindow owner, DownloadSnapshot initial)
        {
            this.owner = owner;
            item = initial;
            var grid = new Grid();
            // The first column is fixed at 48 units for the icon, the second takes the remaining
            // width for text, and the third sizes to the visible buttons.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            icon = new Image { Width = ToolTileSize, Height = ToolTileSize, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
            grid.Children.Add(icon);

            var text = new StackPanel { Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            // Colours are bound with SetResourceReference, so text follows later changes to the
            // named theme resources.
            TextBlock Line(string colour, double size, double above)
            {
                var block = new TextBlock { FontSize = size, Margin = new Thickness(0, above, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                block.SetResourceReference(TextBlock.ForegroundProperty, colour);
                return block;
            }
            name = Line("ChromeText", 13, 0); name.FontWeight = FontWeights.SemiBold;
            source = Line("ChromeMutedText", 11, 2);
            status = Line("ChromeSecondaryText", 11.5, 3); status.TextWrapping = TextWrapping.Wrap;
            progress = new DabBar { Minimum = 0, Maximum = 100, Margin = new Thickness(0, 7, 0, 1) };
            progress.SetResourceReference(Control.BackgroundProperty, "ChromeDivider");
            // Feedback from this download's own controls.
            feedback = Line("ChromeSecondaryText", 11, 3);
            feedback.TextWrapping = TextWrapping.Wrap;
            // The stacking order sets the visual order: name, source, status, progress bar, then
            // control feedback.
            foreach (FrameworkElement child in new FrameworkElement[] { name, source, status, progress, feedback }) text.Children.Add(child);
            Grid.SetColumn(text, 1); grid.Children.Add(text);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Each button is created, wired to its action and added to the action strip in call
            // order, which is the order the buttons appear in.
            Button Action(string glyph, string label, Action action)
            {
                var button = owner.CreateDownloadIcon(glyph, label);
                button.Click += (_, _) => action();
                actions.Children.Add(button);
                return button;
            }
            // The direction is decided at click time from item.State, so a paused download resumes
            // and any other state asks to pause.
            pauseResume = Action(PauseGlyph, "Pause", () => RequestControl(item.State == DownloadState.Paused ? DownloadControl.Resume : DownloadControl.Pause));
            cancel = Action(CancelGlyph, "Cancel", () => RequestControl(DownloadControl.Cancel));
            // When RetryDownload returns false, the user is told to start again from the page
            // instead.
            retry = Action(RetryGlyph, "Pick it up again",
                () => { if (!owner.RetryDownload(item)) Say("It can't be picked up from here. Download it from its page again."); });
            open = Action(OpenGlyph, "Open file", () => owner.OpenDownload(item));
            folder = Action(FolderGlyph, "Show in folder", () => owner.OpenDownload(item, true));
            remove = Action(CancelGlyph, "Remove from list (the file is kept)", () => owner.services.Downloads.RemoveFinished(item.Identity));
            Grid.SetColumn(actions, 2); grid.Children.Add(actions);

            Surface = new Border
            {
                Child = grid, Padding = new Thickness(12, 10, 6, 10), Margin = new Thickness(0, 0, 0, 8),
                CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Background = Brushes.Transparent
            };
            Surface.SetResourceReference(Border.BorderBrushProperty, "ChromeDivider");
            // A finished file's natural action is to open it; doing so from its own row is
            // one gesture fewer than the row's Open control.
            Surface.MouseLeftButtonDown += (_, e) =>
            {
                // Double-clicking opens the file only once the download is complete; in any other
                // state it does nothing.
                if (e.ClickCount == 2 && item.State == DownloadState.Complete) owner.OpenDownload(item);
            };
        }

        /// <summary>
        /// An empty message collapses the feedback line so it takes no space.
        /// </summary>
        private void Say(string message)
        {
            feedback.Text = message;
            feedback.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Whether TryControl succeeds or not, its message is shown. Update may later replace or
        /// hide it based on the snapshot's ControlFeedback.
        /// </summary>
        private void RequestControl(DownloadControl control)
        {
            owner.services.Downloads.TryControl(item.Identity, control, out string message);
            Say(message);
        }

        /// <summary>
        /// Rewrites every visible part of the row from the snapshot: icon, text lines, progress bar
        /// and button states.
        /// </summary>
        public void Update(DownloadSnapshot snapshot)
        {
            // Hidden buttons are Collapsed, so the Auto-width action column shrinks to fit the
            // ones still shown.
            void Show(Button button, bool on) => button.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            item = snapshot;
            icon.Source = FileIcons.For(item.FileName);
            // Cancelled and interrupted downloads count as stopped. This dims the icon and decides
            // whether Pick it up again and Show in folder appear.
            bool stopped = item.State is DownloadState.Cancelled or DownloadState.Interrupted;
            // Stopped rows use opacity 0.4, active rows 0.75, and all other rows full opacity.
            icon.Opacity = stopped ? 0.4 : (item.IsActive ? 0.75 : 1);

            name.Text = item.FileName;
            name.ToolTip = string.IsNullOrEmpty(item.FullPath) ? item.FileName : item.FullPath;
            // A private download from "example.org" reads "example.org · Private". With no domain
            // it reads just "Private", and with neither the line collapses.
            source.Text = item.Domain + (item.IsPrivate ? (item.Domain.Length == 0 ? "Private" : " · Private") : string.Empty);
            source.Visibility = source.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // The total is added only when it is known, giving text like "<received> of <total>".
            // An unknown total leaves just the received amount.
            string amount = MainWindow.DownloadSize(item.ReceivedBytes) + (item.TotalBytes > 0 ? " of " + MainWindow.DownloadSize(item.TotalBytes) : string.Empty);
            // The default branch covers Interrupted and any state not listed. For a download in
            // progress, an unknown size, missing speed or missing time estimate each add their own
            // note.
            status.Text = item.State switch
            {
                DownloadState.ChoosingLocation => "Choose where to save it",
                DownloadState.Downloading => amount + (item.TotalBytes > 0 ? string.Empty : " · size unknown") +
                    (item.BytesPerSecond > 0 ? " · " + MainWindow.DownloadSize(item.BytesPerSecond) + "/s" : " · waiting for data") +
                    (item.Remaining is { } left ? " · " + MainWindow.DownloadRemaining(left) : string.Empty),
                DownloadState.Paused => "Paused · " + amount,
                DownloadState.Complete => MainWindow.DownloadSize(item.ReceivedBytes) + " · " + item.StartedUtc.ToLocalTime().ToString("t"),
                DownloadState.Cancelled => "Cancelled · " + amount,
                _ => "Dropped halfway · " + amount
            };
            // The bar is shown only for active downloads. It spins without a value when the total
            // is unknown, unless the download is paused.
            progress.Visibility = item.IsActive ? Visibility.Visible : Visibility.Collapsed;
            progress.IsIndeterminate = item.IsActive && item.TotalBytes <= 0 && item.State != DownloadState.Paused;
            // The bar's value is the percentage received, clamped to 0 to 100. For example, 50 of
            // 200 bytes gives 25, and an unknown total gives 0.
            progress.Value = item.TotalBytes > 0 ? Math.Clamp(item.ReceivedBytes * 100.0 / item.TotalBytes, 0, 100) : 0;
            progress.Foreground = DownloadRingVisual.ColorBrush(owner.settings.Current.DownloadRingColor);
            progress.InvalidateVisual();
            AutomationProperties.SetName(progress, "Download progress for " + item.FileName);

            // The toggle's glyph, tooltip and accessible name all follow the paused state. The
            // cast needs the button content created by CreateDownloadIcon to be a Path.
            bool paused = item.State == DownloadState.Paused;
            ((System.Windows.Shapes.Path)pauseResume.Content).Data = Geometry.Parse(paused ? PlayGlyph : PauseGlyph);
            pauseResume.ToolTip = paused ? "Resume" : "Pause";
            AutomationProperties.SetName(pauseResume, (paused ? "Resume " : "Pause ") + item.FileName);
            Show(pauseResume, item.IsActive); Show(cancel, item.IsActive);
            // The pattern binds as CanControl && (State is Downloading or Paused), so a
            // controllable download that is still choosing a location keeps the toggle disabled.
            pauseResume.IsEnabled = item.CanControl && item.State is DownloadState.Downloading or DownloadState.Paused;
            cancel.IsEnabled = item.CanControl;
            // Pick it up again appears only for stopped downloads whose address the download
            // service still has.
            Show(retry, stopped && owner.services.Downloads.TryGetAddress(item.Identity, out _));
            Show(open, item.State == DownloadState.Complete && !string.IsNullOrEmpty(item.FullPath));
            // Show in folder needs a full path and a row that is neither active nor stopped.
            Show(folder, !item.IsActive && !stopped && !string.IsNullOrEmpty(item.FullPath));
            Show(remove, !item.IsActive);
            AutomationProperties.SetName(remove, "Remove " + item.FileName + " from the list");
            // Feedback is cleared for stopped rows and for acknowledgements ending in "
            // requested". For example, "Pause requested" hides the line, while other
            // ControlFeedback text is shown.
            Say(stopped || item.ControlFeedback.EndsWith(" requested", StringComparison.Ordinal) ? "" : item.ControlFeedback);
        }
    }
}
