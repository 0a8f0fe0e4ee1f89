/*
 * These tests check the home shortcut store against real files in the profile's data folder. They
 * cover migrating legacy links, saving under a revision check, resetting with a backup, refusing
 * documents that break the rules, and reading old or damaged files. Each test starts with Fresh,
 * which deletes every home-shortcuts file and the ShortcutMedia folder, and the shared collection
 * keeps the tests from running in parallel. Many checks read the result through a new
 * HomeShortcutStore, so they test what reached disk rather than what one instance holds in memory.
 */
using System.IO;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Home;

/// <summary>The shortcut and cover tests share the profile's home-shortcuts files, so they run one at a time.</summary>
[Collection("home-shortcuts")]
public class HomeShortcutsTests
{
    /// <summary>
    /// The shortcut store and cover library joined as BrowserServices joins them (its other services
    /// need WPF), with no shortcut file, backup or cover left by an earlier test.
    /// </summary>
    internal static (HomeShortcutStore Shortcuts, ShortcutMediaStore Media) Fresh()
    {
        // The home-shortcuts* pattern also catches the legacy, v1 and reset backups that the tests
        // assert on.
        foreach (var file in Directory.CreateDirectory(ProfilePaths.DataDirectory).GetFiles("home-shortcuts*")) file.Delete();
        if (Directory.Exists(ProfilePaths.FilePath("Mods", "ShortcutMedia"))) Directory.Delete(ProfilePaths.FilePath("Mods", "ShortcutMedia"), true);
        var shortcuts = new HomeShortcutStore();
        return (shortcuts, new ShortcutMediaStore(shortcuts));
    }

    /// <summary>
    /// The id doubles as the name, so a test only has to supply an id and a URL.
    /// </summary>
    internal static HomeShortcut Link(string id, string url) => new() { Id = id, Name = id, Url = url };

    [Fact]
    public void HomePageMigratesItsLegacyLinksThenSavesAndResets()
    {
        var store = Fresh().Shortcuts;
        Assert.Null(store.Read());
        var migrated = store.Migrate("{\"shortcutVersion\":2,\"links\":[{\"id\":\"cave\",\"name\":\"Cave\",\"url\":\"https://cave.test/\"}]}");
        var changes = 0;
        store.Changed += () => changes++;
        store.Save(migrated with { Links = [.. migrated.Links, Link("fire", "https://fire.test/a")], Decks = [.. migrated.Decks, new("work", "Work")] }, migrated.Revision);
        // The save above already moved the revision on, so saving again with the same old revision
        // is refused.
        Assert.Throws<InvalidOperationException>(() => store.Save(migrated, migrated.Revision));
        var reread = new HomeShortcutStore().Read()!;
        // Migration gives revision 1 and one save makes it 2. The links stay in the order cave,
        // fire, and the two decks are the migrated one plus work. With the file present,
        // Migrate(null) returns that saved revision.
        Assert.Equal((2L, "cave fire", 2), (reread.Revision, string.Join(' ', reread.Links.Select(link => link.Id)), reread.Decks.Length));
        Assert.Equal(2L, new HomeShortcutStore().Migrate(null).Revision);

        var reset = store.Reset();
        // Reset makes revision 3 and puts a built-in link first. The count of 2 means one event
        // for the save and one for the reset; the refused save raised none.
        Assert.Equal((3L, "builtin-youtube", 2), (reset.Revision, reset.Links[0].Id, changes));
        // The reset backup keeps the user's links, including the fire.test link.
        Assert.Contains("fire.test", File.ReadAllText(ProfilePaths.FilePath("home-shortcuts.reset-backup.json")));
    }

