using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Lorrolix.Shell;

/// <summary>
/// Makes Lorrolix a selectable Windows browser by registering what the operating system
/// requires of an installed browser
/// (https://learn.microsoft.com/en-ca/windows/win32/shell/default-programs): the
/// Start-menu client, its capabilities, and the URL and file ProgIds. Current-user
/// only — never writes a machine default.
/// </summary>
internal static class DefaultBrowserRegistration
{
    private static readonly string AppKey = @"Software\Clients\StartMenuInternet\" + AppEdition.Id;
    private static readonly string UrlProgId = AppEdition.Id + "URL";
    private static readonly string FileProgId = AppEdition.Id + "HTML";
    private static readonly string[] Protocols = ["http", "https"];
    private static readonly string[] FileTypes =
        [".htm", ".html", ".shtml", ".xht", ".xhtml", ".svg", ".pdf", ".webp"];

    private static string Executable => Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "Lorrolix.exe");

    /// <summary>
    /// True when the user's HTTPS and HTTP choices both name Lorrolix's URL ProgId.
    /// </summary>
    internal static bool IsDefault()
    {
        try
        {
            // Both protocols must match. A missing key or value counts as not default.
            foreach (var protocol in new[] { "https", "http" })
            {
                using var choice = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\"
                    + protocol + @"\UserChoice");
                // ProgIds are compared without regard to case.
                if (choice?.GetValue("ProgId") is not string progId
                    || !string.Equals(progId, UrlProgId, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { return false; }
    }

    /// <summary>
    /// True when the registered URL handler launches this exact executable; a stale
    /// registration pointing elsewhere is treated as not installed.
    /// </summary>
    internal static bool IsRegisteredHere()
    {
        // The closing quote is part of the prefix, so a longer path that shares this one's start
        // does not match. Registry exceptions propagate to the caller.
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + UrlProgId + @"\shell\open\command");
        return key?.GetValue(null) is string command
            && command.StartsWith(Quote(Executable), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Re-registers when this copy runs from an install root but the registration
    /// points elsewhere, so a moved installation keeps working. Best effort: a policy -
    /// blocked registry write must not mask anything else at startup.
    /// </summary>
    internal static void RefreshIfInstalled()
    {
        try
        {
            // The path is normalized before the prefix comparison against the install roots.
            var exe = Path.GetFullPath(Executable);

            // Only for a running copy under a per-user or Program Files install root.
            var roots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Programs\\",
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\",
            };
            // The trailing separators stop a sibling folder such as "ProgramsX" from matching. An
            // empty Program Files path would leave the one-character root "\", which the length
            // test excludes.
            bool managed = roots.Any(root =>
                root.Length > 1 && exe.StartsWith(root, StringComparison.OrdinalIgnoreCase));
            // Writes only when the registration is missing or stale, so a normal start leaves the
            // registry untouched.
            if (managed && !IsRegisteredHere()) Register();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException)
        {
            // Logged and swallowed so that startup continues.
            CrashLog.Write("Default-browser registration refresh failed", ex);
        }
    }

    internal static void Register()
    {
        var exe = Executable;
        // The shell puts the URL or file path in place of %1. Passing it as a switch keeps it out
        // of the positional arguments. The quotes keep paths with spaces intact.
        var open = Quote(exe) + " --lorrolix-url=\"%1\"";
        var icon = Quote(exe) + ",0";

        // CreateSubKey opens an existing key, so re-registering overwrites the values in place.
        using (var client = Registry.CurrentUser.CreateSubKey(AppKey)!)
        {
            client.SetValue(null, AppEdition.DisplayName);
            using (var key = client.CreateSubKey("DefaultIcon")!) key.SetValue(null, icon);
            // The Start-menu entry launches the browser with no address.
            using (var key = client.CreateSubKey(@"shell\open\command")!) key.SetValue(null, Quote(exe));

            using var capabilities = client.CreateSubKey("Capabilities")!;
            capabilities.SetValue("ApplicationName", AppEdition.DisplayName);
            capabilities.SetValue("ApplicationDescription", "Lorrolix web browser");
            capabilities.SetValue("ApplicationIcon", icon);
            using (var key = capabilities.CreateSubKey("StartMenu")!)
                key.SetValue("StartMenuInternet", AppEdition.Id);
            // These are the URL ProgId values that IsDefault later looks for.
            using (var key = capabilities.CreateSubKey("URLAssociations")!)
                foreach (var protocol in Protocols) key.SetValue(protocol, UrlProgId);
            using (var key = capabilities.CreateSubKey("FileAssociations")!)
                foreach (var type in FileTypes) key.SetValue(type, FileProgId);
        }

        WriteProgId(UrlProgId, AppEdition.DisplayName + " URL", open, icon, isProtocol: true);
        // Web documents share the URL ProgId's open command.
        WriteProgId(FileProgId, AppEdition.DisplayName + " web document", open, icon, isProtocol: false);

        // This points at the Capabilities key, which is written above.
        using (var registered = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications")!)
            registered.SetValue(AppEdition.Id, AppKey + @"\Capabilities");
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    private static void WriteProgId(string progId, string name, string open, string icon, bool isProtocol)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId)!;
        key.SetValue(null, name);
        // The empty "URL Protocol" value marks the key as a protocol handler. Only the URL ProgId
        // gets it.
        if (isProtocol) key.SetValue("URL Protocol", string.Empty);
        using (var application = key.CreateSubKey("Application")!)
        {
            application.SetValue("ApplicationName", AppEdition.DisplayName);
            application.SetValue("ApplicationIcon", icon);
        }

        using (var defaultIcon = key.CreateSubKey("DefaultIcon")!) defaultIcon.SetValue(null, icon);
        using var command = key.CreateSubKey(@"shell\open\command")!;
        command.SetValue(null, open);
    }

    private static string Quote(string path) => "\"" + path + "\"";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
