/*
 * Reads and writes Netscape bookmark HTML. Read loads a file of at most 5 MiB into memory, decodes
 * it as strict UTF-8 and hands the text to Parse. Parse scans it with a small hand-written tag
 * reader and tracks open DL lists on a stack of folder paths. Nested folders are flattened into "
 * / "-joined labels, and duplicate labels are renamed. Export groups bookmarks into one level of
 * folders and writes DL/DT markup. TryCanonicalAddress validates addresses in both directions, and
 * every malformed input surfaces as an InvalidDataException built by Invalid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Lorrolix.Shell;

/// <summary>Reads the common Netscape bookmark HTML format exported by Chromium and Firefox.</summary>
internal static class BookmarkHtml
{
    /// <summary>
    /// The up-front check rejects large files by their reported length, and the check inside Read's
    /// copy loop bounds the bytes actually read.
    /// </summary>
    internal const int MaximumFileBytes = 5 * 1024 * 1024;

    /// <summary>Distinguishes valid bookmarks from names lost by flattening nested folders.</summary>
    internal sealed record ImportResult(
        IReadOnlyList<BookmarkEntry> Bookmarks,
        IReadOnlyList<string> Folders,
        int Skipped,
        bool FlattenedFolders,
        int RenamedFolders);

    /// <summary>
    /// Bookmarks (A) and folders (H3) are counted separately when their opening tag is seen, so
    /// bookmarks later skipped still count toward the limit.
    /// </summary>
    private const int MaximumEntries = 10_000;
    /// <summary>
    /// Bounds the stack of open DL lists including the root list, so at most 63 folder levels can
    /// sit under the root.
    /// </summary>
    private const int MaximumDepth = 64;
    /// <summary>
    /// Caps raw name text before decoding, joined folder paths after renaming, and trimmed
    /// addresses in TryCanonicalAddress.
    /// </summary>
    private const int MaximumTextLength = 8 * 1024;

    /// <summary>
    /// Used only by Export; Children is case-insensitive, so "News" and "news" share one node that
    /// keeps the casing seen first.
    /// </summary>
    private sealed class FolderNode(string name)
    {
        internal string Name { get; } = name;
        internal List<BookmarkEntry> Bookmarks { get; } = [];
        internal Dictionary<string, FolderNode> Children { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    internal static ImportResult Read(string filename)
    {
        using var file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length > MaximumFileBytes)
            throw Invalid("Choose a bookmark HTML file smaller than 5 MiB.");
        using var content = new MemoryStream();
        var chunk = new byte[8192];
        for (int read; (read = file.Read(chunk, 0, chunk.Length)) > 0;)
        {
            if (content.Length + read > MaximumFileBytes) throw Invalid("The bookmark file exceeds 5 MiB.");
            content.Write(chunk, 0, read);
        }
        content.Position = 0;
        // The decoder throws on invalid UTF-8 bytes, and BOM detection lets a byte order mark
        // choose another encoding.
        using var reader = new StreamReader(content, new UTF8Encoding(false, true), true);
        return Parse(reader.ReadToEnd());
    }

    private static ImportResult Parse(string html)
    {
        // folder holds the tag name of the open A or H3, and text is collected only while it is
        // set. pendingFolder is a closed H3 name waiting for its DL. The stack holds one path per
        // open DL, with null for the root list.
        var entries = new List<BookmarkEntry>();
        var folderIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var suffixes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        string? folder = null;
        var folders = new Stack<string?>();
        var text = new StringBuilder();
        string? address = null;
        string? pendingFolder = null;
        bool netscape = false;
        bool root = false;
        int bookmarkCount = 0;
        int folderCount = 0;
        int skipped = 0;
        bool nested = false;
        int renamedFolders = 0;

        for (int index = 0; index < html.Length;)
        {
            if (html[index] != '<')
            {
                var tagStart = html.IndexOf('<', index);
                if (tagStart < 0) tagStart = html.Length;
                if (folder != null)
                {
                    // The limit applies to undecoded text, so entities count at their encoded
                    // length.
                    if (text.Length + tagStart - index > MaximumTextLength)
                        throw Invalid("A bookmark name is too long.");
                    text.Append(html, index, tagStart - index);
                }
                index = tagStart;
                continue;
            }
            // Comments are skipped before FindTagEnd because their bodies may contain quotes or
            // '>' that would confuse tag scanning.
            if (html.AsSpan(index).StartsWith("<!--", StringComparison.Ordinal))
            {
                var commentEnd = html.IndexOf("-->", index + 4, StringComparison.Ordinal);
                if (commentEnd < 0) throw Invalid("The HTML contains an unfinished comment.");
                index = commentEnd + 3;
                continue;
            }
            // FindTagEnd ignores '>' inside quoted attribute values, so an href containing '>'
            // does not end the tag early.
            var tagEnd = FindTagEnd(html, index + 1);
            var raw = html[(index + 1)..tagEnd].Trim();
            index = tagEnd + 1;
            // The DOCTYPE may appear anywhere; its flag is only checked once the scan ends.
            if (raw.StartsWith("!DOCTYPE", StringComparison.OrdinalIgnoreCase))
            {
                netscape |= raw.Contains("NETSCAPE-Bookmark-file-1",
                    StringComparison.OrdinalIgnoreCase);
                continue;
            }
            // Other declarations and processing instructions are dropped, and unknown tags such as
            // DT, p, H1 and META fall through the switch with no effect.
            if (raw.StartsWith('!') || raw.StartsWith('?')) continue;
            var tag = ParseTag(raw);
            switch (tag.Name)
            {
                case "script" or "style":
                    // Scans ahead for the matching close tag and resumes after its '>', so the raw
                    // body is never read as markup or collected as name text.
                    if (!tag.Closing)
                    {
                        // HTML sees both as raw text that can contain markup-looking characters.
                        var end = html.IndexOf("</" + tag.Name, index, StringComparison.OrdinalIgnoreCase);
                        if (end < 0) throw Invalid("The HTML contains an unfinished element.");
                        index = FindTagEnd(html, end + 2) + 1;
                    }
                    break;
                case "a" or "h3":
                    if (!tag.Closing)
                    {
                        // A name must sit inside a DL and cannot open inside another A or H3. Tags
                        // inside a name are ignored, so "<A>foo<b>bar</b></A>" yields "foobar".
                        if (folder != null || folders.Count == 0)
                            throw Invalid("The bookmark structure is incomplete.");
                        // Every H3 must be followed by its own DL before the next A or H3.
                        if (pendingFolder != null) throw Invalid("A folder is missing its bookmark list.");
                        folder = tag.Name;
                        text.Clear();
                        address = tag.Attributes.GetValueOrDefault("href");
                        if (tag.Name == "a" && ++bookmarkCount > MaximumEntries)
                            throw Invalid("Import at most 10,000 bookmarks at a time.");
                        if (tag.Name == "h3" && ++folderCount > MaximumEntries)
                            throw Invalid("Import at most 10,000 folders at a time.");
                        break;
                    }
                    // A closing A or H3 with nothing open, or with the other kind open, is
                    // rejected.
                    if (folder != tag.Name) throw Invalid("A bookmark or folder name is unfinished.");
                    var decodedText = WebUtility.HtmlDecode(text.ToString()).Trim();
                    if (tag.Name == "h3")
                    {
                        if (decodedText.Length == 0) throw Invalid("A bookmark folder has no name.");
                        pendingFolder = decodedText;
                    }
                    else if (TryCanonicalAddress(WebUtility.HtmlDecode(address ?? string.Empty),
                        out var canonical))
                    {
                        // An empty title falls back to the canonical address, and the bookmark
                        // takes the folder path on top of the stack, null at the root.
                        var title = decodedText.Length == 0 ? canonical : decodedText;
                        entries.Add(new BookmarkEntry(title, canonical, folders.Peek()));
                    }
                    else skipped++;
                    folder = null;
                    address = null;
                    break;
                case "dl":
                    if (folder != null) throw Invalid("A bookmark or folder name is unfinished.");
                    if (tag.Closing)
                    {
                        // Closing a list while an H3 still awaits its DL is treated as unbalanced.
                        if (folders.Count == 0 || pendingFolder != null)
                            throw Invalid("The folder lists are unbalanced.");
                        folders.Pop();
                        break;
                    }
                    if (folders.Count >= MaximumDepth)
                        throw Invalid("Bookmark folders are nested too deeply.");
                    string? path;
                    // The first DL becomes the root with a null path, and any later top-level DL
                    // is rejected.
                    if (folders.Count == 0)
                    {
                        if (root || pendingFolder != null)
                            throw Invalid("The HTML has more than one root bookmark list.");
                        path = null;
                        root = true;
                    }
                    else
                    {
                        if (pendingFolder == null)
                            throw Invalid("A nested bookmark list has no folder name.");
                        var parent = folders.Peek();
                        // For example, parent "Work" and folder "Docs" give "Work / Docs", while a
                        // folder directly under the root keeps its bare name "Docs".
                        path = parent == null ? pendingFolder : parent + " / " + pendingFolder;
                        // Count > 1 means a folder's list is already open, so this folder is
                        // nested inside another one.
                        nested |= folders.Count > 1;
                        // Uniqueness applies to the full path, so a second "Docs" under Work
                        // becomes "Work / Docs (2)". Bookmarks inside it use the renamed path, and
                        // only folders whose DL opened are recorded.
                        var unique = UniqueFolderLabel(path, folderIdentities, suffixes);
                        if (unique != path) renamedFolders++;
                        path = unique;
                        if (path.Length > MaximumTextLength)
                            throw Invalid("A bookmark folder path is too long.");
                    }
                    folders.Push(path);
                    pendingFolder = null;
                    break;
            }
        }
        if (!netscape || !root || folders.Count != 0 || folder != null || pendingFolder != null)
            throw Invalid("Choose a complete Netscape bookmark HTML export from Brave, Chrome or Firefox.");
        return new ImportResult(entries, folderIdentities.ToArray(), skipped, nested, renamedFolders);
    }

    /// <summary>
    /// suffixes remembers the next number for each base label, so a third duplicate tries "(3)"
    /// directly. The loop also steps past real folders, e.g. when "X (2)" already exists, a second
    /// "X" becomes "X (3)" and suffixes["X"] becomes 4.
    /// </summary>
    private static string UniqueFolderLabel(string label, HashSet<string> folders,
        Dictionary<string, int> suffixes)
    {
        if (folders.Add(label)) return label;

        var next = suffixes.GetValueOrDefault(label, 2);
        string candidate;
        do
        {
            candidate = label + " (" + next++ + ")";
        }
        while (!folders.Add(candidate));
        suffixes[label] = next;
        return candidate;
    }

    /// <summary>
    /// Starts just after '&lt;' and returns the index of the first '&gt;' outside quotes. An
    /// unmatched quote consumes the rest of the input and ends in the throw.
    /// </summary>
    private static int FindTagEnd(string html, int start)
    {
        char quote = '\0';
        for (int index = start; index < html.Length; index++)
        {
            var character = html[index];
            if (quote != '\0') { if (character == quote) quote = '\0'; }
            else if (character is '"' or '\'') quote = character;
            else if (character == '>') return index;
        }
        throw Invalid("The HTML contains an unfinished tag.");
    }

    /// <summary>
    /// Tag names are lowercased and end at whitespace or '/', so "br/" reads as "br". Only the
    /// first href is kept, and its value is not entity-decoded here.
    /// </summary>
    private static Tag ParseTag(string raw)
    {
        int index = 0;
        bool closing = raw.StartsWith('/');
        if (closing) index++;
        var nameStart = index;
        while (index < raw.Length && !char.IsWhiteSpace(raw[index]) && raw[index] != '/') index++;
        var name = raw[nameStart..index].ToLowerInvariant();
        var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (index < raw.Length)
        {
            while (index < raw.Length && (char.IsWhiteSpace(raw[index]) || raw[index] == '/')) index++;
            var attributeStart = index;
            while (index < raw.Length && !char.IsWhiteSpace(raw[index]) && raw[index] is not '=' and not '/')
                index++;
            // When no name character was consumed (e.g. a stray '='), one character is skipped so
            // the loop always advances.
            if (index == attributeStart) { index++; continue; }
            var attribute = raw[attributeStart..index];
            while (index < raw.Length && char.IsWhiteSpace(raw[index])) index++;
            string value = string.Empty;
            if (index < raw.Length && raw[index] == '=')
            {
                index++;
                while (index < raw.Length && char.IsWhiteSpace(raw[index])) index++;
                if (index < raw.Length && raw[index] is '"' or '\'')
                {
                    char quote = raw[index++];
                    attributeStart = index;
                    while (index < raw.Length && raw[index] != quote) index++;
                    if (index == raw.Length) throw Invalid("The HTML contains an unfinished attribute.");
                    value = raw[attributeStart..index++];
                }
                else
                {
                    attributeStart = index;
                    while (index < raw.Length && !char.IsWhiteSpace(raw[index])) index++;
                    value = raw[attributeStart..index];
                }
            }
            if (attribute.Equals("href", StringComparison.OrdinalIgnoreCase))
                attributes.TryAdd(attribute, value);
        }
        return new Tag(name, closing, attributes);
    }

    /// <summary>Shares the profile's address boundary while accepting valid browser bookmarks,
    /// including Unicode hosts that Chromium/Firefox export in their IDNA form.</summary>
    internal static bool TryCanonicalAddress(string address, out string canonical)
    {
        canonical = string.Empty;
        address = address.Trim();
        if (address.Length == 0 || address.Length > MaximumTextLength) return false;
        if (!address.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !address.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        if (address.Any(character => char.IsControl(character) || char.IsWhiteSpace(character))) return false;
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        if (uri.UserInfo.Length > 0 || uri.Host.Length == 0)
            return false;
        try
        {
            // IdnHost is ASCII/punycode; Uri.AbsoluteUri would keep a Unicode label such as 例え.
            canonical = new UriBuilder(uri) { Host = uri.IdnHost }.Uri.AbsoluteUri;
        }
        catch (UriFormatException) { return false; }
        return true;
    }

    internal static string Export(IEnumerable<BookmarkEntry> bookmarks, IEnumerable<string> folders,
        out int skipped)
    {
        // Listed folders are added first so that folders without bookmarks are still written. A
        // blank Folder places the bookmark in the root list.
        var root = new FolderNode(string.Empty);
        foreach (var folder in folders) AddFolder(root, folder);
        skipped = 0;
        foreach (var bookmark in bookmarks)
        {
            if (!TryCanonicalAddress(bookmark.Address, out var canonical)) { skipped++; continue; }
            var target = string.IsNullOrWhiteSpace(bookmark.Folder) ? root : AddFolder(root, bookmark.Folder);
            // The stored address is replaced with its canonical form, and entries failing
            // validation only increase skipped.
            target.Bookmarks.Add(bookmark with { Address = canonical });
        }
        // This DOCTYPE and the single root DL from WriteFolder satisfy the checks Parse performs
        // at the end.
        var output = new StringBuilder("<!DOCTYPE NETSCAPE-Bookmark-file-1>\n<!-- Exported by Lorrolix -->\n" +
            "<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">\n" +
            "<TITLE>Bookmarks</TITLE>\n<H1>Bookmarks</H1>\n");
        WriteFolder(root, output, 0);
        return output.ToString();
    }

    /// <summary>
    /// Always adds directly under the given node, so "Work / Docs" is exported as one top-level
    /// folder and not rebuilt as nesting.
    /// </summary>
    private static FolderNode AddFolder(FolderNode root, string name)
    {
        if (!root.Children.TryGetValue(name, out var folder))
            root.Children.Add(name, folder = new FolderNode(name));
        return folder;
    }

    /// <summary>
    /// Indents four spaces per depth and encodes addresses, titles and names, so '&amp;' is written
    /// as "&amp;amp;" and Parse decodes it back. Each folder's bookmarks are written before its
    /// child folders.
    /// </summary>
    private static void WriteFolder(FolderNode folder, StringBuilder output, int depth)
    {
        var indent = new string(' ', depth * 4);
        output.Append(indent).Append("<DL><p>\n");
        foreach (var bookmark in folder.Bookmarks)
        {
            output.Append(indent).Append("    <DT><A HREF=\"")
                .Append(WebUtility.HtmlEncode(bookmark.Address)).Append("\">")
                .Append(WebUtility.HtmlEncode(bookmark.Title)).Append("</A>\n");
        }
        foreach (var child in folder.Children.Values)
        {
            output.Append(indent).Append("    <DT><H3>").Append(WebUtility.HtmlEncode(child.Name))
                .Append("</H3>\n");
            WriteFolder(child, output, depth + 1);
        }
        output.Append(indent).Append("</DL><p>\n");
    }

    private sealed record Tag(string Name, bool Closing, Dictionary<string, string> Attributes);
    /// <summary>
    /// Wraps every parse and size failure in InvalidDataException, the single exception type
    /// callers of Read see for bad content.
    /// </summary>
    private static InvalidDataException Invalid(string message) => new(message);
}
