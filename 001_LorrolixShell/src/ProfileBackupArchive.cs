namespace Lorrolix.Shell;

/// <summary>Path rules for files kept in a profile's data folder.</summary>
internal static class ProfileBackupArchive
{
    /// <summary>Throws IOException when the path or any existing ancestor is a link.</summary>
    internal static void AssertNoLinks(string path) => ProfilePaths.AssertNoLinks(path);
}
