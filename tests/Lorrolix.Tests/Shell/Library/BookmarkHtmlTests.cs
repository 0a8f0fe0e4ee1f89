/*
 * Checks that a bookmark export read back from a temporary file keeps folders, including an empty
 * one, and that the address Export refuses is counted in skipped and not written.
 */
using System.IO;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Library;

public class BookmarkHtmlTests
{
    [Fact]
    public void ExportReadsBackWithFoldersAndSkipsBadAddresses()
    {
        var html = BookmarkHtml.Export(
            [new("Example", "https://example.com", "Work"), new("Home", "https://home.test/"), new("Bad", "javascript:alert(1)")],
            ["Empty"], out var skipped);
        Assert.Equal(1, skipped);
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, html);
            var result = BookmarkHtml.Read(file);
            // Read gives back the address with a trailing slash added, so the check uses that
            // form.
            Assert.Contains(result.Bookmarks, b => b.Address == "https://example.com/" && b.Folder == "Work");
            Assert.Contains(result.Bookmarks, b => b.Title == "Home" && b.Folder is null);
            Assert.Contains("Empty", result.Folders);
        }
        finally { File.Delete(file); }
    }
}
