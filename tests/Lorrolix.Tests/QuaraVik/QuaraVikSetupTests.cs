/*
 * Drives the setup engine through folder checks, silent installs, an update and a failed install,
 * using a payload.zip that the constructor builds from a small file tree. The constructor also
 * points XDG_DATA_HOME at the temp root, so remembered installs and the default folder land there;
 * Dispose undoes both. Every install calls PrepareAsync before InstallAsync, and options are read
 * back through ReadExistingInstall.
 */
using System.IO.Compression;
using QuaraVik;
using Xunit;

namespace Lorrolix.Tests;

// The engine reads payload.zip from the test's own base directory and remembers installs under
// LocalApplicationData (XDG_DATA_HOME on Linux), so these tests run alone, after the rest.
[CollectionDefinition("QuaraVik", DisableParallelization = true)]
public class QuaraVikCollection { }

/// <summary>
/// Joins the non-parallel collection above, because the environment variable and the payload path
/// are shared by the whole process.
/// </summary>
[Collection("QuaraVik")]
public sealed class QuaraVikSetupTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("quaravik-").FullName;
    readonly string _payload = Path.Combine(AppContext.BaseDirectory, "payload.zip");
    /// <summary>
    /// Kept so Dispose can restore it; a null value unsets the variable again.
    /// </summary>
    readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public QuaraVikSetupTests()
    {
        // Set before any SetupEngine exists, so the default folder becomes Programs under the data
        // folder of the temp root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "data")).FullName);
        // Any managed assembly stands in for the shell; its version lands in install-state.ini.
        string files = Directory.CreateDirectory(Path.Combine(_root, "payload", "Data")).Parent!.FullName;
        File.Copy(typeof(SetupEngine).Assembly.Location, Path.Combine(files, "Lorrolix.exe"));
        // Each file's content is its own name, which lets the install test check a copied file by
        // its text; Data/readme.txt relies on the Data folder created above.
        foreach (string name in new[] { "NorraRia.exe", "NorraRia.dll", "NorraRia.runtimeconfig.json", "NorraRia.deps.json", "Data/readme.txt" })
            File.WriteAllText(Path.Combine(files, name), name);
        // CreateFromDirectory throws if the zip already exists, which is why Dispose deletes it
        // after each test.
        ZipFile.CreateFromDirectory(files, _payload);
    }

    public void Dispose()
    {
        File.Delete(_payload);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Lists every entry below dir in sorted order, files as relative path=content and folders with
    /// a trailing slash, so two equal snapshots mean the same tree and the same contents.
    /// </summary>
    static string Snapshot(string dir) => string.Join("\n", Directory
        .GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Order()
        .Select(p => Path.GetRelativePath(dir, p) + (File.Exists(p) ? "=" + File.ReadAllText(p) : "/")));

    [Fact]
    public void CheckFolderTextAcceptsFullPathsAndNamesWhatIsWrong()
    {
        // A trailing separator is dropped from the normalized folder, and null means the text is
        // accepted.
        Assert.Null(SetupEngine.CheckFolderText(Path.Combine(_root, "new", "Lorrolix") + "/", out string folder));
        Assert.Equal(Path.Combine(_root, "new", "Lorrolix"), folder);
        // Blank text, a '|' in the path, a relative path and a path through an existing file each
        // return their own message.
        Assert.Equal(Strings.FolderEmpty, SetupEngine.CheckFolderText("  ", out _));
        Assert.Equal(Strings.FolderInvalid, SetupEngine.CheckFolderText(_root + "/a|b", out _));
        Assert.Equal(Strings.FolderRelative, SetupEngine.CheckFolderText("Programs/Lorrolix", out _));
        File.WriteAllText(Path.Combine(_root, "taken"), "");
        Assert.Equal(Strings.FolderIsFile, SetupEngine.CheckFolderText(Path.Combine(_root, "taken", "sub"), out _));
    }

    [Fact]
    public async Task SilentInstallCopiesThePayloadAndWritesAnInstallStateThatReadsBack()
    {
        Assert.True(SetupEngine.IsPackaged);
        using var engine = new SetupEngine();
        // With no remembered install, the defaults are the folder under the data home, stable and
        // a desktop shortcut.
        var existing = engine.ReadExistingInstall();
        Assert.Equal((Path.Combine(_root, "data", "Programs", "Lorrolix"), "stable", true), existing);
        string target = Path.Combine(_root, "Apps", "Lorrolix");
        Assert.Null(SetupEngine.CheckFolderText(target, out string folder));
        await engine.PrepareAsync();
        Assert.Equal(0, (await engine.InstallAsync(folder, existing.Item2, existing.Item3)).ExitCode);

        Assert.Equal(File.ReadAllBytes(typeof(SetupEngine).Assembly.Location), File.ReadAllBytes(Path.Combine(target, "Lorrolix.exe")));
        Assert.Equal("NorraRia.deps.json", File.ReadAllText(Path.Combine(target, "NorraRia.deps.json")));
        Assert.True(File.Exists(Path.Combine(target, "Data", "readme.txt")));
        // The state file is written in exactly this order, with the shell assembly's version.
        Assert.Equal(new[] { "[Install]", "AppId=Lorrolix", "AppName=Lorrolix",
            "Version=" + typeof(SetupEngine).Assembly.GetName().Version, "Channel=stable", "DesktopShortcut=true" },
            File.ReadAllLines(Path.Combine(target, "install-state.ini")));
        // Keys ignore case, ; starts a comment, and the last value wins.
        File.AppendAllText(Path.Combine(target, "install-state.ini"), "; Channel=preview\nCHANNEL = early\nDesktopShortcut=false\n");
        // A fresh engine finds the last install at target and takes early and false from the
        // appended lines, despite the upper-case key and the spaces around '='.
        Assert.Equal((target, "early", false), new SetupEngine().ReadExistingInstall());
    }

    [Fact]
    public async Task SilentUpdateKeepsTheOptionsOfTheInstallItReplaces()
    {
        using var engine = new SetupEngine();
        await engine.PrepareAsync();
        // A is installed and then B, so B becomes the remembered last install.
        await engine.InstallAsync(Path.Combine(_root, "A"), "stable", true);
        await engine.InstallAsync(Path.Combine(_root, "B"), "preview", false);
        // As RunSilent with /D= naming A, while B is the remembered last install.
        Assert.Null(SetupEngine.CheckFolderText(Path.Combine(_root, "A"), out string folder));
        // Asked for A by folder, the engine returns A's stable and true options, not B's preview
        // and false.
        var existing = engine.ReadExistingInstall(folder);
        Assert.Equal(0, (await engine.InstallAsync(folder, existing.Item2, existing.Item3)).ExitCode);
        Assert.Equal(new[] { "Channel=stable", "DesktopShortcut=true" },
            File.ReadAllLines(Path.Combine(folder, "install-state.ini")).TakeLast(2));
    }

    [Fact]
    public async Task FailedInstallPutsTheFolderBack()
    {
        string target = Directory.CreateDirectory(Path.Combine(_root, "Old")).FullName;
        File.WriteAllText(Path.Combine(target, "Lorrolix.exe"), "old shell");
        File.WriteAllText(Path.Combine(target, "keep.txt"), "mine");
        // A folder where NorraRia.runtimeconfig.json goes: that copy fails after the shell,
        // Data/ and three NorraRia files are in.
        Directory.CreateDirectory(Path.Combine(target, "NorraRia.runtimeconfig.json"));
        // The snapshot covers the old shell, keep.txt and the blocking folder, so any file left
        // over or lost would change it.
        string before = Snapshot(target);

        using var engine = new SetupEngine();
        await engine.PrepareAsync();
        var result = await engine.InstallAsync(target, "stable", false);

        // The failure is reported as exit code 1 with error text, and the folder is back to its
        // state before the install.
        Assert.Equal(1, result.ExitCode);
        Assert.NotEmpty(result.Error);
        Assert.Equal(before, Snapshot(target));
    }
}
