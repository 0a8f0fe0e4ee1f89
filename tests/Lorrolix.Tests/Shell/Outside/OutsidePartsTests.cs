/*
 * Exercises two pieces that reach outside the program. The shipped update helper script must hash
 * to the SHA-256 pin in AutomaticUpdateDeployment's configuration. TrustedFilterDownload.SendAsync
 * must follow redirects itself on a local HTTP server, pass every hop through the caller's check,
 * and stop after five redirects.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Outside;

public class OutsidePartsTests
{
    [Fact]
    public void ShippedUpdateHelperMatchesItsPin()
    {
        // The shell's output (copied here with it) holds the helper where AutomaticUpdateBackend reads it.
        var helper = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Update", "update-helper.ps1"));
        // Convert.ToHexString gives uppercase hex, so the pin is compared as uppercase hex text.
        Assert.Equal(AutomaticUpdateDeployment.Configuration!.HelperSha256, Convert.ToHexString(SHA256.HashData(helper)));
    }

    [Fact]
    public async Task FilterDownloadFollowsCheckedRedirectsToTheListOnALocalServer()
    {
        // Binding port 0 picks a free loopback port, which is then handed to HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // /hop/N redirects to /hop/N-1; /hop/0 answers with a list naming the caller's agent.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // The last path segment is the remaining hop count. The relative Location N-1
                // resolves against /hop/, so /hop/5 leads to /hop/4 and so on down to /hop/0.
                var hops = int.Parse(context.Request.Url!.Segments[^1]);
                if (hops > 0) { context.Response.StatusCode = 302; context.Response.RedirectLocation = (hops - 1).ToString(); }
                else await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("! " + context.Request.UserAgent + "\n||ads.example^"));
                context.Response.Close();
            }
        });
        // Automatic redirects are off, so SendAsync, not the handler, must follow each 302 and run
        // the check on it.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var checkedHops = new List<string>();
        // Starting at /hop/5 gives five redirects plus the final request, so the check sees six
        // addresses and the last is /hop/0. The body echoes the User-Agent that SendAsync sent.
        using var response = await TrustedFilterDownload.SendAsync(client, new Uri($"http://127.0.0.1:{port}/hop/5"),
            address => { checkedHops.Add(address); return new Uri(address); }, default);
        Assert.Equal("! Lorrolix-FilterUpdater/1.0\n||ads.example^", await response.Content.ReadAsStringAsync());
        Assert.Equal(6, checkedHops.Count);
        Assert.EndsWith("/hop/0", checkedHops[^1]);
        // A sixth redirect is one too many.
        await Assert.ThrowsAsync<InvalidDataException>(() => TrustedFilterDownload.SendAsync(
            client, new Uri($"http://127.0.0.1:{port}/hop/6"), address => new Uri(address), default));
    }
}
