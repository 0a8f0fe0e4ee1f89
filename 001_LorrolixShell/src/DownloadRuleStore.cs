namespace Lorrolix.Shell;

using System.IO;
using System.Runtime.InteropServices;

// Auto-send belongs to one initiating website only. Unknown and private
// downloads keep the native Save dialog; Lorrolix never changes browsing state.
internal sealed class DownloadRuleStore
{
    // This MSIX-safe Windows API exposes the exact Downloads known folder
    // without depending on Launcher broker paths.
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);

    private readonly object gate = new();
    private readonly BoundedProfileStore<DownloadRule> store = new("download-rules.json", 100, 1_048_576, Valid);

    // Initiator is captured at request time and matched by URL or original URL
    // when the downloader reports an item.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(int Browser, string Url), (string Origin, DateTime Seen)> origins = new();

    internal int Generation => store.Generation;
    internal DownloadRule[] List() => store.Read();

    // Save an entire ordered table atomically. Its generation snapshot rejects
    // rules saved by another window or profile instance since it was opened.
    internal void Replace(DownloadRule[] rules, int generation)
    {
        // The lock only orders Replace calls within this instance. Writes from other instances are
        // left to the generation check in the store.
        lock (gate)
        {
            // Duplicate IDs are refused before anything is written, so a failed save leaves the
            // stored table unchanged.
            if (rules.Select(r => r.Id).Distinct().Count() != rules.Length) { throw new InvalidOperationException("Duplicate rule IDs."); }
            store.Write(rules, generation);
        }
    }

    // Only an ordinary main-frame website (HTTP/HTTPS) may open an automatic
    // rule. Chromium's downloader does not offer such a request the (CEF 147)
    // before-download callback, so leave internal/about/file/custom origins
    // without a capture: matching them as none would open the moment check up
    // and fail closed. Private windows still never auto-send.
    internal void ObserveInitiator(int browser, string url, string initiator)
    {
        // URLs longer than 8192 characters, and initiators without a usable origin, are never
        // captured. Such downloads later find no initiator.
        var origin = url.Length > 8192 ? null : SitePermissionStore.Origin(initiator);
        if (origin is null) { return; }
        // Past 256 entries the whole map is emptied rather than trimmed. Pending captures are
        // lost, and TakeInitiator then returns null for them.
        if (origins.Count > 256) { foreach (var key in origins.Keys) { origins.TryRemove(key, out _); } }
        origins[(browser, url)] = (origin, DateTime.UtcNow);
    }

    // Remove a URL correlation as soon as Chromium reports the item, trying the
    // final URL first and then the original one. Stale captures are ignored.
    internal string? TakeInitiator(int browser, string url, string original)
    {
        // A hit on the final URL stops the search. The age check runs only after removal, so a
        // capture older than 30 seconds is still consumed and yields null.
        return (origins.TryRemove((browser, url), out var value) || origins.TryRemove((browser, original), out value)) &&
            DateTime.UtcNow - value.Seen < TimeSpan.FromSeconds(30)
            ? value.Origin : null;
    }

    // Validation protects profile-wide rule storage too, not only the dialog.
    // Only a fully qualified folder and precisely supported tokens are valid.
    private static bool Valid(DownloadRule r) =>
        Guid.TryParseExact(r.Id, "N", out _) &&
        SitePermissionStore.Origin(r.Origin) == r.Origin &&
        r.Extension.Length is > 1 and <= 20 && System.Text.RegularExpressions.Regex.IsMatch(r.Extension, @"^\.[a-zA-Z0-9]+$") && r.MimeType.Length <= 100 &&
        Path.IsPathFullyQualified(r.Folder) && r.Folder.Length <= 240 && ValidTemplate(r.Template);

    // The advanced template grammar is intentionally narrow: exactly four known
    // expansion tokens, both braces only in the expanded names, and no raw file
    // name separators/controls. The generated name must then pass destination
    // validation, so profile-controlled context cannot escape the chosen folder.
    internal static bool ValidTemplate(string template) =>
        template.Length is > 0 and <= 160 &&
        !System.Text.RegularExpressions.Regex.Replace(template, @"\{(name|ext|date|profile)\}", string.Empty).Contains('{') &&
        !System.Text.RegularExpressions.Regex.Replace(template, @"\{(name|ext|date|profile)\}", string.Empty).Contains('}') &&
        template.IndexOfAny([.. Path.GetInvalidFileNameChars()
            .Where(c => c is not ('{' or '}'))]) < 0;

    // Mirrors normal Chromium save-dialog validation/collision rules so rules
    // behave like the local development shell rather than inventing new paths.
    internal static string PreviewDestination(DownloadRule rule, DownloadCandidate candidate)
    {
        // Every preview re-validates its rule, so an invalid rule can never produce a path.
        if (!Valid(rule)) { throw new InvalidOperationException("Use an exact HTTPS/HTTP origin, an extension and only {name}, {ext}, {date}, {profile} tokens."); }
        var suggestedName = Path.GetFileName(candidate.SuggestedName);
        var extension = Path.GetExtension(suggestedName);
        // A suggested name without an extension gives an empty string. That never equals a rule
        // extension, since those need at least two characters.
        if (!string.Equals(extension, rule.Extension, StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException("The sample extension does not match this rule."); }
        var baseName = Path.GetFileNameWithoutExtension(suggestedName);
        // {date} is the local date in year-month-day form. {profile} comes from the candidate as
        // is, so its characters are cleaned on the next line.
        var generated = rule.Template.Replace("{name}", baseName).Replace("{ext}", extension)
            .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd")).Replace("{profile}", candidate.Profile);
        // Expanded tokens can bring separators or control characters back in. Each becomes '_',
        // and then leading and trailing spaces and dots are dropped.
        generated = new string(generated.Select(c => char.IsControl(c) || Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim([' ', '.']);
        // Cutting at 140 can remove the extension. The next line appends it again, so a name can
        // reach 140 plus the extension length, for example 144 with ".pdf".
        if (generated.Length > 140) { generated = generated[..140].TrimEnd([' ', '.']); }
        if (!generated.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) { generated += extension; }
        // The stem ends at the first dot, so "con.tar.pdf" is checked as "con" and becomes
        // "download-con.tar.pdf".
        var stem = generated.Split('.')[0];
        if (generated.Length == 0 || System.Text.RegularExpressions.Regex.IsMatch(stem,
            "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { generated = "download-" + generated; }
        var folder = Path.GetFullPath(rule.Folder);
        var fullPath = Path.GetFullPath(Path.Combine(folder, generated));
        // The parent must equal the folder itself, so a subfolder is refused as well as an escape.
        if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(fullPath)!), Path.TrimEndingDirectorySeparator(folder),
            StringComparison.OrdinalIgnoreCase)) { throw new IOException("The destination escaped its selected folder."); }
        return fullPath;
    }

    // Enabled, exact same origin, same extension and an optional exact MIME.
    // First match is deliberate so ties and tests remain predictable.
    internal static DownloadRule? FirstMatch(IEnumerable<DownloadRule> rules, DownloadCandidate candidate)
    {
        return candidate.IsPrivate || candidate.InitiatingOrigin is null ? null : rules.FirstOrDefault(r => r.Enabled && r.Origin == candidate.InitiatingOrigin &&
            string.Equals(r.Extension, Path.GetExtension(candidate.SuggestedName), StringComparison.OrdinalIgnoreCase) &&
            (r.MimeType.Length == 0 || string.Equals(r.MimeType, candidate.MimeType, StringComparison.OrdinalIgnoreCase)));
    }

    // Same normalization and conflict rules as download routing, but nothing is
    // staged, opened, or created. This is the safe, repeatable "test".
    internal static DownloadRuleDryRun DryRun(IReadOnlyList<DownloadRule> rules, DownloadCandidate candidate)
    {
        if (candidate.IsPrivate) { return new(null, null, null, "Private downloads always use the Save dialog."); }
        if (candidate.InitiatingOrigin is null) { return new(null, null, null, "Unknown initiating website: the Save dialog would open. Enter an exact origin such as https://school.example."); }
        var rule = FirstMatch(rules, candidate);
        if (rule is null) { return new(null, null, null, "No enabled rule matches this website, extension and type: the Save dialog would open."); }

        // Position is 1-based to match the rule numbers shown in messages.
        var position = rules.ToList().IndexOf(rule) + 1;
        string preview;
        try { preview = PreviewDestination(rule, candidate); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        { return new(position, rule, null, $"Rule {position} ({rule.Origin}) matches first but cannot route: {ex.Message}"); }
        // A missing folder does not stop the preview. It only adds a note that routing would fall
        // back.
        var folder = Directory.Exists(rule.Folder) ? string.Empty : " Its folder is unavailable right now, so the Save dialog would open.";
        var mime = rule.MimeType.Length == 0 ? string.Empty : " Websites may report a different type, so a type match is not guaranteed.";
        return new(position, rule, preview, $"Rule {position} ({rule.Origin}) matches first: {preview}. An existing file is kept and a number is added instead.{folder}{mime}");
    }

    // Every error, missing folder, escape or name collision returns a Save
    // dialog destination. The browser never hangs and never guesses sites.
    internal DownloadRoutingResult Resolve(DownloadCandidate candidate)
    {
        if (candidate.IsPrivate || candidate.InitiatingOrigin is null) { return new(null, "Choose location: private download or initiating origin unavailable."); }
        try
        {
            var rule = FirstMatch(List(), candidate);
            if (rule is null) { return new(null, "Choose location: no matching download rule."); }
            // The preview is built before the folder check, so an invalid rule reports its own
            // error rather than a missing folder.
            var preview = PreviewDestination(rule, candidate);
            if (!Directory.Exists(rule.Folder)) { return new(null, "Choose location: rule folder is unavailable."); }

            // AssertFolder throws IOException for linked folders, and the outer catch turns that
            // into a Save dialog result.
            AssertFolder(rule.Folder);
            // Tries "name.pdf", then "name (1).pdf" up to "name (999).pdf", which is 1000 names in
            // all.
            for (var collision = 0; collision < 1000; collision++)
            {
                var path = collision == 0 ? preview :
                    Path.Combine(rule.Folder, Path.GetFileNameWithoutExtension(preview) + " (" + collision + ")" + Path.GetExtension(preview));
                try
                {
                    // CreateNew fails if the file exists, so the empty file created here reserves
                    // the name atomically against another download.
                    using var _ = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    return new(path, "Routed using download rule: " + rule.Origin +
                        (collision == 0 ? string.Empty : "; existing file kept, renamed to " + Path.GetFileName(path)));
                }
                catch (IOException) when (File.Exists(path)) { }
            }
            return new(null, "Choose location: could not reserve a unique filename.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or InvalidOperationException)
        { return new(null, "Choose location: rule unavailable (" + ex.Message + ")."); }
    }

    // No rule means Chromium's own save dialog navigates from this same direct
    // folder to its ordinary spelling collision name. It never leaves Downloads.
    internal static string? DefaultDestination(string suggestedName)
    {
        try
        {
            var folder = DownloadsFolder();
            if (folder is null || !Directory.Exists(folder)) { return null; }
            var name = Path.GetFileName(suggestedName ?? string.Empty);
            foreach (var invalid in Path.GetInvalidFileNameChars()) { name = name.Replace(invalid, '_'); }
            // Trailing dots are removed because Windows drops them from file names.
            name = name.Trim().TrimEnd('.');
            if (name.Length == 0) { name = "download"; }
            if (name.Length > 180)
            {
                var extensionLength = Path.GetExtension(name).Length;
                // Keeps the extension while capping at 180. A 200-character stem plus ".pdf"
                // becomes 176 characters plus ".pdf". Math.Max keeps at least one stem character
                // when the extension alone is long.
                name = Path.GetFileNameWithoutExtension(name)[..Math.Max(1, 180 - extensionLength)] + Path.GetExtension(name);
            }
            var stem = Path.GetFileNameWithoutExtension(name);
            var extension = Path.GetExtension(name);
            for (var collision = 0; collision < 1000; collision++)
            {
                var path = Path.Combine(folder, collision == 0 ? name : stem + " (" + collision + ")" + extension);
                // A directory of the same name also counts as taken. Nothing is reserved here, so
                // the name may still be taken before the save.
                if (!File.Exists(path) && !Directory.Exists(path)) { return path; }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return null;
    }

    private static string? DownloadsFolder()
    {
        // A zero HRESULT means success. Only then does the caller own the returned buffer, which
        // it frees with FreeCoTaskMem.
        if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, nint.Zero, out var path) == 0)
        {
            try { return Marshal.PtrToStringUni(path); } finally { Marshal.FreeCoTaskMem(path); }
        }
        // Packaged Windows shell identity folders are redirected. Environment
        // fallback works for uninstrumented development runs without touching
        // either the identity trust boundary or CEF's private folder.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty profile path yields null, so no default destination is offered.
        return profile.Length == 0 ? null : Path.Combine(profile, "Downloads");
    }

    // An empty Chromium reservation may exist while the user is typing.
    // Remove only unchanged empty data; real partial/downloaded files stay.
    internal static void ReleaseReservation(string? path)
    {
        if (path is null) { return; }
        // Only zero-length files are removed. I/O and access failures are ignored, so release
        // never throws for them.
        try { if (File.Exists(path) && new FileInfo(path).Length == 0) { File.Delete(path); } }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // A prepared folder is a direct one-way route. Refuse linked folders so a
    // prepared rule cannot silently point somewhere other than what was shown.
    internal static void AssertFolder(string folder)
    {
        // Every existing ancestor up to the root is checked, so a junction or symbolic link
        // anywhere above the folder also rejects it.
        for (var item = new DirectoryInfo(Path.GetFullPath(folder)); item is not null; item = item.Parent)
        {
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
            { throw new IOException("Automatic routing does not follow linked folders. Use the Save dialog."); }
        }
    }
}