    [Fact]
    public void SavesRefuseLinksFoldersIconsAndCoversThatBreakTheRules()
    {
        var store = Fresh().Shortcuts;
        var document = store.Migrate(null);
        // Every candidate is saved with the current revision, so the revision check cannot be what
        // refuses it.
        void Refused<T>(HomeShortcutDocument candidate) where T : Exception => Assert.Throws<T>(() => store.Save(candidate, document.Revision));
        Refused<ArgumentException>(document with { Links = [Link("x", "javascript:alert(1)")] });
        // A youtube icon on a github.com link is refused.
        Refused<ArgumentException>(document with { Links = [Link("x", "https://github.com/") with { Icon = "youtube" }] });
        // The folder and the link share the id x.
        Refused<ArgumentException>(document with { Folders = [new() { Id = "x", Name = "Tools" }], Links = [Link("x", "https://a.test/")] });
        Refused<ArgumentException>(document with
        {
            Decks = [.. document.Decks, new("work", "Work")],
            Folders = [new() { Id = "f", Name = "Tools", DeckId = "work" }],
            Links = [Link("x", "https://a.test/") with { FolderId = "f" }]
        });
        Refused<ArgumentException>(document with { Links = Enumerable.Range(0, 29).Select(i => Link("l" + i, "https://a.test/")).ToArray() });
        // The 64-character asset id has no stored cover, since Fresh removed ShortcutMedia. This
        // refusal is an IOException rather than an ArgumentException.
        Refused<IOException>(document with { Links = [Link("x", "https://a.test/") with { Appearance = new() { Kind = "image", AssetId = new string('a', 64) } }] });
        // A new store still reads revision 1, so none of the refused saves reached the file.
        Assert.Equal(1L, new HomeShortcutStore().Read()!.Revision);
    }

    [Fact]
    public void OldAndDamagedFilesArePreservedAndAVersionOneFileIsBackedUpOnFirstSave()
    {
        Fresh();
        string Path(string name) => ProfilePaths.FilePath(name);
        // A shortcutVersion 1 legacy document is refused, but its text is kept in the legacy
        // backup and no home-shortcuts.json is written.
        Assert.Throws<ArgumentException>(() => new HomeShortcutStore().Migrate("{\"shortcutVersion\":1,\"links\":[]}"));
        Assert.Equal(("{\"shortcutVersion\":1,\"links\":[]}", false), (File.ReadAllText(Path("home-shortcuts.legacy-backup.json")), File.Exists(Path("home-shortcuts.json"))));

        var v1 = "{\"schemaVersion\":1,\"revision\":4,\"folders\":[],\"links\":[{\"id\":\"a\",\"name\":\"A\",\"url\":\"https://a.test/\"}]}";
        File.WriteAllText(Path("home-shortcuts.json"), v1);
        var store = new HomeShortcutStore();
        var upgraded = store.Read()!;
        // Reading upgrades schema 1 to 2 in memory and keeps revision 4. No v1 backup exists
        // before a save.
        Assert.Equal((2, 4L, false), (upgraded.SchemaVersion, upgraded.Revision, File.Exists(Path("home-shortcuts.v1-backup.json"))));
        store.Save(upgraded, 4);
        // The first save copies the original v1 text, unchanged, into the v1 backup.
        Assert.Equal(v1, File.ReadAllText(Path("home-shortcuts.v1-backup.json")));

        File.WriteAllText(Path("home-shortcuts.json"), v1.Replace("\"folders\":[]", "\"folders\":[{\"id\":\"f\",\"name\":\"F\"}]"));
        // With a folder added to the v1 file, Read throws ArgumentException, while the empty file
        // below throws IOException.
        Assert.Throws<ArgumentException>(() => new HomeShortcutStore().Read());
        File.WriteAllText(Path("home-shortcuts.json"), "");
        Assert.Throws<IOException>(() => new HomeShortcutStore().Read());
        // Reset still succeeds on the damaged file, starting over at revision 1, and the empty
        // text is kept in the reset backup.
        Assert.Equal(1L, new HomeShortcutStore().Reset().Revision);
        Assert.Equal("", File.ReadAllText(Path("home-shortcuts.reset-backup.json")));
    }
}
