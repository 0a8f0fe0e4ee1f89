/*
 * Builds and publishes the application's Windows taskbar Jump List: up to four website categories
 * drawn from the taskbar store, then four fixed tasks, all launched through the application
 * executable with launch arguments. Changes in the taskbar store or settings, and taskbar
 * re-creation, restart a 500 ms dispatcher timer, so a burst of changes yields one publication.
 * Each publication resets the error and rejection state, hands the item list to the native
 * publisher, hides URLs the user removed from the menu, and logs a diagnostic line. It then
 * notifies StatusChanged and every browser window. At startup, default-profile shortcuts are
 * stamped with the base identity so pins match the running process.
 */
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Shell;
using System.Windows.Threading;
using System.IO;
using Lorrolix.WindowsIntegration;

namespace Lorrolix.Shell;

internal sealed class TaskbarJumpList : IDisposable
{
    public static readonly string AppId = AppEdition.TaskbarAppId;

    private readonly App application;
    private readonly TaskbarStore destinations;
    private readonly SettingsStore settings;
    private readonly DispatcherTimer refresh;
    private bool disposed;
    private bool taskbarRefreshRequested;
    private int rejectedCount;
    private readonly List<JumpTask> items = [];
    private readonly string executable = Path.Combine(AppContext.BaseDirectory, "Lorrolix.exe");
    private readonly Dictionary<JumpItemRejectionReason, int> rejectedReasons = new();
    private string? lastPublicationDiagnostic;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern int GetCurrentProcessExplicitAppUserModelID(out nint appId);

    /// <summary>
    /// Profile instances get their own identity, the base id plus ".Profile." plus the profile id,
    /// so each profile has a separate taskbar group and Jump List.
    /// </summary>
    internal static string CurrentAppId => ProfilePaths.IsDefault
        ? AppId
        : AppId + ".Profile." + ProfilePaths.CurrentId;

    /// <summary>
    /// Reset to null at the start of each publication, so it only describes the most recent one.
    /// </summary>
    public string? LastError { get; private set; }
    public event Action? StatusChanged;

    public TaskbarJumpList(App application, BrowserServices services)
        : this(application, services.Taskbar, services.Settings) { }

    internal TaskbarJumpList(App application, TaskbarStore destinations, SettingsStore settings)
    {
        this.application = application;
        this.destinations = destinations;
        this.settings = settings;
        // Background priority lets the publication run after pending input and rendering work on
        // the application dispatcher.
        refresh = new DispatcherTimer(DispatcherPriority.Background, application.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        refresh.Tick += RefreshTick;
        destinations.Changed += ScheduleRefresh;
        settings.Changed += ScheduleRefresh;
    }

    /// <summary>
    /// Failures are only logged, so the process keeps running under whatever identity Windows
    /// assigns by default.
    /// </summary>
    public static void SetAppIdentity()
    {
        try
        {
            // ThrowExceptionForHR turns a failing HRESULT into an exception, and the catch below
            // handles the COMException case.
            Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(CurrentAppId));
        }
        catch (COMException ex)
        {
            CrashLog.Write("Taskbar application identity unavailable", ex);
        }
    }

    public void Start()
    {
        // The identity is resolved from the process at every publication. Registration is the
        // moment where the Windows shortcut also receives that same identity and becomes eligible
        // for the taskbar pinned/recent category state.
        RefreshOwnedShortcuts();
        Publish("startup");
    }

