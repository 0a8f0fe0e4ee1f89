/*
 * Stores the browser's named profiles in one JSON catalog, decides which profile a launch opens,
 * and asks for a profile's PIN. ProfileCatalog reads the catalog through Repair. Every change goes
 * through Update, which holds a lock file while it reads, edits and replaces the catalog. The
 * unstored Default profile, with a null Id, is put first in every list it returns. ProfileGate
 * uses that catalog and the per-profile owner mutexes to add a --lorrolix-profile argument to a
 * launch that names no profile, and it shows PinWindow with application shutdown held off.
 * PinWindow either checks a typed PIN against a key or collects a new PIN typed twice.
 */
using System.IO;
using System.Windows.Automation;

namespace Lorrolix.Shell;

/// <summary>
/// A browsing profile. The Guid names the profile; the display name may
/// change at any time without changing the Guid.
/// </summary>
internal sealed record BrowserProfile(string? Id, string Name);

/// <summary>
/// The named profiles, kept in one small file in the shared data folder. The
/// Default profile is not stored.
/// </summary>
internal static class ProfileCatalog
{
    /// <summary>
    /// The cap counts stored profiles only, so with Default there can be 33 launchable entries.
    /// </summary>
    private const int MaximumProfiles = 32;
    private static string CatalogPath =>
        Path.Combine(ProfilePaths.LorrolixDirectory, "profiles.json");

    /// <summary>
    /// The launchable profiles, Default first.
    /// </summary>
    internal static IReadOnlyList<BrowserProfile> Read()
    {
        // The catalog path is checked for links before the file is read.
        ProfilePaths.AssertNoLinks(CatalogPath);
        if (!File.Exists(CatalogPath))
        {
            return [new BrowserProfile(null, "Default")];
        }
        // Files over 64 KiB are refused before any text is read or parsed.
        if (new FileInfo(CatalogPath).Length > 65536)
        {
            throw new InvalidDataException("The profile catalog is too large.");
        }
        // A file holding JSON null deserializes to null and is reported as unreadable, while
        // malformed JSON throws JsonException out of this method.
        var profiles = System.Text.Json.JsonSerializer
                           .Deserialize<List<BrowserProfile>>(File.ReadAllText(CatalogPath))
                       ?? throw new InvalidDataException("The profile catalog could not be read.");
        // Repair runs on every read, so invalid stored entries are dropped from what callers see;
        // the file itself is rewritten only by the next Update.
        var repaired = Repair(profiles);
        return [new BrowserProfile(null, "Default"), .. repaired];
    }

