using System.IO;
using System.Text;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Home;

public class ModsMediaTests
{
    static string Picked(string name, string content)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("mods-pick-").FullName, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void ModsMusicIsStoredOnceByContentWithinTheFolderLimit()
    {
        var content = "ID3 " + Guid.NewGuid();
        var name = AppearanceMediaStore.Import(Picked("song.mp3", content));
        Assert.Equal((name, name, ".mp3"), (AppearanceMediaStore.Import(Picked("again.MP3", content)), ModsPreferenceValidation.RequireTrack(name.ToUpperInvariant()), Path.GetExtension(name)));
        Assert.Equal(Path.Combine(ModsMediaStore.DirectoryPath, name), ModsMediaStore.Resolve(name)!.LocalPath);
        Assert.Throws<ArgumentException>(() => AppearanceMediaStore.Import(Picked("clip.mp4", "video")));
        Assert.Throws<ArgumentException>(() => AppearanceMediaStore.Import(Picked("empty.mp3", "")));
        Assert.Throws<ArgumentException>(() => ModsPreferenceValidation.RequireTrack("song.mp3"));

        var fillers = Enumerable.Range(0, 32 - Directory.GetFiles(ModsMediaStore.DirectoryPath).Length)
            .Select(i => Path.Combine(ModsMediaStore.DirectoryPath, "filler-" + i)).ToArray();
        try
        {
            foreach (var filler in fillers) File.WriteAllText(filler, "x");
            Assert.Throws<IOException>(() => AppearanceMediaStore.Import(Picked("new.mp3", "ID3 " + Guid.NewGuid())));
            Assert.Equal(name, AppearanceMediaStore.Import(Picked("known.mp3", content)));
        }
        finally
        {
            foreach (var filler in fillers) File.Delete(filler);
        }
    }

    [Fact]
    public async Task TabSkinsResolveOnlyTheirOwnNamesAndUnusedOnesAreSwept()
    {
        var poster = ToolbarIconStore.Save(TabSkinStore.DirectoryPath, Encoding.UTF8.GetBytes("poster " + Guid.NewGuid()), ".png");
        var unused = ToolbarIconStore.Save(TabSkinStore.DirectoryPath, Encoding.UTF8.GetBytes("old " + Guid.NewGuid()), ".png");
        File.WriteAllText(Path.Combine(TabSkinStore.DirectoryPath, "notes.txt"), "kept");
        Assert.Equal((true, false, false), (TabSkinStore.ResolveImage(poster) is not null, TabSkinStore.ResolveVideo(poster) is not null,
            TabSkinStore.ResolveImage(poster.ToUpperInvariant()) is not null));

        ToolbarIconStore.RemoveUnused(TabSkinStore.DirectoryPath, new HashSet<string> { poster });
        Assert.Equal((true, false, true), (File.Exists(Path.Combine(TabSkinStore.DirectoryPath, poster)),
            File.Exists(Path.Combine(TabSkinStore.DirectoryPath, unused)), File.Exists(Path.Combine(TabSkinStore.DirectoryPath, "notes.txt"))));

        var progress = new Progress<string>();
        await Assert.ThrowsAsync<ArgumentException>(() => TabSkinStore.ImportVideoAsync(Picked("clip.webm", "video"), progress, CancellationToken.None));
        var large = Picked("large.mp4", "");
        using (var stream = File.OpenWrite(large)) stream.SetLength(20L * 1024 * 1024 + 1);
        await Assert.ThrowsAsync<ArgumentException>(() => TabSkinStore.ImportVideoAsync(large, progress, CancellationToken.None));
    }
}
