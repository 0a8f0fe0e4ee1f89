namespace Lorrolix.Shell;

/// <summary>All user-owned, process-wide browser state bound to one runtime data directory.
/// Keeping these services out of the main window makes profile switching a real identity change:
/// replacing this object prevents the next profile from receiving the previous profile settings,
/// media library, cache membership, site permissions, bookmarks, notes, or browsing history.</summary>
internal sealed class BrowserServices
{
    public SettingsStore Settings { get; } = new();
    public PageDocumentCoordinator Documents { get; } = new();
    public StudySessionStore StudySessions { get; } = new();
    public PageAnnotationStore PageAnnotations { get; } = new();
    public ResearchTrailStore ResearchTrails { get; } = new();
    public RecoveryCoordinator Recovery { get; } = new();
    public ReleaseFeedClient ReleaseUpdates { get; } = new();
    public HomeShortcutStore HomeShortcuts { get; } = new();
    public SearchHistoryStore SearchHistory { get; } = new();
    public HistoryLockStore HistoryLock { get; } = new();
    public LoginVault Logins { get; } = new();
    public TrackerProtection Protection { get; } = new();
    public SitePermissionStore SitePermissions { get; } = new();
    public FormDraftStore FormDrafts { get; } = new();
    internal BrowserServicePaths Paths { get; } = new();
    public TaskbarStore Taskbar { get; } = new();
    public DownloadService Downloads { get; } = new();
    /// <summary>
    /// Assigned in the constructor rather than inline because the notifier is given this instance.
    /// </summary>
    internal DownloadCompletionNotifier CompletionNotices { get; }
    public DownloadRuleStore DownloadRules { get; } = new();
    public LorrolixWatchStore Watches { get; } = new();
    public AppearancePresetStore AppearancePresets { get; } = new();
    public ShortcutMediaStore ShortcutMedia { get; }
    public FaviconService Favicons { get; }
    public NotificationReceiptStore NotificationReceipts { get; } = new();
    public TabSessionFactory Sessions { get; } = new();
    public ClosedTabStore ClosedTabs { get; } = new();
    public SiteZoomStore SiteZoom { get; } = new();
    internal PluginTrust Plugins { get; } = new();
    public List<BookmarkEntry> Bookmarks { get; } = ShellUserData.ReadBookmarks();
    public List<string> BookmarkFolders { get; } = ShellUserData.ReadBookmarkFolders();
    public string Notes { get; private set; } = ShellUserData.ReadNotes();

    public BrowserServices()
    {
        // Downloads consult the URL rules; the rule store itself stays separately owned.
        Downloads.Rules = DownloadRules;
        // Created after Downloads.Rules is set, so the notifier is handed a services object whose
        // downloads already consult the URL rules.
        CompletionNotices = new DownloadCompletionNotifier(this);
        FollowSearchHistory(SearchHistory, ResearchTrails);
        // Icon requests are prepared by the tracker protection of this same profile.
        Favicons = new FaviconService(Protection.PrepareIconRequest);
        // Assets used by the current customization's shortcuts count as referenced.
        ShortcutMedia = new ShortcutMediaStore(HomeShortcuts);
        // An asset counts as referenced if the home shortcuts or the current customization's
        // shortcuts use it. A null customization references nothing.
        ShortcutMedia.ExtraReference = IsReferencedByCustomization;
        // The initial value is copied here and kept current on every settings change. The handler
        // reads Settings.Current again each time, so replacing the settings object is picked up.
        Sessions.ChromiumPasswordSaving = Settings.Current.AskToSaveLogins;
        Settings.Changed += () => Sessions.ChromiumPasswordSaving = Settings.Current.AskToSaveLogins;
    }

    /// <summary>
    /// Research trails follow search history: clearing history or removing a session clears or
    /// removes the matching trail data.
    /// </summary>
    internal static void FollowSearchHistory(SearchHistoryStore history, ResearchTrailStore trails)
    {
        history.Clearing += trails.Clear;
        history.RemovingSession += trails.RemoveSession;
        // Each change to query references passes the full current set of search-history ids,
        // compared ordinally. Links outside that set are queued for removal.
        history.QueryReferencesChanged += () => trails.QueueQueryLinkRemoval(
            history.Entries.Select(entry => entry.Id).ToHashSet(StringComparer.Ordinal));
        // Seeds the trail store with the ids present at load, before any history event can fire.
        trails.SetKnownQueryReferences(history.Entries
            .Select(entry => entry.Id).ToHashSet(StringComparer.Ordinal));
    }

    private int optionalMaintenanceStarted;

    /// <summary>Whether optional maintenance has already been started.</summary>
    internal bool OptionalMaintenanceStarted
        => Volatile.Read(in optionalMaintenanceStarted) != 0;

    /// <summary>Queues removal of research trail links to queries no longer in search history, once.</summary>
    internal void StartOptionalMaintenance()
    {
        // Only the first caller, on any thread, gets past this exchange. Later calls return
        // without queuing a second removal.
        if (Interlocked.Exchange(ref optionalMaintenanceStarted, 1) != 0) return;
        ResearchTrails.QueueQueryLinkRemoval(SearchHistory.Entries
            .Select(entry => entry.Id).ToHashSet(StringComparer.Ordinal));
    }

    public event Action? NotesChanged;
    public event Action? BookmarksChanged;

    public void SetNotes(string value)
    {
        // An unchanged value raises no NotesChanged.
        if (this.Notes == value) return;
        this.Notes = value;
        this.NotesChanged?.Invoke();
    }

    public void NotifyBookmarksChanged() => this.BookmarksChanged?.Invoke();

    private bool IsReferencedByCustomization(string id)
        => Settings.Current.Customization?.Shortcuts.Any(s => s.AssetId == id) == true;
}
