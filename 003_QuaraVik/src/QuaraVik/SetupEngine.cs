using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace QuaraVik
{
    // How an install ended: ExitCode 0 on success, otherwise 1 with the error to show.
    public sealed record SetupResult(int ExitCode, string Error);

    // Installs the payload this installer carries. The window and the silent install (/S) drive
    // the same steps: ReadExistingInstall, CheckFolderText, PrepareAsync, InstallAsync.
    public sealed class SetupEngine : IDisposable
    {
        const string StateFile = "install-state.ini";

        // The files every payload must hold: the shell and NorraRia's four files.
        static readonly string[] Required = { "Lorrolix.exe", "NorraRia.exe", "NorraRia.dll",
            "NorraRia.runtimeconfig.json", "NorraRia.deps.json" };

        // A release publishes QuaraVik as one self-extracting exe with payload.zip inside, so the
        // zip lands beside the extracted QuaraVik.dll. A dev build has none.
        static string PayloadPath => Path.Combine(AppContext.BaseDirectory, "payload.zip");

        static string UserData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Where the last install went, so a later run offers the same folder.
        static string LastInstallFile => Path.Combine(UserData, "QuaraVik", "last-install.txt");

        public static bool IsPackaged => File.Exists(PayloadPath);

        // The staging folder PrepareAsync fills: payload/ holds the files, backup/ what they replace.
        string _staging;
        Version _version;

        // The folder and the two options an earlier install remembered, or the per-user defaults.
        // A target folder that holds its own install-state.ini gives its own options.
        public (string, string, bool) ReadExistingInstall(string target = null)
        {
            string folder = Path.Combine(UserData, "Programs", "Lorrolix");
            if (File.Exists(LastInstallFile))
            {
                string last = File.ReadAllText(LastInstallFile).Trim();
                if (File.Exists(Path.Combine(last, StateFile))) folder = last;
            }
            if (target != null && File.Exists(Path.Combine(target, StateFile))) folder = target;
            var state = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(folder, StateFile);
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                {
                    // Section lines and ; comments have no '=' worth reading.
                    string[] pair = line.Split(new[] { '=' }, 2);
                    if (pair.Length == 2 && !line.TrimStart().StartsWith(";"))
                        state[pair[0].Trim()] = pair[1].Trim();
                }
            string channel = state.TryGetValue("Channel", out string c) && c.Length > 0 ? c : "stable";
            bool shortcut = !state.TryGetValue("DesktopShortcut", out string d) || !bool.TryParse(d, out bool b) || b;
            return (folder, channel, shortcut);
        }

        // Null when text names a usable folder, else the message to show. checkedFolder is the
        // full path without a trailing separator.
        public static string CheckFolderText(string text, out string checkedFolder)
        {
            checkedFolder = null;
            if (string.IsNullOrWhiteSpace(text)) return Strings.FolderEmpty;
            text = text.Trim();
            // Windows refuses these in any name, and a colon anywhere but after the drive letter.
            if (text.Any(ch => ch < ' ' || "\"<>|?*".IndexOf(ch) >= 0) || text.LastIndexOf(':') > 1)
                return Strings.FolderInvalid;
            if (!Path.IsPathFullyQualified(text)) return Strings.FolderRelative;
            string full;
            try { full = Path.GetFullPath(text); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                return Strings.FolderInvalid;
            }
            // A file at the folder itself or at any parent that does not exist as a folder yet.
            for (string p = full; p != null && !Directory.Exists(p); p = Path.GetDirectoryName(p))
                if (File.Exists(p)) return Strings.FolderIsFile;
            checkedFolder = Path.GetPathRoot(full) == full ? full : Path.TrimEndingDirectorySeparator(full);
            return null;
        }

        // Unpacks the payload into a staging folder and checks it holds every required file.
        public Task PrepareAsync()
        {
            return Task.Run(() =>
            {
                _staging = Path.Combine(Path.GetTempPath(), "QuaraVik-" + Guid.NewGuid().ToString("N"));
                string files = Path.Combine(_staging, "payload");
                ZipFile.ExtractToDirectory(PayloadPath, files);
                foreach (string name in Required)
                    if (!File.Exists(Path.Combine(files, name)))
                        throw new InvalidDataException(string.Format(Strings.PayloadIncomplete, name));
                // A framework-dependent shell keeps its assembly in Lorrolix.dll beside the host exe.
                string managed = Path.Combine(files, "Lorrolix.dll");
                _version = AssemblyName.GetAssemblyName(File.Exists(managed) ? managed : Path.Combine(files, "Lorrolix.exe")).Version;
            });
        }

        // Copies the staged payload into folder as one transaction: any failed step restores the
        // files it replaced, removes the files and folders it added, and the result carries the error.
        public Task<SetupResult> InstallAsync(string folder, string channel, bool desktopShortcut,
            IProgress<double> progress = null)
        {
            return Task.Run(() =>
            {
                string files = Path.Combine(_staging, "payload"), backup = Path.Combine(_staging, "backup");
                string state = Path.Combine(_staging, StateFile);
                File.WriteAllLines(state, new[] { "[Install]", "AppId=Lorrolix", "AppName=Lorrolix",
                    "Version=" + _version, "Channel=" + channel, "DesktopShortcut=" + (desktopShortcut ? "true" : "false") });
                // Sorted, so the steps run in the same order every time; the state file goes last.
                var steps = Directory.GetFiles(files, "*", SearchOption.AllDirectories)
                    .Select(f => (source: f, name: Path.GetRelativePath(files, f)))
                    .OrderBy(s => s.name, StringComparer.Ordinal).ToList();
                steps.Add((state, StateFile));
                var added = new List<string>();
                var replaced = new List<string>();
                var createdFolders = new List<string>();
                try
                {
                    for (int i = 0; i < steps.Count; i++)
                    {
                        string target = Path.Combine(folder, steps[i].name);
                        for (string p = Path.GetDirectoryName(target); p != null && !Directory.Exists(p); p = Path.GetDirectoryName(p))
                            createdFolders.Add(p);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (File.Exists(target))
                        {
                            string saved = Path.Combine(backup, steps[i].name);
                            Directory.CreateDirectory(Path.GetDirectoryName(saved));
                            File.Copy(target, saved, true);
                            replaced.Add(steps[i].name);
                        }
                        else added.Add(target);
                        File.Copy(steps[i].source, target, true);
                        progress?.Report(100.0 * (i + 1) / steps.Count);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(LastInstallFile));
                    File.WriteAllText(LastInstallFile, folder);
                }
                catch (Exception e)
                {
                    foreach (string name in replaced)
                        File.Copy(Path.Combine(backup, name), Path.Combine(folder, name), true);
                    foreach (string path in added)
                        if (File.Exists(path)) File.Delete(path);
                    // Deepest first, so each folder is empty when its turn comes.
                    foreach (string path in createdFolders.OrderByDescending(p => p.Length))
                        if (Directory.Exists(path)) Directory.Delete(path);
                    return new SetupResult(1, e.Message);
                }
                // The shortcut is a convenience: failing to make it does not undo the install.
                if (desktopShortcut && OperatingSystem.IsWindows())
                {
                    try
                    {
                        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                        dynamic link = shell.CreateShortcut(Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Lorrolix.lnk"));
                        link.TargetPath = Path.Combine(folder, "Lorrolix.exe");
                        link.WorkingDirectory = folder;
                        link.Save();
                    }
                    catch (Exception) { }
                }
                // The shell republishes its taskbar jump list for this install and exits (its installer-only repair run).
                if (OperatingSystem.IsWindows())
                {
                    try { Process.Start(new ProcessStartInfo(Path.Combine(folder, "Lorrolix.exe"), "--lorrolix-task=refresh-taskbar") { WorkingDirectory = folder })?.Dispose(); }
                    catch (Exception) { }
                }
                return new SetupResult(0, null);
            });
        }

        public void Dispose()
        {
            if (_staging != null && Directory.Exists(_staging)) Directory.Delete(_staging, true);
        }
    }
}
