/*
 * Contract for a cancellable asynchronous check of a release endpoint.
 */
namespace Lorrolix.Shell;

internal interface IReleaseFeedClient
{
    System.Threading.Tasks.Task<UpdateCheckResult> CheckAsync(
        System.Uri endpoint,
        System.Threading.CancellationToken cancellationToken);
}
