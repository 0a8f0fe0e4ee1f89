/*
 * Bindable state for one browser tab: the Border that hosts its ChromiumWebBrowser, plus per-tab
 * navigation, reader, history-lock, login and grouping state. Settable properties go through Set,
 * which skips equal values. OnChanged then raises the property and every derived property that
 * reads it, such as DisplayTitle, HoverDetails, PreviewSite, MemoryLabel, SoundLabel, PreviewHint
 * and GroupAccent. ReplaceBrowser swaps in a new browser instance. It keeps the closure tasks of
 * earlier instances that have not completed successfully, so AllBrowsersClosed waits on every
 * browser the tab has hosted.
 */
using CefSharp.Wpf.HwndHost;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>A persistent UI shell around one CEF browser instance.</summary>
public sealed class BrowserTab : INotifyPropertyChanged
{
    // Host panel for the tab's browser; collapsed until the tab is shown.
    public Border Container { get; } = new()
    {
        Background = new SolidColorBrush(Color.FromRgb(16, 16, 16)),
        Visibility = Visibility.Collapsed,
        ClipToBounds = true
    };
    // Per-tab zoom; 100% is the normal document scale.
    internal int ZoomPercent { get; set; } = 100;
    /// <summary>
    /// Completed when the current browser instance closes, and replaced by ReplaceBrowser.
    /// Continuations run asynchronously, so whoever completes it does not run awaiting code inline.
    /// </summary>
    internal TaskCompletionSource BrowserClosed { get; private set; } = NewCompletion();
    /// <summary>Closure tasks of the browser instances this tab has hosted that have not yet completed.</summary>
    internal List<Task> NativeBrowserClosures { get; } = new();
    internal DateTime LastActivatedUtc { get; set; } = DateTime.UtcNow;
    private string address = string.Empty;
    private string title = "New tab";
    private ImageSource? favicon = FaviconService.LorrolixIcon;

    internal BrowserTab(ChromiumWebBrowser browser, TabSession session)
    {
        this.Browser = browser;
        this.Session = session;
        this.Container.Child = browser;
        // Tracks the first instance's closure so that AllBrowsersClosed covers it.
        this.NativeBrowserClosures.Add(this.BrowserClosed.Task);
    }

    public ChromiumWebBrowser Browser { get; private set; }
    internal TabSession Session { get; }
    public bool IsPrivate => this.Session.IsPrivate;
    internal Brush? ParkedBackground { get; set; }
    internal string? PendingAddress { get; set; }
    internal string? FailedAddress { get; set; }
    internal string? UnsupportedMediaAddress { get; set; }
    internal HashSet<Guid> DownloadSources { get; } = new();
    internal string? ErrorDocumentId { get; set; }
    internal ReaderArticle? ReaderArticle { get; set; }
    internal string? ReaderToken { get; set; }
    internal bool ReaderExtractionPending { get; set; }
    internal long ReaderRequestEpoch { get; set; }
    internal string? PrivateZoomSite { get; set; }
    private TabGroup? group;
    internal TabGroup? Group { get => this.group; set => this.Set(ref this.group, value); }
    public Brush GroupAccent => this.group?.Accent ?? Brushes.Transparent;
    internal EventHandler? AddressChangedHandler { get; set; }
    internal EventHandler? TitleChangedHandler { get; set; }
    internal Action? DetachBrowserEvents { get; set; }
    internal bool BrowserClosing { get; set; }
    internal string? ExtensionManagerDocumentId { get; set; }
    /// <summary>
    /// The list always holds at least the current instance's task, because the constructor and
    /// ReplaceBrowser each add one after pruning.
    /// </summary>
    internal Task AllBrowsersClosed => Task.WhenAll(this.NativeBrowserClosures);
    /// <summary>Latest reported JavaScript heap size. Null means no report has arrived yet.</summary>
    internal long? JsHeapBytes { get => this.jsHeapBytes; set => this.Set(ref this.jsHeapBytes, value); }
    private long? jsHeapBytes;
    /// <summary>
    /// Dormant wins over any heap report, and a null heap gives an empty label. Adding 524,288
    /// bytes (half a MiB) before dividing by 1,048,576 rounds to the nearest MB, with a floor of 1.
    /// For example, 1,600,000 bytes gives 2,124,288 / 1,048,576 = 2 MB, and 100,000 bytes gives 0,
    /// which is shown as 1 MB.
    /// </summary>
    public string MemoryLabel => this.IsDormant ? "Asleep, using no memory"
        : this.JsHeapBytes is { } bytes ? $"Page memory {Math.Max(1, (bytes + 524_288) / 1_048_576)} MB" : string.Empty;

    /// <summary>
    /// Backing field for WakeCount.
    /// </summary>
    private int waking;

