/*
 * Holds a titled research export with its sources and page annotations.
 */
namespace Lorrolix.Shell;

internal sealed record ResearchExportDocument(
    string Title,
    IReadOnlyList<SourceReference> Sources,
    IReadOnlyList<PageAnnotation> Annotations);
