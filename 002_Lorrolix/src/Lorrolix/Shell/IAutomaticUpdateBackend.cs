/*
 * Declares an update backend contract: a configured flag, plus cancellable check, download and
 * restart-preparation steps, and a restart.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lorrolix.Shell;

internal interface IAutomaticUpdateBackend
{
    public bool Configured { get; }

    public Task<bool> CheckAsync(CancellationToken cancellation);

    public Task DownloadAsync(CancellationToken cancellation);

    public Task PrepareRestartAsync(CancellationToken cancellation);

    /// <summary>
    /// Unlike the other steps, restart is synchronous and takes no cancellation token.
    /// </summary>
    public void Restart();
}