    /// <summary>
    /// Drops entries without a valid, unique id, and trims, shortens and
    /// de-duplicates the names that remain.
    /// </summary>
    internal static List<BrowserProfile> Repair(IEnumerable<BrowserProfile> stored)
    {
        var repaired = new List<BrowserProfile>();
        // Ids are compared after normalising to lowercase "N" form, so an uppercase copy of an
        // earlier id counts as a duplicate.
        HashSet<string> ids = new(StringComparer.Ordinal);
        // Seeded with "Default", so a stored profile named "default" in any capitals is renamed as
        // a duplicate, for example to "default (2)".
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase) { "Default" };
        var changed = false;
        foreach (var profile in stored)
        {
            // Entries past the 32nd are discarded, and the discard is logged.
            if (repaired.Count >= MaximumProfiles)
            {
                changed = true;
                break;
            }
            // An entry is dropped when it is null, has no id, has an id that is not 32 hex digits
            // without hyphens, has the all-zero Guid, or repeats an earlier id.
            if (profile?.Id == null ||
                !Guid.TryParseExact(profile.Id, "N", out var id) ||
                id == Guid.Empty ||
                !ids.Add(id.ToString("N")))
            {
                changed = true;
                continue;
            }
            var trimmed = profile.Name?.Trim();
            // A name that is empty after trimming, null, or holds a control character becomes
            // "Profile"; a longer name is cut to 40 characters and any trailing space left by the
            // cut is removed.
            var name = trimmed is { Length: > 0 } && !trimmed.Any(char.IsControl)
                ? trimmed.Length > 40 ? trimmed[..40].TrimEnd() : trimmed
                : "Profile";
            if (!names.Add(name))
            {
                // Suffixes are tried from 2 upward until a name not yet used is found. Each
                // attempt is added to the set, so later duplicates skip it.
                for (var suffix = 2; ; suffix++)
                {
                    var marker = $" ({suffix})";
                    // The base is shortened so the result stays within 40 characters: a duplicate
                    // 40-character name with marker " (2)" keeps its first 36 characters, trailing
                    // spaces trimmed, then " (2)".
                    var candidate = (name.Length + marker.Length > 40
                            ? name[..(40 - marker.Length)].TrimEnd()
                            : name) +
                        marker;
                    if (names.Add(candidate))
                    {
                        name = candidate;
                        break;
                    }
                }
            }
            // Also catches ids that parsed but were not already in lowercase "N" form, such as an
            // uppercase id.
            if (name != profile.Name || profile.Id != id.ToString("N"))
            {
                changed = true;
            }
            repaired.Add(new BrowserProfile(id.ToString("N"), name));
        }
        if (changed)
        {
            // Only a count goes to the log, not the names or ids.
            CrashLog.Write("Profile catalog repaired", null, $"{repaired.Count} profiles kept");
        }
        return repaired;
    }

    /// <summary>
    /// Adds School and Personal unless a profile of that name (in any
    /// capitals) already exists.
    /// </summary>
    internal static IReadOnlyList<BrowserProfile> EnsureSchoolAndPersonal() =>
        Update(profiles =>
        {
            // The Any test in the loop sees the profiles already added by this loop as well as the
            // stored ones.
            foreach (var name in new[] { "School", "Personal" })
            {
                if (profiles.Any(profile => profile.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // When the cap is reached, the remaining name is skipped without an error, and the
                // list is still written back.
                if (profiles.Count >= MaximumProfiles)
                {
                    break;
                }
                profiles.Add(new BrowserProfile(Guid.NewGuid().ToString("N"), name));
            }
        });

    internal static IReadOnlyList<BrowserProfile> Create(string name) => Update(profiles =>
    {
        // The name is trimmed before validation, so "  Work  " is stored as "Work".
        name = name.Trim();
        if (!IsValidName(name))
        {
            throw new ArgumentException("Enter a profile name between 1 and 40 characters.");
        }
        if (profiles.Count >= MaximumProfiles)
        {
            throw new InvalidOperationException("Lorrolix supports up to 32 named profiles.");
        }
        // Any exception thrown here leaves Update before it writes, so the catalog file stays as
        // it was.
        if (name.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
            profiles.Any(profile => profile.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("A profile with that name already exists.");
        }
        profiles.Add(new BrowserProfile(Guid.NewGuid().ToString("N"), name));
    });

    internal static IReadOnlyList<BrowserProfile> Rename(string? id, string name) => Update(profiles =>
    {
        name = name.Trim();
        // The null id is the Default profile, which has no stored entry to rename.
        if (id is null)
        {
            throw new InvalidOperationException("The Default profile keeps its name.");
        }
        if (!IsValidName(name))
        {
            throw new ArgumentException("Enter a profile name between 1 and 40 characters.");
        }
        // Ids are compared exactly, so the caller must pass the stored lowercase form.
        var index = profiles.FindIndex(profile => profile.Id == id);
        if (index < 0)
        {
            throw new ArgumentException("This profile no longer exists.");
        }
        // The profile's own entry is excluded from the clash check, so a rename that only changes
        // capitals ("work" to "Work") is allowed.
        if (name.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
            profiles.Any(profile =>
                profile.Id != id && profile.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("A profile with that name already exists.");
        }
        // Only the label changes; the Guid stays.
        profiles[index] = profiles[index] with { Name = name };
        // ProfilePaths.Renamed runs inside the change, before the new catalog is written. If it
        // throws, the file is not rewritten.
        ProfilePaths.Renamed(id, name);
    });

    internal static IReadOnlyList<BrowserProfile> Remove(string? id) => Update(
        profiles =>
        {
            // Update has already taken out the Default entry, so Remove(null), like an unknown id,
            // matches nothing and throws.
            if (profiles.RemoveAll(profile => profile.Id == id) == 0)
            {
                throw new ArgumentException("This profile no longer exists.");
            }
        });

    /// <summary>
    /// Length counts UTF-16 characters, and the trim test rejects surrounding whitespace instead of
    /// removing it.
    /// </summary>
    private static bool IsValidName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= 40 && name == name.Trim() &&
        !name.Any(char.IsControl);

    /// <summary>Reads, changes and writes the file as one step, cross-process.</summary>
    private static IReadOnlyList<BrowserProfile> Update(Action<List<BrowserProfile>> change)
    {
        // Both the catalog and its lock file are checked for links before the lock is opened.
        ProfilePaths.AssertNoLinks(CatalogPath);
        ProfilePaths.AssertNoLinks(CatalogPath + ".lock");
        Directory.CreateDirectory(ProfilePaths.LorrolixDirectory);
        var waiting = System.Diagnostics.Stopwatch.StartNew();
        FileStream gate;
        while (true)
        {
            try
            {
                // Opening the lock file with FileShare.None keeps other processes from opening it,
                // and so from entering this section, until the stream is disposed.
                gate = new FileStream(
                    CatalogPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None);
                break;
            }
            catch (IOException) when (waiting.Elapsed < TimeSpan.FromSeconds(3))
            {
                // The open is retried every 40 ms. After 3 seconds the exception filter no longer
                // matches, and the IOException reaches the caller.
                Thread.Sleep(40);
            }
        }
        using (gate)
        {
            // The catalog is read again while the lock is held, so changes from another process
            // are not lost. Default is removed here because it is never stored.
            var profiles = Read().Where(profile => profile.Id != null).ToList();
            change(profiles);
            // A unique temporary file next to the catalog is created with CreateNew, so a name
            // clash fails instead of overwriting.
            var stored = CatalogPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var destination = new FileStream(
                           stored, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    System.Text.Json.JsonSerializer.Serialize(destination, profiles);
                    // Flush(true) writes the data through to disk before the move, so the replaced
                    // catalog is never left half written.
                    destination.Flush(true);
                }
                // The catalog is replaced by a single move. Readers see either the old file or the
                // new one.
                File.Move(stored, CatalogPath, overwrite: true);
            }
            finally
            {
                // The temporary file is still present only when writing or moving failed; it is
                // removed then.
                if (File.Exists(stored))
                {
                    File.Delete(stored);
                }
            }
            // The returned list is the one just written, with Default put back first. It is not
            // passed through Repair again.
            return [new BrowserProfile(null, "Default"), .. profiles];
        }
    }

    /// <summary>Opens the browser as another profile; it and this one stay independent.</summary>
    internal static void Launch(BrowserProfile profile, bool activateExisting = false, bool privateWindow = false)
    {
        // Only named profiles are checked against a fresh read; Default (null Id) can always be
        // launched.
        if (profile.Id is not null && Read().All(entry => entry.Id != profile.Id))
        {
            throw new InvalidOperationException("This profile is no longer registered.");
        }
        // Falls back to Lorrolix.exe in the base directory when the process path is unknown.
        var exe = Environment.ProcessPath ??
            Path.Combine(AppContext.BaseDirectory, "Lorrolix.exe");
        var startInfo = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        // The new process is told its profile by id, with "default" standing for the null Id.
        startInfo.ArgumentList.Add("--lorrolix-profile=" + (profile.Id ?? "default"));
        // When both flags are set, activateExisting wins and no private-window task is passed.
        if (activateExisting)
        {
            startInfo.ArgumentList.Add("--lorrolix-task=activate-profile");
        }
        else if (privateWindow)
        {
            startInfo.ArgumentList.Add("--lorrolix-task=new-private-window");
        }
        // Disposing the Process object releases only this process's handle; the started browser
        // keeps running.
        using var started = System.Diagnostics.Process.Start(startInfo) ??
            throw new InvalidOperationException("Lorrolix could not open this profile.");
    }
}

/// <summary>
/// Which profile this launch opens, and whether it was chosen for the user.
/// </summary>
internal static class ProfileGate
{
    /// <summary>
    /// Set only by Resolve, and only when it adds a --lorrolix-profile argument.
    /// </summary>
    internal static bool ChoseForUser { get; private set; }

    /// <summary>
    /// True while a copy holds the profile's owner mutex.
    /// </summary>
    internal static bool IsRunning(string? id)
    {
        // The mutex name joins AppEdition.Id and the profile id, so each profile of each edition
        // has its own name. The Local\ prefix limits the lookup to the current session.
        if (!System.Threading.Mutex.TryOpenExisting(
                @"Local\" + AppEdition.Id + ".ProfileOwner." + (id ?? "default"), out var mutex))
        {
            return false;
        }
        // The handle is only a presence check and is released at once; holding it is not needed
        // for the answer.
        mutex.Dispose();
        return true;
    }

    /// <summary>
    /// Decides the profile of a launch that names none: "default" keeps the
    /// arguments, "ask" opens a running profile or else shows the picker, and
    /// any other setting opens that profile while it still exists. Returns
    /// null when the picker was cancelled.
    /// </summary>
    internal static string[]? Resolve(string[] arguments, System.Windows.Application application)
    {
        // A launch that already names a profile, or carries a notice, passes through untouched and
        // never reads the catalog.
        if (arguments.Any(argument =>
                argument.StartsWith("--lorrolix-profile", StringComparison.Ordinal) ||
                argument.StartsWith("--lorrolix-notice", StringComparison.Ordinal)))
        {
            return arguments;
        }
        var startup = ProfileRules.Startup;
        if (startup == "default")
        {
            return arguments;
        }
        IReadOnlyList<BrowserProfile> profiles;
        try
        {
            // Read puts Default first, so the ask branch below checks Default before any named
            // profile.
            profiles = ProfileCatalog.Read();
        }
        catch (Exception reason) when (
            reason is IOException or InvalidDataException or
                UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Starting as the main profile is right for every reason this can fail.
            return arguments;
        }
        string? chosen;
        if (startup == "ask")
        {
            // The first running profile wins. If that is Default, chosen is null and the launch
            // keeps its arguments with no profile added.
            var running = profiles.FirstOrDefault(profile => IsRunning(profile.Id));
            if (running is not null)
            {
                chosen = running.Id;
            }
            else
            {
                // The picker returns null both when it is closed without a pick and when it
                // reports no pick.
                var picked = Quietly(application, () =>
                {
                    var picker = new ProfilePickerWindow(profiles, null);
                    return picker.ShowDialog() != true ? null : picker.Picked;
                });
                if (picked is null)
                {
                    return null;
                }
                chosen = picked.Id;
            }
        }
        else if (profiles.Any(profile => profile.Id == startup))
        {
            chosen = startup;
        }
        else
        {
            return arguments;
        }
        // Picking Default in the picker also lands here, so Default is opened by leaving the
        // arguments alone.
        if (chosen is null)
        {
            return arguments;
        }
        ChoseForUser = true;
        return [.. arguments, "--lorrolix-profile=" + chosen];
    }

    /// <summary>
    /// Asks for the profile's PIN, unless it has none or a copy already holds
    /// the profile open.
    /// </summary>
    internal static bool Unlock(System.Windows.Application application)
    {
        var id = ProfilePaths.CurrentId;
        var key = ProfileRules.KeyFor(id);
        // The dialog is skipped when the profile has no PIN or when its owner mutex already
        // exists. False comes only from a PIN window that closed without a correct PIN.
        if (!ProfileRules.HasPin(key) || IsRunning(id))
        {
            return true;
        }
        return Quietly(application, () => PinWindow.Ask(
            null, ProfilePaths.CurrentDisplayName + " is locked",
            "Type the PIN for this profile to go in.", key));
    }

    /// <summary>
    /// Shows a window without its closing shutting the application down, and
    /// renders in software unless the GPU is asked for.
    /// </summary>
    private static T Quietly<T>(System.Windows.Application application, Func<T> run)
    {
        // The current shutdown mode is saved so that the finally block can put it back.
        var shutdown = application.ShutdownMode;
        // The comparison ignores case, so "GPU" also keeps hardware rendering. Any other value, or
        // no variable, switches rendering to software.
        if (!string.Equals(
                Environment.GetEnvironmentVariable("LORROLIX_WPF_RENDER"), "gpu",
                StringComparison.OrdinalIgnoreCase))
        {
            // This is process-wide and is not undone after the window closes.
            System.Windows.Media.RenderOptions.ProcessRenderMode =
                System.Windows.Interop.RenderMode.SoftwareOnly;
        }
        // With OnExplicitShutdown, closing what may be the only window does not end the
        // application.
        application.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        try
        {
            return run();
        }
        finally
        {
            // The saved mode is restored even when run throws.
            application.ShutdownMode = shutdown;
        }
    }
}

/// <summary>
/// PIN entry and first-time setting, above a small cave scene.
/// </summary>
internal sealed class PinWindow : LorrolixStyledWindow
{
    /// <summary>
    /// A PIN box that takes only digits: other text, the space key and paste
    /// are refused.
    /// </summary>
    private static System.Windows.Controls.PasswordBox Box()
    {
        var box = new System.Windows.Controls.PasswordBox
        {
            MaxLength = 8,
            FontSize = 26,
            Height = 52,
            Padding = new System.Windows.Thickness(14, 6, 14, 6),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = LorrolixStyledWindow.Ink,
            CaretBrush = LorrolixStyledWindow.Ink,
            BorderThickness = new System.Windows.Thickness(0),
        };
        // Input with any character other than 0 to 9 is refused as a whole, so a mixed input such
        // as "1a" enters nothing.
        box.PreviewTextInput += (_, e) =>
            e.Handled = !e.Text.All(char.IsAsciiDigit);
        // Space is blocked at key-down, apart from the text filter above.
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Space)
            {
                e.Handled = true;
            }
        };
        // All paste attempts are cancelled, including a paste of digits.
        System.Windows.DataObject.AddPastingHandler(
            box, (_, e) => e.CancelCommand());
        return box;
    }

    private readonly System.Windows.Controls.PasswordBox first = Box();
    private readonly System.Windows.Controls.PasswordBox second = Box();
    private readonly System.Windows.Controls.TextBlock notice = new()
    {
        Foreground = CaveStage.Ochre,
        FontSize = 13,
        TextWrapping = System.Windows.TextWrapping.Wrap,
        MinHeight = 20,
        Margin = new System.Windows.Thickness(0, 10, 0, 0),
    };
    /// <summary>
    /// Null means the window is setting a new PIN; otherwise the window checks the typed PIN
    /// against this key.
    /// </summary>
    private readonly string? key;
    /// <summary>
    /// Filled only when a new PIN has been accepted. Read by Choose after the dialog closes.
    /// </summary>
    private string chosen = "";
    /// <summary>
    /// Set after the first rejected PIN and never cleared, so the scene keeps the wind-up animation
    /// for the rest of the window's life.
    /// </summary>
    private bool wrong;

    /// <summary>
    /// The window is 500 high when setting a PIN, to fit the second box and its label, and 432 when
    /// asking.
    /// </summary>
    private PinWindow(
        System.Windows.Window? owner, string title, string text, string? key)
        : base(owner, "Lorrolix profiles", 430,
            key is null ? 500 : 432, "bhimbetka-hunt.jpg")
    {
        this.key = key;
        // Runs each time the scene is drawn. Without a wrong PIN the man stands for 8 of every 12
        // values of scene.Two and looks otherwise; for example, Two = 9 gives 9 % 12 = 9, so
        // Look(9 % 24 < 12), which is Look(true).
        var stage = new CaveStage(374, 128, 112, scene =>
        {
            scene.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(
                    "M0,112 C100,108 260,116 374,112 L374,128 L0,128 Z"),
                Fill = CaveStage.Dark,
            });
            scene.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(
                    "M0,92 C2,34 26,6 58,4 C92,6 116,36 120,92 Z"),
                Fill = Frozen("#E60A0807"),
                Stroke = CaveStage.StoneGrey,
                StrokeThickness = 4,
            }, 200, 20);
            for (var stone = 0; stone < 5; stone++)
            {
                scene.Add(CaveStage.Rock(stone + 3, 26 + stone % 2 * 8,
                        CaveStage.StoneGrey), 208 + stone * 20,
                    84 - stone % 2 * 8);
            }
            // After a wrong PIN the man winds up; otherwise he mostly stands
            // and now and then looks around.
            scene.Man(wrong
                ? (scene.Two % 4 < 2 ? CavePoses.Windup() : CavePoses.Stand(CaveTool.Club))
                : scene.Two % 12 < 8
                    ? CavePoses.Stand(CaveTool.Club)
                    : CavePoses.Look(scene.Two % 24 < 12), 140);
        }, "bhimbetka-hunt.jpg"){ ManScale = 0.6 };
        // The stage's background is moved onto this border, so it is drawn inside the 12-pixel
        // rounded corners.
        var photoBand = new System.Windows.Controls.Border
        {
            Width = 374, Height = 128, CornerRadius = new System.Windows.CornerRadius(12),
            Background = stage.Background, Child = stage,
        };
        stage.Background = null;
        var body = new System.Windows.Controls.StackPanel
        {
            Width = 374,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 4, 0, 20),
        };
        body.Children.Add(photoBand);
        body.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = title,
            FontFamily = LorrolixStyledWindow.Display,
            FontSize = 22,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = LorrolixStyledWindow.Ink,
            Margin = new System.Windows.Thickness(0, 14, 0, 4),
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
        });
        body.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = text,
            Foreground = LorrolixStyledWindow.Muted,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 14),
        });
        System.Windows.Automation.AutomationProperties.SetName(first, "PIN");
        body.Children.Add(LorrolixStyledWindow.Round(first));
        // The second box and its "Once more" label appear only when setting a PIN; in check mode,
        // second is never shown.
        if (key is null)
        {
            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Once more",
                Foreground = LorrolixStyledWindow.Muted,
                Margin = new System.Windows.Thickness(0, 10, 0, 6),
            });
            System.Windows.Automation.AutomationProperties.SetName(second, "PIN again");
            body.Children.Add(LorrolixStyledWindow.Round(second));
        }
        // An assertive live region asks screen readers to announce each new notice as soon as it
        // changes.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(
            notice,
            System.Windows.Automation.AutomationLiveSetting.Assertive);
        body.Children.Add(notice);
        var actions = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 10, 0, 0),
        };
        var cancel = LorrolixStyledWindow.Secondary("Cancel", Close);
        cancel.Margin = new System.Windows.Thickness(0, 0, 10, 0);
        actions.Children.Add(cancel);
        // IsDefault lets Enter in either box run Try.
        var accept = LorrolixStyledWindow.Primary(key is null ? "Set PIN" : "Open", Try);
        accept.IsDefault = true;
        actions.Children.Add(accept);
        body.Children.Add(actions);
        Show(body, true);
        Loaded += (_, _) => first.Focus();
        // Stops the scene's animation once the window is gone.
        Closed += (_, _) => stage.Moving = false;
    }

    private void Try()
    {
        if (key is null)
        {
            // Only the first box is checked for a valid PIN; the second only has to match it.
            if (!ProfileRules.IsValidPin(first.Password))
            {
                notice.Text = "A PIN is 4 to 8 digits.";
                first.Focus();
                return;
            }
            if (first.Password != second.Password)
            {
                notice.Text = "The two PINs are not the same.";
                // Only the confirmation box is cleared on a mismatch, and the first entry is kept.
                second.Clear();
                second.Focus();
                return;
            }
            // Setting DialogResult closes the window, and ShowDialog then returns true.
            chosen = first.Password;
            DialogResult = true;
            return;
        }
        // An empty PIN is ignored without a message.
        if (first.Password.Length == 0)
        {
            return;
        }
        string? help;
        try
        {
            // Check returns null when the PIN is right and a message to show otherwise. File and
            // data errors are shown the same way, by their message.
            help = ProfileRules.Check(key, first.Password);
        }
        catch (Exception reason) when (reason is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            help = reason.Message;
        }
        if (help is null)
        {
            DialogResult = true;
            return;
        }
        notice.Text = help;
        // The box is cleared so the next attempt starts from nothing.
        wrong = true;
        first.Clear();
        first.Focus();
    }

    /// <summary>
    /// True when the open may go ahead: either there is no PIN, or it was
    /// typed right.
    /// </summary>
    internal static bool Ask(
        System.Windows.Window? owner, string title, string text, string key) =>
        !ProfileRules.HasPin(key) ||
        new PinWindow(owner, title, text, key).ShowDialog() == true;

    /// <summary>The PIN to set, or null when setting was cancelled.</summary>
    internal static string? Choose(
        System.Windows.Window? owner, string title, string text)
    {
        // The window stays in set mode (null key) until it closes; chosen is read only after
        // ShowDialog returns true.
        var window = new PinWindow(owner, title, text, null);
        return window.ShowDialog() != true ? null : window.chosen;
    }
}
