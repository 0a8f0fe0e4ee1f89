using System.Windows.Media;
using System.Windows.Threading;

namespace Lorrolix.Shell;

/// <summary>
/// A running icon lookup for one page, from FaviconService.Request. Disposing it cancels the
/// lookup and drops its late result.
/// </summary>
internal interface IFavicon : IDisposable
{
    /// <summary>
    /// The cached icon (or the globe) until the lookup ends, then the icon it found; changed on
    /// the dispatcher that made the request.
    /// </summary>
    ImageSource Icon { get; }
}

/// <summary>The icon lookup FaviconService.Request starts; its result is set on the given dispatcher.</summary>
internal sealed class FaviconRequest : IFavicon
{
    private readonly CancellationTokenSource cancellation;
    private int disposed;

    internal FaviconRequest(ImageSource icon, Dispatcher dispatcher, CancellationToken cancellationToken,
        Func<CancellationToken, Task<ImageSource>> resolve)
    {
        Icon = icon;
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _ = CompleteAsync(dispatcher, resolve(cancellation.Token));
    }

    public ImageSource Icon { get; private set; }

    private async Task CompleteAsync(Dispatcher dispatcher, Task<ImageSource> lookup)
    {
        var icon = await lookup.ConfigureAwait(false);
        await dispatcher.InvokeAsync(() =>
        {
            if (Volatile.Read(ref disposed) == 0) Icon = icon;
        });
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        cancellation.Cancel();
        cancellation.Dispose();
    }
}
