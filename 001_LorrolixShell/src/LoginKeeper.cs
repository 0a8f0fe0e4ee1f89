/*
 * Declares a store that saves, lists by page address and deletes annotations, and a controller
 * that saves and reveals them asynchronously.
 */
namespace Lorrolix.Shell;

internal interface IPageAnnotationStore
{
    PageAnnotation Save(PageAnnotation annotation);
    System.Collections.Generic.IReadOnlyList<PageAnnotation> ForPage(string address);
    void Delete(string id);
}

internal interface IPageNotesController
{
    /// <summary>
    /// Besides the annotation, each save carries a captured page identity, a temporary flag and a
    /// clear generation number.
    /// </summary>
    System.Threading.Tasks.Task<PageAnnotation> SaveAsync(
        PageAnnotation annotation,
        PageIdentity capturedPage,
        bool temporary,
        int clearGeneration,
        System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task<bool> RevealAsync(
        PageAnnotation annotation,
        bool openSource,
        System.Threading.CancellationToken cancellationToken);
}
