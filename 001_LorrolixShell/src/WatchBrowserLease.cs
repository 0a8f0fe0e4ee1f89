using System.Windows;
using CefSharp;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

/// <summary>
/// The throwaway browser a Watch check reads its page in: a fresh in-memory session with no
/// cookies or saved logins, in a hidden window off screen, closed again after the check.
/// </summary>
internal sealed class WatchBrowserLease(MainWindow owner, BrowserServices services)
{
    private readonly CancellationTokenSource closing = new();
    private Window? host;
    private TabSession? session;

    internal ChromiumWebBrowser View { get; private set; } = null!;

    /// <summary>Loads address and returns once the page has finished loading.</summary>
    internal async Task OpenAsync(string address, CancellationToken cancellation)
    {
        session = services.Sessions.Create(true);
        View = new ChromiumWebBrowser { RequestContext = session.Context };
        host = new Window
        {
            Owner = owner, Content = View, Width = 1280, Height = 900, Left = -32000, Top = -32000,
            WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false,
        };
        var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The event comes on the engine's thread; Address is read on the dispatcher.
        View.LoadingStateChanged += (_, e) => { if (!e.IsLoading) View.Dispatcher.BeginInvoke(() => { if (View.Address is { Length: > 0 }) loaded.TrySetResult(); }); };
        host.Show();
        View.Load(address);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation, closing.Token);
        using (stop.Token.Register(() => loaded.TrySetCanceled(stop.Token))) await loaded.Task;
    }

    /// <summary>Closes the browser and its window and throws its session away.</summary>
    internal Task CloseAsync()
    {
        closing.Cancel();
        host?.Close();
        host = null;
        if (View is { IsDisposed: false }) View.Dispose();
        session?.Dispose();
        session = null;
        return Task.CompletedTask;
    }

    /// <summary>Stops a check that is still loading; the checker then closes the lease.</summary>
    internal void RequestClose() => closing.Cancel();
}
