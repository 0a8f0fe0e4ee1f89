namespace Lorrolix.Shell;

/// <summary>Finds a saved quote on the current page and shows it.</summary>
internal interface IAnnotationAnchorResolver
{
    Task<bool> RevealAsync(PageIdentity page, QuoteAnchor anchor, CancellationToken cancellationToken);
}
