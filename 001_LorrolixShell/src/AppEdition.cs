using System.IO;

namespace Lorrolix.Shell;

/// <summary>
/// The edition this build runs as, read once from the installer's install-state.ini beside
/// Lorrolix.exe ([Install] AppId=…, AppName=…). Without the file, as in a development build, it is
/// the main edition "Lorrolix". An edition installed under another id is separate: it keeps its
/// own data, install folder, taskbar identity, mutexes and registrations beside the main one, and
/// the NorraRia updater rather than the built-in one keeps it current.
/// </summary>
internal static class AppEdition
{
    private const string Main = "Lorrolix";
    private static readonly Dictionary<string, string> State = ReadInstallState();

    internal static string Id { get; } = Value("AppId") ?? Main;
    internal static string DisplayName { get; } = Value("AppName") ?? Main;
    internal static bool IsSeparate => Id != Main;
    /// <summary>%LOCALAPPDATA%\&lt;Id&gt;: profiles, the profile catalog and updates.</summary>
    internal static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Id);
    internal static string UpdatesDirectory { get; } = Path.Combine(DataDirectory, "Updates");
    /// <summary>The per-user folder the installer manages: %LOCALAPPDATA%\Programs\&lt;Id&gt;.</summary>
    internal static string InstallDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Id);
    internal static string TaskbarAppId { get; } = Id + ".Browser";

    /// <summary>
    /// A value names folders, mutexes and registry keys, so only letters and digits are taken;
    /// anything else leaves the main edition's value.
    /// </summary>
    private static string? Value(string key) =>
        State.TryGetValue(key, out var value) && value.Length is > 0 and <= 40 &&
        value.All(char.IsAsciiLetterOrDigit) ? value : null;

    private static Dictionary<string, string> ReadInstallState()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(AppContext.BaseDirectory, "install-state.ini");
        try
        {
            if (!File.Exists(path)) return values;
            foreach (var line in File.ReadAllLines(path))
            {
                var equals = line.IndexOf('=');
                if (equals > 0) values[line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        return values;
    }
}

/// <summary>Version and testing notice of this build, as the release feed shows them.</summary>
internal static class BrandInfo
{
    internal static decimal InstalledVersion => ReleaseVersion.Installed;

    /// <summary>
    /// The build's "TestingNotice" assembly metadata, or null when the build carries none.
    /// </summary>
    internal static string? TestingNotice => typeof(App).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
        .Cast<System.Reflection.AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == "TestingNotice")?.Value;
}
