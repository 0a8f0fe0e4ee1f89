/*
 * Drives ProfileCatalog against the real, shared profiles.json. Store seeds the file, and Names
 * reads the names back in catalog order. The tests cover adding, renaming and removing profiles
 * while ids are kept, the name rules, the protected Default, the 32-profile limit, and refusing
 * broken or oversized files, which must be left unchanged on disk.
 */
using System.IO;
using System.Text.Json;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Profiles;

/// <summary>
/// Every test here rewrites the one shared profiles.json, so they all live in this class and run
/// one after another.
/// </summary>
public class ProfileCatalogTests
{
    /// <summary>
    /// Store overwrites this file with a serialized array of profiles.
    /// </summary>
    private static readonly string Catalog = Path.Combine(ProfilePaths.LorrolixDirectory, "profiles.json");

    private static void Store(params BrowserProfile[] profiles)
    {
        Directory.CreateDirectory(ProfilePaths.LorrolixDirectory);
        File.WriteAllText(Catalog, JsonSerializer.Serialize(profiles));
    }

    /// <summary>
    /// Reads through ProfileCatalog, so the built-in Default appears even when the stored array is
    /// empty.
    /// </summary>
    private static string[] Names() => [.. ProfileCatalog.Read().Select(profile => profile.Name)];

    [Fact]
    public void ProfilesAreAddedRenamedAndRemovedKeepingTheirIds()
    {
        Store();
        Assert.Equal(["Default"], Names());
        // EnsureSchoolAndPersonal adds School and Personal, and Create trims the spaces around the
        // new name.
        var school = ProfileCatalog.EnsureSchoolAndPersonal().Single(profile => profile.Name == "School");
        ProfileCatalog.Create("  Cave club ");
        var renamed = ProfileCatalog.Rename(school.Id, "Lessons");
        Assert.Equal(["Default", "Lessons", "Personal", "Cave club"], renamed.Select(profile => profile.Name));
        // Default is the entry with a null Id, and a renamed profile keeps its Id and its place.
        Assert.Equal((null, school.Id), (renamed[0].Id, renamed[1].Id));
        ProfileCatalog.Remove(school.Id);
        Assert.Equal(["Default", "Personal", "Cave club"], Names());
    }

    [Fact]
    public void NamesMustBeShortPlainAndUniqueAndDefaultCannotBeRenamedOrRemoved()
    {
        Store();
        var hunters = ProfileCatalog.Create("Hunters").Single(profile => profile.Name == "Hunters").Id;
        ProfileCatalog.Create("Gatherers");
        // Refused names: blank, 41 characters, a tab, and case-insensitive clashes with Default or
        // with an existing profile.
        foreach (var refused in new[] { " ", new string('a', 41), "Tab\there", "DEFAULT", "gatherers" })
            Assert.Throws<ArgumentException>(() => ProfileCatalog.Create(refused));
        // Renaming a profile to another casing of its own name is allowed.
        ProfileCatalog.Rename(hunters, "HUNTERS");
        Assert.Throws<ArgumentException>(() => ProfileCatalog.Rename(hunters, "gatherers"));
        Assert.Throws<ArgumentException>(() => ProfileCatalog.Rename(Guid.NewGuid().ToString("N"), "Fishers"));
        // Default has a null id: renaming it is an invalid operation and removing it is an
        // argument error, as is an unknown id.
        Assert.Throws<InvalidOperationException>(() => ProfileCatalog.Rename(null, "Main"));
        Assert.Throws<ArgumentException>(() => ProfileCatalog.Remove(null));
        ProfileCatalog.Remove(hunters);
        Assert.Throws<ArgumentException>(() => ProfileCatalog.Remove(hunters));
        Assert.Equal(["Default", "Gatherers"], Names());
        // A removed id is no longer accepted as the startup profile.
        Assert.Throws<ArgumentException>(() => ProfileRules.SetStartup(hunters!));
    }

    [Fact]
    public void AFullCatalogRefusesNewProfilesBeforeLookingAtTheName()
    {
        // The 32 stored profiles plus Default fill the catalog. Create fails on the count before
        // it sees that P1 is a duplicate, and EnsureSchoolAndPersonal adds nothing, so the count
        // stays at 33.
        Store([.. Enumerable.Range(1, 32).Select(n => new BrowserProfile(Guid.NewGuid().ToString("N"), "P" + n))]);
        Assert.Throws<InvalidOperationException>(() => ProfileCatalog.Create("P1"));
        Assert.Equal(33, ProfileCatalog.EnsureSchoolAndPersonal().Count);
    }

    [Fact]
    public void ABrokenOrOversizedCatalogIsRefusedAndLeftAsItIs()
    {
        Store();
        File.WriteAllText(Catalog, "null");
        Assert.Throws<InvalidDataException>(() => ProfileCatalog.Read());
        File.WriteAllText(Catalog, "[" + new string(' ', 65536) + "]");
        Assert.Throws<InvalidDataException>(() => ProfileCatalog.Create("Lost"));
        // The 65536 spaces inside brackets make 65538 bytes, and the refused Create leaves the
        // file at exactly that size.
        Assert.Equal(65538, new FileInfo(Catalog).Length);
        File.Delete(Catalog);
    }
}
