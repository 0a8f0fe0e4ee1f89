/*
 * Builds an export document from chosen sources and their page annotations, renders it as indented
 * JSON, HTML or Markdown within fixed limits, and writes the result to a stream or a file.
 * BuildPreview drops duplicate sources by address and keeps only the annotations of sources it
 * kept. Render checks every limit again, so a document built or changed elsewhere is still checked
 * before any text is made. Export and Save both go through Render. ExportAsync takes text that is
 * already rendered and writes it through a temporary file, moving that file into place only if the
 * caller's check still passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lorrolix.Shell;

internal static class ResearchExportService
{
    /// <summary>
    /// 2 MiB. During rendering it is compared with the builder's character count, and at the end,
    /// and in ExportAsync, with the UTF-8 byte count.
    /// </summary>
    internal const int MaximumBytes = 2 * 1024 * 1024;

    internal static ResearchExportDocument BuildPreview(IEnumerable<SourceReference> sources,
        IEnumerable<PageAnnotation> notes)
    {
        // Sources whose address PageAnnotationStore.TryAddress rejects are dropped first. Then, of
        // entries with the same ordinal address, only the first one met is kept.
        SourceReference[] selected = sources.Where(s => PageAnnotationStore.TryAddress(s.Address, out _))
            .GroupBy(s => s.Address, StringComparer.Ordinal).Select(g => g.First()).ToArray();
        // The cap of 100 counts sources after filtering and duplicate removal, and matches the cap
        // that Render enforces.
        if (selected.Length > 100) throw new InvalidOperationException("Choose at most 100 sources.");
        HashSet<string> addresses = selected.Select(s => s.Address).ToHashSet(StringComparer.Ordinal);
        return new ResearchExportDocument("Research sources", selected, notes.Where(n => addresses.Contains(n.Source.Address)).ToArray());
    }

    internal static string Render(ResearchExportDocument document, ResearchExportFormat format)
    {
        // A single failing check rejects the whole document. Every annotation must match a listed
        // source by exact address.
        if (document.Title.Length > 200 || document.Sources.Count > 100 || document.Annotations.Count > 2000 ||
            document.Sources.Any(s => !PageAnnotationStore.TryAddress(s.Address, out _) || s.Title.Length > 512 ||
                s.Author?.Length > 200 || s.PublishedDate?.Length > 100) ||
            document.Annotations.Any(n => document.Sources.All(s => s.Address != n.Source.Address) ||
                n.Anchor.Exact.Length > 4000 || n.Note.Length > 8000))
            throw new InvalidOperationException("The export exceeds its limits or contains an unsupported source.");
        string text;
        // JSON output has schemaVersion 1 and skips the per-source loop and its length check, so
        // only the final byte count limits it.
        if (format == ResearchExportFormat.Json)
            text = JsonSerializer.Serialize(new { schemaVersion = 1, document.Title, document.Sources, document.Annotations }, new JsonSerializerOptions { WriteIndented = true });
        else
        {
            // The HTML header sets a Content-Security-Policy of default-src 'none', which blocks
            // every resource except inline styles. The title is encoded in both the title element
            // and the heading.
            StringBuilder b = new(format == ResearchExportFormat.Html
                ? "<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'\"><title>"
                  + Html(document.Title) + "</title><style>body{max-width:860px;margin:40px auto;padding:20px;font:16px/1.6 system-ui;color:#161616}blockquote{border-left:3px solid #999;padding-left:16px}a{overflow-wrap:anywhere}article{break-inside:avoid}pre{white-space:pre-wrap}</style><body><h1>" + Html(document.Title) + "</h1>"
                : "# " + Markdown(document.Title) + "\n\n");
            foreach (SourceReference source in document.Sources)
            {
                // A blank author or date becomes "Unknown". The access time uses the "u" universal
                // sortable format.
                string facts = "Author: " + (string.IsNullOrWhiteSpace(source.Author) ? "Unknown" : source.Author)
                    + "; Publication date: " + (string.IsNullOrWhiteSpace(source.PublishedDate) ? "Unknown" : source.PublishedDate)
                    + "; Accessed: " + source.AccessedAt.ToString("u");
                if (format == ResearchExportFormat.Html)
                    b.Append("<article><h2>").Append(Html(source.Title)).Append("</h2><a href=\"").Append(Html(source.Address)).Append("\">").Append(Html(source.Address)).Append("</a><p>").Append(Html(facts)).Append("</p>");
                else
                    b.Append("## ").Append(Markdown(source.Title)).Append("\n\n").Append(Markdown(source.Address)).Append("\n\n").Append(Markdown(facts)).Append("\n\n");
                // Each source scans every annotation, and its notes appear in the order they have
                // in document.Annotations.
                foreach (PageAnnotation note in document.Annotations.Where(n => n.Source.Address == source.Address))
                {
                    if (format == ResearchExportFormat.Html)
                        b.Append("<blockquote><pre>").Append(Html(note.Anchor.Exact)).Append("</pre></blockquote><pre>").Append(Html(note.Note)).Append("</pre>");
                    else
                        b.Append(string.Join("\n", note.Anchor.Exact.Split('\n').Select(line => "> " + Markdown(line.TrimEnd('\r'))))).Append("\n\n").Append(Markdown(note.Note)).Append("\n\n");
                }
                if (format == ResearchExportFormat.Html) b.Append("</article>");
                // This early stop after each source counts UTF-16 characters, not bytes. The check
                // below decides the final result.
                if (b.Length > MaximumBytes) throw new InvalidOperationException("The export exceeds 2 MiB.");
            }
            if (format == ResearchExportFormat.Html) b.Append("</body></html>");
            text = b.ToString();
        }
        // Multibyte characters can push the byte count over the limit even when the character
        // count is under it. For example, 1.5 million two-byte characters come to 3 MB.
        if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidOperationException("The export exceeds 2 MiB of UTF-8 text.");
        return text;
    }

    /// <summary>The export text of document in format, as Render makes it.</summary>
    internal static string Export(ResearchExportDocument document, ResearchExportFormat format) => Render(document, format);

    /// <summary>
    /// The title as the export uses it: control characters removed, trimmed and cut to 200
    /// characters; the prepared document's own title when the text is blank.
    /// </summary>
    internal static string PreparedTitle(string? text, ResearchExportDocument prepared)
    {
        var title = new string((text ?? "").Where(character => !char.IsControl(character)).ToArray()).Trim();
        return title.Length == 0 ? prepared.Title : title.Length > 200 ? title[..200] : title;
    }

    /// <summary>The file extension of format: html, json, or md for Markdown.</summary>
    internal static string Extension(ResearchExportFormat format) =>
        format == ResearchExportFormat.Html ? "html" : format == ResearchExportFormat.Json ? "json" : "md";

    /// <summary>Writes the export of document to output as UTF-8.</summary>
    internal static void Save(ResearchExportDocument document, Stream output, ResearchExportFormat format) =>
        output.Write(Encoding.UTF8.GetBytes(Render(document, format)));

    internal static async Task ExportAsync(string text, string destination, bool overwrite, Func<bool> current, CancellationToken token)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length > MaximumBytes) throw new InvalidOperationException("The export exceeds 2 MiB.");
        string path = Path.GetFullPath(destination);
        // The temporary file sits beside the target, and its random name keeps concurrent exports
        // apart. CreateNew throws if that name already exists.
        string temporary = path + ".lorrolix-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                // Flush(true) pushes the bytes to disk before the move, so the target never
                // receives a partly written file.
                using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
                token.ThrowIfCancellationRequested();
                // The current check runs after the write and just before the move. If it returns
                // false, the export cancels and the target stays untouched.
                if (!current()) throw new OperationCanceledException("The source library changed.");
                // When overwrite is false, Move throws if the target already exists.
                File.Move(temporary, path, overwrite);
            }, token);
        }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } }
    }

    /// <summary>
    /// Null becomes an empty string before encoding.
    /// </summary>
    internal static string Html(string? text) => WebUtility.HtmlEncode(text ?? "");

    /// <summary>
    /// Backslashes are escaped first so that the backslashes added later are not doubled. Angle
    /// brackets become entities instead of escapes.
    /// </summary>
    internal static string Markdown(string text) => text.Replace("\\", "\\\\").Replace("`", "\\`").Replace("*", "\\*")
        .Replace("_", "\\_").Replace("[", "\\[").Replace("]", "\\]").Replace("<", "&lt;").Replace(">", "&gt;").Replace("#", "\\#");
}
