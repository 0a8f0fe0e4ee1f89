using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CefSharp;
using CefSharp.Wpf.HwndHost;
using Path = System.Windows.Shapes.Path;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>"Copy link as QR code": the active page's address as a QR picture on the clipboard.
    /// A link that may carry a sign-in token goes through the share dialog, which asks first.</summary>
    private void CopyUrl()
    {
        if (!CanUsePageTools(activeTab)) return;
        var preview = PhoneHandoffService.Preview(activeTab!.Browser.Address);
        if (preview.Error is { } error)
        {
            LorrolixMessageBox.Show(this, error, "Copy link as QR code", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (preview.RequiresConfirmation)
        {
            SharePageToPhone(activeTab);
            return;
        }
        using var png = new MemoryStream(PhoneHandoffService.GeneratePng(preview, false));
        try
        {
            Clipboard.SetImage(BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            ShowNotice("Copied", NoticeCopyGlyph);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            LorrolixMessageBox.Show(this, "The clipboard is busy. Try copying again.", "Lorrolix",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>Deletes every saved study session and page note of the profile, after asking.</summary>
    private async void ClearStudyData()
    {
        if (closed || clearingBrowsingData) return;
        if (IsPrivateWindow || activeTab?.IsPrivate == true)
        {
            LorrolixMessageBox.Show(this, "Open a normal window to manage saved study sessions and page notes.",
                "Clear study and page records", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (LorrolixMessageBox.Show(this, "Delete all saved study sessions and page notes from this profile? Open tabs will remain. This cannot be undone.",
                "Clear study and page records", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes
            || closed || clearingBrowsingData) return;
        try
        {
            services.StudySessions.Clear();
            await Task.Run(services.PageAnnotations.Clear);
            if (!closed) ShowNotice("Study and page records cleared");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            if (!closed) LorrolixMessageBox.Show(this, ex.Message, "Clear study and page records", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Steps the colour mode on: system, light, dark, then system again. Light and dark set the
    /// chrome's preset (dark is DarkTheme); system follows Windows' app mode, as WatchWindowsTheme keeps it.
    /// </summary>
    private void CycleColorMode()
    {
        var next = settings.Current.ColorMode switch { "light" => "dark", "dark" => "system", _ => "light" };
        bool dark = next == "dark" || next == "system" && WindowsAppsDark();
        settings.Update(preferences => preferences with
        {
            ColorMode = next, FollowWindowsTheme = next == "system",
            ThemePreset = ThemePalette.PresetFor(preferences with { FollowWindowsTheme = true }, dark)
        });
    }

    /// <summary>A 16×16 box with the glyph centred in it, as a menu icon.</summary>
    private static FrameworkElement CenteredGlyph(Path glyph)
    {
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        return new Grid { Width = 16, Height = 16, Children = { glyph } };
    }

    /// <summary>
    /// Opens a copy of the tab beside it, at the address the tab was asked to load. A private tab's copy is private in
    /// a session of its own, since the session factory gives each private tab its own and refuses to reuse one.
    /// </summary>
    private void DuplicateTab(BrowserTab tab)
    {
        if (!CanUseWorkspaceTab(tab)) return;
        AddTab(tab.SourceUrl ?? tab.Address, true, tab.IsPrivate, isVertical: tab.IsVertical);
    }

    /// <summary>
    /// Moves the tab into a new window. The tab menu calls this once per target, so the targets of
    /// one pass are gathered and move together into one window, their groups rebuilt there.
    /// </summary>
    private void DetachTab(BrowserTab tab)
    {
        if (detachBatch.Count == 0) QueueUi(() => { BrowserTab[] batch = [.. detachBatch]; detachBatch.Clear(); _ = MoveTabsToNewWindowAsync(batch); });
        detachBatch.Add(tab);
    }
    private readonly List<BrowserTab> detachBatch = [];

    /// <summary>Enter in a flyout's field presses the flyout's button.</summary>
    private void DialogKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not FrameworkElement { Parent: Panel panel }
            || panel.Children.OfType<Button>().LastOrDefault() is not { IsEnabled: true } button) return;
        e.Handled = true;
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }

    /// <summary>A small icon button of an extension row; active draws it in the focus colour.</summary>
    private Button ExtensionIconAction(string glyph, string name, bool enabled, Action action, bool active = false)
    {
        var icon = new Path
        {
            Data = Geometry.Parse(glyph), Width = 12, Height = 14, Stretch = Stretch.Uniform, StrokeThickness = 1.4,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
        };
        icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, active ? "ChromeFocus" : "ChromeSecondaryText");
        var button = new Button
        {
            Style = (Style)FindResource("ToolbarButton"), Width = 28, Height = 26, Content = icon,
            IsEnabled = enabled, ToolTip = name
        };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>The floating address box's pick opens in the active tab.</summary>
    private void Choose(string text)
    {
        if (activeTab is { } tab && ResolveNavigation(text) is { } address) Navigate(tab, address);
    }

    private void CloseFloatingAddress()
    {
        if (floatingAddress is not { } window) return;
        floatingAddress = null;
        window.Close();
    }

    /// <summary>Marks the chosen row of the floating address box; -1 marks none.</summary>
    private static void HighlightRows(StackPanel rows, int chosen, int count)
    {
        for (int index = 0; index < rows.Children.Count; index++)
        {
            if (rows.Children[index] is not Border row) continue;
            if (index == chosen && index < count) row.SetResourceReference(Border.BackgroundProperty, "ChromeHover");
            else row.Background = Brushes.Transparent;
        }
    }

    /// <summary>Text such as "example.com" or "example.com/page": no spaces and a dotted host name.</summary>
    private static bool LooksLikeHost(string text) =>
        !text.Any(char.IsWhiteSpace) && !text.Contains("://", StringComparison.Ordinal)
        && Uri.TryCreate("http://" + text, UriKind.Absolute, out var uri)
        && uri.HostNameType == UriHostNameType.Dns && uri.Host.Contains('.') && !uri.Host.EndsWith('.');

    private bool IsPrivatePage(string address) => IsPrivateStartPage(address);

    /// <summary>
    /// Where an address lies for the agent, seen from the page it works on: the same host, another
    /// part of the same site (a subdomain, as RunHuntingStep counts it), or another site. From a
    /// page that is no website, such as the agent's own, there is no site to leave: the address
    /// opens in a new tab.
    /// </summary>
    private static BrowsingScope GetNavigationScope(BrowserTab? source, string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var to)) return BrowsingScope.External;
        if (TrackerProtection.GetSiteKey(source?.Browser.Address) is null || !Uri.TryCreate(source!.Browser.Address, UriKind.Absolute, out var from))
            return BrowsingScope.Private;
        if (string.Equals(from.Host, to.Host, StringComparison.OrdinalIgnoreCase)) return BrowsingScope.Site;
        return SameHuntingSite(to.Host, from.Host) ? BrowsingScope.Private : BrowsingScope.External;
    }

    /// <summary>The permissions policy the site last sent with a permission request, if any; none when the saved rules cannot be read.</summary>
    private string? CurrentSiteHostPolicySource(SiteDataClearScope scope)
    {
        try
        {
            return services.SitePermissions.List(scope.PrivateScope)
                .LastOrDefault(rule => rule.TopOrigin == scope.Origin && rule.PermissionsPolicyHeader != null)?.PermissionsPolicyHeader;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The settings tab that opened a history lock action still shows the same Search History
    /// document, with the lock and the section where they were.
    /// </summary>
    private bool CurrentHistoryAccess(BrowserTab tab, string? documentId, long expectedGeneration, long expectedEpoch) =>
        !closed && !clearingBrowsingData && ReferenceEquals(tab, activeTab) && IsCurrentBrowser(tab, tab.Browser)
        && IsSettingsPage(tab.Browser.Address) && tab.IsHistorySection && documentId is not null
        && tab.SettingsDocumentId == documentId && tab.HistorySectionEpoch == expectedEpoch
        && services.HistoryLock.Generation == expectedGeneration;

    /// <summary>
    /// Watches for media the page cannot play, so the shell can offer its own player. The page
    /// must still be on the address whose load installed it.
    /// </summary>
    private void InstallMediaObserver(BrowserTab tab, ChromiumWebBrowser browser, string loadedAddress)
    {
        if (!IsCurrentBrowser(tab, browser) || tab.IsBurning || !SamePresentationAddress(browser.Address, loadedAddress)
            || !Uri.TryCreate(loadedAddress, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
            || !NativeRenderer.LorrolixCanRunScripts(browser)) return;
        browser.ExecuteScriptAsync(
            "(() => { if (window.__lorrolixMediaObserver || !window.CefSharp?.PostMessage) return; window.__lorrolixMediaObserver = true; " +
            "let sent = false; addEventListener('error', e => { const m = e.target; " +
            "if (sent || !(m instanceof HTMLMediaElement) || m.error?.code !== MediaError.MEDIA_ERR_SRC_NOT_SUPPORTED) return; " +
            "sent = true; CefSharp.PostMessage({ type: 'lorrolix.media.unsupported' }); }, true); })();");
    }

    /// <summary>The research page is the surface a research view is drawn on.</summary>
    private bool IsCreationSurface(string address) => IsResearchPage(address);

    /// <summary>
    /// The start page's own choices of clock font and quick-bar position are saved; false when
    /// nothing changed or saving failed.
    /// </summary>
    private bool ApplyDashboardPreferences(string wallpaper, string font, string position, long revision)
    {
        dashboardRevision = revision;
        if (settings.Current.ClockFont == font && settings.Current.QuickbarPosition == position) return false;
        try { settings.Update(preferences => preferences with { ClockFont = font, QuickbarPosition = position }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            CrashLog.Write("Start page preferences could not be saved", ex);
            return false;
        }
        return true;
    }

    /// <summary>The chrome follows the appearance's vertical rail mode and bookmark display.</summary>
    private void ApplyShellPresentation()
    {
        ApplyVerticalSidebarVisibility();
        RefreshBookmarksBar();
    }

    /// <summary>In rail mode the vertical tabs widen while the pointer is over them.</summary>
    private void InitializeRailPresentation()
    {
        VerticalSidebar.MouseEnter += (_, _) => SetRailExpanded(true);
        VerticalSidebar.MouseLeave += (_, _) => SetRailExpanded(false);
        void SetRailExpanded(bool expanded)
        {
            if (railExpanded == expanded || closed) return;
            railExpanded = expanded;
            ApplyVerticalSidebarVisibility();
        }
    }

    /// <summary>Hides the side peek at once; a delayed hide still pending for it does nothing.</summary>
    private void CloseSidePeek()
    {
        sidePeekRevision++;
        sidePeek?.Hide();
        sidePeekList?.Children.Clear();
        sidePeekPins?.Children.Clear();
    }

    /// <summary>A new look drops the start page picture taken under the old one.</summary>
    private void ForgetStartPageSnapshot()
    {
        if (startPageSnapshot is null) return;
        foreach (var tab in tabs)
            if (tab.Container.Background == startPageSnapshot) tab.Container.Background = null;
        startPageSnapshot = null;
    }

    /// <summary>At most length characters of the text, with "…" when it was cut.</summary>
    private static string Excerpt(string text, int length) => text.Length <= length ? text : text[..(length - 1)] + "…";

    /// <summary>A byte count as the downloads panel shows it: 512 B, 1.5 KB, 20 MB, 1.2 GB.</summary>
    internal static string DownloadSize(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        int unit = -1;
        while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        return value.ToString(value < 10 ? "0.#" : "0", System.Globalization.CultureInfo.CurrentCulture) + " " + units[unit];
    }

    /// <summary>The time left as the downloads panel shows it: "5 s left", "3 min left", "2 h 5 min left".</summary>
    internal static string DownloadRemaining(TimeSpan left) =>
        left.TotalSeconds < 60 ? Math.Max(1, (int)Math.Ceiling(left.TotalSeconds)) + " s left"
        : left.TotalMinutes < 60 ? (int)Math.Ceiling(left.TotalMinutes) + " min left"
        : (int)left.TotalHours + " h " + left.Minutes + " min left";

    /// <summary>Both are http or https addresses of the same origin.</summary>
    private static bool AreHttpOrigin(string? first, string? second) =>
        Uri.TryCreate(first, UriKind.Absolute, out var a) && Uri.TryCreate(second, UriKind.Absolute, out var b)
        && a.Scheme is "http" or "https" && a.Host.Length > 0
        && string.Equals(a.GetLeftPart(UriPartial.Authority), b.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);

    /// <summary>Callbacks for a tab's identity count only while this browser is still the tab's own.</summary>
    private bool CanRead(BrowserTab tab, ChromiumWebBrowser browser) => IsCurrentBrowser(tab, browser) && !tab.IsBurning;
}
