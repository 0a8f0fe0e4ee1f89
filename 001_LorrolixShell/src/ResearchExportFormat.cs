/*
 * Enumerates export formats for research output: Markdown, HTML and JSON.
 */
namespace Lorrolix.Shell;

internal enum ResearchExportFormat
{
    Markdown,
    Html,
    Json,
}
