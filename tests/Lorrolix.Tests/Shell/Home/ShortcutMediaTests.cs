using System.IO;
using System.Text.Json;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Home;

[Collection("home-shortcuts")]
public class ShortcutMediaTests
{
    /// <summary>
    /// Publishes a picture cover set the way an import leaves it (the picture decoder is WPF, which
    /// does not run here): the cover first, then its metadata.
    /// </summary>
    static string Publish(char digit)
    {
        var id = new string(digit, 64);
        Directory.CreateDirectory(ProfilePaths.FilePath("Mods", "ShortcutMedia"));
        File.WriteAllBytes(ProfilePaths.FilePath("Mods", "ShortcutMedia", id + ".png"), new byte[100]);
        File.WriteAllBytes(ProfilePaths.FilePath("Mods", "ShortcutMedia", id + ".json"),
            JsonSerializer.SerializeToUtf8Bytes(new ShortcutAsset(id, "image", 64, 64, 0, 100, id + ".png"), HomeShortcutStore.Json));
        return id;
    }

    [Fact]
    public async Task ImportRefusesOtherFilesAndLeavesNoStagingBehind()
    {
        var media = HomeShortcutsTests.Fresh().Media;
        var folder = Directory.CreateTempSubdirectory("covers-").FullName;
        string Picked(string name, int size)
        {
            File.WriteAllBytes(Path.Combine(folder, name), new byte[size]);
            return Path.Combine(folder, name);
        }
        var progress = new Progress<string>();
        await Assert.ThrowsAsync<ArgumentException>(() => media.ImportAsync(Picked("cover.bmp", 10), new(), progress, CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => media.ImportAsync(Picked("cover.png", 0), new(), progress, CancellationToken.None));
        Assert.Empty(Directory.GetFileSystemEntries(ProfilePaths.FilePath("Mods", "ShortcutImport")));
        Assert.Empty(media.List());
    }

    [Fact]
    public void CoversInUseOrLeasedAreKeptAndAlteredCoversDisappear()
    {
        var (shortcuts, media) = HomeShortcutsTests.Fresh();
        var (id, other) = (Publish('a'), Publish('b'));
        Assert.Equal(2, media.List().Count);
        var document = shortcuts.Migrate(null);
        var cover = new ShortcutAppearance { Kind = "image", AssetId = id };
        Assert.Throws<IOException>(() => shortcuts.Save(document with { Links = [document.Links[0] with { Appearance = cover with { Kind = "animation" } }] }, 1));
        shortcuts.Save(document with { Links = [document.Links[0] with { Appearance = cover }] }, 1);
        Assert.Throws<InvalidOperationException>(() => media.RemoveUnused(id));

        shortcuts.Reset();
        var (editor, picker) = (media.Acquire(id), media.Acquire(id));
        editor.Lease.Dispose();
        editor.Lease.Dispose();
        Assert.Throws<InvalidOperationException>(() => media.RemoveUnused(id));
        picker.Lease.Dispose();
        media.RemoveUnused(id);
        Assert.Equal((null, false), (media.Resolve(id), File.Exists(ProfilePaths.FilePath("Mods", "ShortcutMedia", id + ".png"))));

        File.AppendAllText(ProfilePaths.FilePath("Mods", "ShortcutMedia", other + ".png"), "x");
        Assert.Null(media.Resolve(other));
        Assert.Throws<IOException>(() => media.Acquire(other));
    }
}