    internal long ActivationEpoch { get; set; }
    internal double ScrollX { get; set; }
    internal double ScrollY { get; set; }
    internal bool RestoreScroll { get; set; }
    internal bool InitializationComplete { get; set; }
    internal BravePageFilter? PageFilter { get; set; }
    internal TabActivityGuard? Activity { get; set; }
    internal string? SettingsDocumentId { get; set; }
    internal string? HistoryUnlockedDocumentId { get; set; }
    internal long HistoryLockGeneration { get; set; }
    internal bool IsHistorySection { get; set; }
    internal long HistorySectionEpoch { get; set; }
    internal long HistoryAccessRevision { get; set; }
    internal string? LoginUsername { get; set; }
    internal string? LoginUsernameOrigin { get; set; }
    internal DateTime LoginUsernameAt { get; set; }
    internal DateTime LastLoginOffer { get; set; }
    /// <summary>Cancelled when the tab's own work should stop; icon lookups are tied to it.</summary>
    internal CancellationTokenSource Source { get; } = new();
    /// <summary>The highest ordinal used so far when this tab named a new group.</summary>
    internal int LastGroupOrdinal { get; set; }
    /// <summary>The address the tab is to show: the pending one while it waits, else the loaded one.</summary>
    internal string ExpectedAddress => this.PendingAddress ?? this.Address;
    /// <summary>What the tab was asked to load, when that is not what it shows: a failed or pending address.</summary>
    internal string? SourceUrl => this.FailedAddress ?? this.PendingAddress;
    internal string Url => this.Address;
    /// <summary>
    /// False for any browser that is not a TabWebBrowser, and for one whose NativeNavigationVersion
    /// is still 0.
    /// </summary>
    internal bool NavigationBegun => this.Browser is TabWebBrowser { NativeNavigationVersion: > 0 };
    internal bool IsNavigating => this.IsLoading || this.PendingAddress is not null;
    internal bool IsFailed => this.FailedAddress is not null;

    public int WakeCount { get => this.waking; internal set => this.Set(ref this.waking, value); }
    // Address is the authoritative loaded location.
    internal string Address { get => this.address; set => this.Set(ref this.address, value); }
    internal string? HistorySuppressedAddress { get; set; }
    internal string? TaskbarDocumentAddress { get; set; }
    public string Title { get => this.title; internal set => this.Set(ref this.title, value); }
    private string? nickname;
    public string? Nickname { get => this.nickname; internal set => this.Set(ref this.nickname, value); }
    public string DisplayTitle => this.Nickname ?? this.Title;
    private Brush? tabArtwork;
    public Brush? TabArtwork { get => this.tabArtwork; internal set => this.Set(ref this.tabArtwork, value); }
    internal long PreviewEpoch { get; set; }
    private ImageSource? previewImage;
    public ImageSource? PreviewImage { get => this.previewImage; internal set => this.Set(ref this.previewImage, value); }
    /// <summary>
    /// Internal file addresses show "Lorrolix" and other files show "Local file". Hostless URIs show
    /// their scheme, and hosts use the IDN (punycode) form. An unparsable or empty address shows
    /// "New tab". HoverDetails repeats this mapping, so the two must change together.
    /// </summary>
    public string PreviewSite => Uri.TryCreate(this.Address, UriKind.Absolute, out var uri)
        ? uri.IsFile ? FaviconService.IsInternalAddress(this.Address) ? "Lorrolix" : "Local file"
        : string.IsNullOrEmpty(uri.Host) ? uri.Scheme : uri.IdnHost : "New tab";
    /// <summary>
    /// Checks run in order: private, then burning, then dormant, then loading. A private tab
    /// therefore never reports loading.
    /// </summary>
    public string PreviewHint => this.IsPrivate ? "Private tab — thumbnails are hidden"
        : this.IsBurning ? "Purging this tab…" : this.IsDormant ? "Sleeping tab"
        : this.IsLoading ? "Loading page…" : "Page preview unavailable";
    public ImageSource? Favicon { get => this.favicon; internal set => this.Set(ref this.favicon, value); }
    private bool loading;
    public bool IsLoading { get => this.loading; internal set => this.Set(ref this.loading, value); }
    private bool selected;
    public bool IsSelected { get => this.selected; internal set => this.Set(ref this.selected, value); }
    private bool multiSelected;
    public bool IsMultiSelected { get => this.multiSelected; internal set => this.Set(ref this.multiSelected, value); }
    private bool pinned;
    public bool IsPinned { get => this.pinned; internal set => this.Set(ref this.pinned, value); }
    private bool vertical;
    public bool IsVertical { get => this.vertical; internal set => this.Set(ref this.vertical, value); }
    private bool keepAwake;
    public bool KeepAwake { get => this.keepAwake; internal set => this.Set(ref this.keepAwake, value); }
    internal bool IsFloatingMedia { get; set; }
    public bool IsMuted { get => this.muted; internal set => this.Set(ref this.muted, value); }
    public bool IsAudioPlaying { get => this.audioPlaying; internal set => this.Set(ref this.audioPlaying, value); }
    private bool muted, dormant, burning, transferring, audioPlaying;
    public bool IsDormant { get => this.dormant; internal set => this.Set(ref this.dormant, value); }
    /// <summary>
    /// Muted takes precedence over playing, and a dormant tab's playing flag is ignored.
    /// </summary>
    public string SoundLabel => this.IsMuted ? "Muted"
        : this.IsAudioPlaying && !this.IsDormant ? "Playing sound" : string.Empty;
    public bool IsBurning { get => this.burning; internal set => this.Set(ref this.burning, value); }
    public bool IsTransferring { get => this.transferring; internal set => this.Set(ref this.transferring, value); }
    private string? burnError;
    public string? BurnError { get => this.burnError; internal set => this.Set(ref this.burnError, value); }