    /// <summary>
    /// Explorer deliberately recreates the taskbar after its own restart. The broadcast can
    /// arrive on a non-dispatcher thread and is coalesced onto the normal publication timer.
    /// </summary>
    internal void RefreshAfterTaskbarCreated()
    {
        if (disposed || application.Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // The flag only selects the trigger name that RefreshTick logs; the publication itself is
        // the same as for a data change.
        taskbarRefreshRequested = true;
        ScheduleRefresh();
    }

    private void ScheduleRefresh()
    {
        if (!disposed)
        {
            // Stopping before starting restarts the interval, so changes at 0, 300 and 600 ms
            // produce one tick at about 1100 ms.
            refresh.Stop();
            refresh.Start();
        }
    }

    private void RefreshTick(object? sender, EventArgs e)
    {
        // Stopping makes the timer one-shot; it only runs again when ScheduleRefresh is called.
        refresh.Stop();
        string trigger = taskbarRefreshRequested ? "taskbar-created" : "data-change";
        taskbarRefreshRequested = false;
        Publish(trigger);
    }

    private void Publish(string reason)
    {
        if (disposed || application.Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // All per-publication state is cleared here, because the fields are reused across
        // publications.
        LastError = null;
        rejectedCount = 0;
        rejectedReasons.Clear();
        items.Clear();
        // Shared by Favourites, Most visited and Recently visited, so a URL appears only in the
        // first of these categories that lists it.
        var urls = new HashSet<string>(StringComparer.Ordinal);

        // Hidden URLs are filtered out of favourites here. RememberRemoved adds to that hidden set
        // after the user removes an entry from the menu.
        AddCategory("Favourites",
            [.. destinations.Favourites
                .Where(entry => !destinations.IsHidden(entry.Url))
                .Select(entry => new TaskbarDestination(entry.Id, entry.Url, entry.Title))],
            maximum: 8, urls);
        if (settings.Current.ShowTaskbarHistory)
        {
            AddCategory("Most visited", destinations.MostVisited(), maximum: 4, urls);
            // Recently closed uses its own set, built from every favourite including hidden ones.
            // It therefore skips favourite URLs but may repeat one already shown under Most
            // visited. Its own entries are not added to the shared set, so Recently visited can
            // show them again.
            var favouriteUrls = destinations.Favourites.Select(entry => entry.Url).ToHashSet(StringComparer.Ordinal);
            AddCategory("Recently closed", destinations.RecentlyClosed(), maximum: 3, favouriteUrls);
            AddCategory("Recently visited", destinations.RecentlyVisited(), maximum: 3, urls);
        }

        items.Add(CreateTask("New window", "Open a new Lorrolix window", "--lorrolix-task=new-window"));
        items.Add(CreateTask("New private window", "Open a temporary private browsing window",
            "--lorrolix-task=new-private-window"));
        items.Add(CreateTask("New tab", "Open a start tab in a normal Lorrolix window",
            "--lorrolix-task=new-tab"));
        items.Add(CreateTask("Taskbar / Favourites settings", "Manage websites shown in this menu",
            "--lorrolix-task=settings"));
        // Counts category entries plus the four tasks, so an empty history still requests 4 items.
        int requestedCount = items.Count;
        bool applyReturned = false;
        int acceptedCount = 0;
        int acceptedTaskOnlyCount = 0;
        uint visibleSlots = 0;

        try
        {
            JumpListPublication publication = NativeJumpListPublisher.Publish(CurrentAppId, executable, items);
            acceptedCount = publication.Accepted.Length;
            // Only the fixed tasks have no CustomCategory, so this counts how many of them Windows
            // kept.
            acceptedTaskOnlyCount = publication.Accepted.Count(task => string.IsNullOrEmpty(task.CustomCategory));
            visibleSlots = publication.VisibleSlots;
            // Entries removed by the user and entries Windows refused are counted separately.
            rejectedCount = publication.Removed.Length + publication.Rejected.Length;
            if (publication.Removed.Length > 0)
            {
                rejectedReasons[JumpItemRejectionReason.RemovedByUser] = publication.Removed.Length;
            }

            if (publication.Rejected.Length > 0)
            {
                rejectedReasons[JumpItemRejectionReason.InvalidItem] = publication.Rejected.Length;
            }

            // Runs before the error check below. A storage failure it records in LastError is kept
            // by the ??= that follows.
            RememberRemoved(publication.RemovedArguments);

            if (publication.Errors.Length > 0)
            {
                // ??= keeps an earlier error message. The log line below always records the
                // distinct native errors.
                LastError ??= "Windows rejected some menu entries. " +
                              string.Join("; ", publication.Errors.Distinct());
                CrashLog.Write("Taskbar category publication incomplete", detail: string.Join("; ", publication.Errors.Distinct()));
            }

            applyReturned = true;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException)
        {
            // Overwrites any earlier message, because the whole update failed.
            LastError = "Windows could not update Lorrolix's taskbar menu. Check Windows Jump List/privacy settings.";
            CrashLog.Write("Taskbar Jump List update unavailable", ex);
        }

        string runtimeIdentity = ReadRuntimeAppIdentity();
        // A mismatch is reported only when nothing more specific went wrong.
        if (runtimeIdentity != CurrentAppId && LastError is null)
        {
            LastError = "Windows attached the taskbar menu to a different application identity. Restart Lorrolix and check the diagnostic log.";
        }

        // Ordering by reason key keeps the string stable between publications, so the comparison
        // with the previous diagnostic is not affected by dictionary order.
        string reasons = rejectedReasons.Count == 0
            ? "none"
            : string.Join(",", rejectedReasons.OrderBy(entry => entry.Key).Select(entry => entry.Key + ":" + entry.Value));
        string diagnostic = $"listAppID={CurrentAppId}; runtimeAppID={runtimeIdentity}; requested={requestedCount}; " +
                            $"accepted={acceptedCount}; tasksAccepted={acceptedTaskOnlyCount}; visibleSlots={visibleSlots}; rejected={rejectedCount}; " +
                            $"reasons={reasons}; applyReturned={applyReturned}";
        // A data-change publication identical to the previous one is not logged again. Startup,
        // taskbar-created and shutdown triggers are always logged.
        if (diagnostic != lastPublicationDiagnostic || reason != "data-change")
        {
            CrashLog.Write("Taskbar Jump List publication", detail:
                $"trigger={reason}; {diagnostic}");
        }

        lastPublicationDiagnostic = diagnostic;

        StatusChanged?.Invoke();

        // Windows refresh after StatusChanged, so every open window reflects the new LastError and
        // counts.
        foreach (MainWindow window in application.BrowserWindows)
        {
            window.RefreshTaskbarStatus();
        }
    }

    private void AddCategory(string category, IEnumerable<TaskbarDestination> entries, int maximum, HashSet<string> urls)
    {
        int added = 0;
        foreach (TaskbarDestination entry in entries)
        {
            // The maximum counts added entries only. With maximum 3 and entries A, A, B, C, D, the
            // result is A, B, C.
            if (added >= maximum)
            {
                break;
            }

            // Duplicates are skipped so one URL occupies a single entry.
            if (!urls.Add(entry.Url))
            {
                continue;
            }

            // The entry's title is shown and its URL becomes the tooltip. The launch argument
            // carries the destination id, not the URL.
            JumpTask task = CreateTask(entry.Title, entry.Url, "--lorrolix-open=" + entry.Id);
            task.CustomCategory = category;
            items.Add(task);
            added++;
        }
    }

    private JumpTask CreateTask(string title, string description, string arguments) => new()
    {
        Title = title,
        Description = description,
        Arguments = ProfilePaths.WithLaunchArgument(arguments),
        ApplicationPath = executable,
        WorkingDirectory = AppContext.BaseDirectory,
        IconResourcePath = executable,
        IconResourceIndex = 0
    };

    private void RememberRemoved(IEnumerable<string> arguments)
    {
        // Each removed argument string is split on spaces and parsed. Only open-destination
        // requests for this profile are kept, and their ids are resolved to URLs. OfType drops ids
        // that resolve to null.
        string[] urls = [.. arguments
            .Select(argument => BrowserLaunchRequest.Parse(argument.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            .Where(request => request.Action == BrowserLaunchAction.OpenDestination &&
                              request.IsValidProfile &&
                              ProfilePaths.Matches(request.ProfileId))
            .Select(request => destinations.Resolve(request.DestinationId))
            .OfType<string>()];
        // An empty list skips the store write entirely.
        if (urls.Length == 0)
        {
            return;
        }

        try
        {
            destinations.HideUrls(urls);
        }
        catch (Exception ex) when (TaskbarStore.IsStorageFailure(ex))
        {
            LastError = "Taskbar removals could not be saved. " + ex.Message;
        }
    }

    /// <summary>
    /// Existing shortcuts must gain identity before the taskbar can treat them as Lorrolix's pin.
    /// </summary>
    private void RefreshOwnedShortcuts()
    {
        if (!ProfilePaths.IsDefault)
        {
            // A profile instance never mutates the shared pinned/start shortcut.
            return;
        }

        // The desktop shortcut and the Start menu shortcut inside a folder named after the
        // application.
        List<string> shortcuts =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppEdition.DisplayName + ".lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppEdition.DisplayName,
                         AppEdition.DisplayName + ".lnk")
        ];

        string taskbarDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");

        try
        {
            if (Directory.Exists(taskbarDirectory))
            {
                // Pinned taskbar shortcuts may carry suffixes, so any file starting with the
                // display name is matched.
                shortcuts.AddRange(Directory.EnumerateFiles(taskbarDirectory, AppEdition.DisplayName + "*.lnk", SearchOption.TopDirectoryOnly));
            }

            // Each shortcut has its own try, so one failing file does not stop the rest. The outer
            // catch covers the directory enumeration.
            foreach (string shortcut in shortcuts.Where(File.Exists))
            {
                try
                {
                    // Never rewrite a named profile's shortcut into the default identity.
                    if (!IsNamedProfileShortcut(shortcut))
                    {
                        // Default-profile shortcuts get the base AppId, which CurrentAppId equals
                        // in the default profile.
                        ShortcutIdentity.SetAppId(shortcut, executable, AppId);
                    }
                }
                catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException)
                {
                    CrashLog.Write("Existing Lorrolix shortcut identity could not be refreshed", ex);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashLog.Write("Lorrolix taskbar shortcut inspection unavailable", ex);
        }
    }

    private bool IsNamedProfileShortcut(string shortcut)
    {
        // A COM object created from this fixed CLSID loads the file through IPersistFile.
        // Exceptions from Load propagate to the caller's per-shortcut catch.
        object link = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"), true)!)!;
        try
        {
            ((IPersistFile)link).Load(shortcut, 0);
            // A shortcut counts as a named profile's only when its task arguments contain an
            // argument starting with --lorrolix-profile.
            return ShortcutIdentity.TryReadTaskArguments(link, executable, out string arguments) &&
                   arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                       .Any(argument => argument.StartsWith("--lorrolix-profile", StringComparison.Ordinal));
        }
        finally
        {
            // Released in finally, so the COM object is freed even when loading or reading the
            // arguments fails.
            if (Marshal.IsComObject(link))
            {
                Marshal.FinalReleaseComObject(link);
            }
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        refresh.Stop();
        // Publishes once more before setting disposed, because Publish returns immediately once
        // disposed is true.
        Publish("shutdown");
        disposed = true;
        // Unsubscribing keeps the stores from holding this instance and calling ScheduleRefresh
        // after disposal.
        destinations.Changed -= ScheduleRefresh;
        settings.Changed -= ScheduleRefresh;
        refresh.Tick -= RefreshTick;
    }

    private static string ReadRuntimeAppIdentity()
    {
        int result = GetCurrentProcessExplicitAppUserModelID(out nint value);
        try
        {
            // A failing HRESULT is shown as eight hex digits. A success with a null pointer reads
            // as "unset".
            return result < 0 ? $"unavailable(0x{result:X8})" : Marshal.PtrToStringUni(value) ?? "unset";
        }
        finally
        {
            if (value != IntPtr.Zero)
            {
                // The shell allocates the returned string with the COM task allocator, so it must
                // be freed here whenever a pointer came back.
                Marshal.FreeCoTaskMem(value);
            }
        }
    }
}