    public string HoverDetails
    {
        get
        {
            // Same mapping as PreviewSite. For example, "about:blank" has an empty host and shows
            // "about", and a non-internal file address shows "Local file".
            var address = Uri.TryCreate(this.Address, UriKind.Absolute, out var uri)
                ? uri.IsFile ? FaviconService.IsInternalAddress(this.Address) ? "Lorrolix" : "Local file"
                : string.IsNullOrEmpty(uri.Host) ? uri.Scheme : uri.IdnHost : "New tab";
            // State items are joined with " · " on a final line, and that line is omitted when
            // there are none.
            var state = new List<string>();
            if (this.IsAudioPlaying && !this.IsDormant) state.Add("Audio playing");
            if (this.IsMuted) state.Add("Muted");
            if (this.IsDormant) state.Add("Sleeping");
            if (this.IsPrivate) state.Add("Private tab");
            // A nickname sits on its own line above the page title, for example "Docs\nPage
            // title\nexample.org\nMuted".
            var heading = this.Nickname is null ? this.Title : this.Nickname + "\n" + this.Title;
            return heading + "\n" + address + (state.Count == 0 ? string.Empty : "\n" + string.Join(" · ", state));
        }
    }

    /// <summary>
    /// Used when the tab is given a fresh browser instance, while the tab object itself and its
    /// bindings stay the same.
    /// </summary>
    internal void ReplaceBrowser(ChromiumWebBrowser browser)
    {
        this.Browser = browser;
        // The new instance has not initialized or started closing, so flags left over from the old
        // one must not carry across.
        this.InitializationComplete = false;
        this.BrowserClosing = false;
        this.BrowserClosed = NewCompletion();
        // Only tasks that completed successfully are pruned. Faulted, cancelled or still-running
        // closures stay in the list, so AllBrowsersClosed still waits on or surfaces them.
        this.NativeBrowserClosures.RemoveAll(task => task.IsCompletedSuccessfully);
        this.NativeBrowserClosures.Add(this.BrowserClosed.Task);
        // Puts the new browser into the visible container in place of the old one.
        this.Container.Child = browser;
        // Browser has a private auto-property setter that bypasses Set, so the change notification
        // is raised here explicitly.
        this.OnChanged(nameof(this.Browser));
    }

    private static TaskCompletionSource NewCompletion()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing, which avoids redundant UI refreshes. Reference types such as
        // Brush and ImageSource are compared with their default Equals.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        this.OnChanged(name);
    }

    /// <summary>
    /// Raises the changed property first, then each derived property that depends on it.
    /// </summary>
    private void OnChanged(string? name)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // GroupAccent reads the group's Accent, so changing the group changes the accent.
        if (name == nameof(this.Group))
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.GroupAccent)));
        if (name == nameof(this.Title) || name == nameof(this.Nickname))
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.DisplayTitle)));
        // HoverDetails also reads IsPrivate, but that comes from the get-only Session and cannot
        // change here.
        if (name is nameof(this.Title) or nameof(this.Nickname) or nameof(this.Address)
            or nameof(this.IsMuted) or nameof(this.IsAudioPlaying) or nameof(this.IsDormant))
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.HoverDetails)));
        // PreviewSite depends on Address alone.
        if (name == nameof(this.Address))
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.PreviewSite)));
        if (name is nameof(this.JsHeapBytes) or nameof(this.IsDormant))
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.MemoryLabel)));
        if (name is nameof(this.IsMuted) or nameof(this.IsAudioPlaying) or nameof(this.IsDormant))
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.SoundLabel)));
        // PreviewHint also reads IsPrivate, which is fixed by the session, so only these three
        // properties can change it.
        if (name is nameof(this.IsBurning) or nameof(this.IsDormant) or nameof(this.IsLoading))
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.PreviewHint)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
