/*
 * Downloads a filter list by GET and follows at most five redirects by hand. Every address, the
 * first included, goes through the caller's validate delegate before it is requested. Redirect
 * responses are disposed, and the final response is returned with only its headers read, leaving
 * its body to the caller.
 */
using System.Net.Http;
using System.IO;

namespace Lorrolix.Shell;

internal static class TrustedFilterDownload
{
    internal static async Task<HttpResponseMessage> SendAsync(
        HttpClient client,
        Uri initial,
        Func<string, Uri> validate,
        CancellationToken cancellation)
    {
        var destination = validate(initial.AbsoluteUri);
        var redirects = 0;
        while (true)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, destination);
            request.Headers.UserAgent.ParseAdd("Lorrolix-FilterUpdater/1.0");
            var response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellation)
                .ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (status is not (301 or 302 or 303 or 307 or 308))
                return response;

            using (response)
            {
                if (redirects++ >= 5 || response.Headers.Location is not Uri next)
                    throw new InvalidDataException("Filter redirect limit exceeded or destination missing.");
                // A relative Location resolves against the current address.
                destination = validate(new Uri(destination, next).AbsoluteUri);
            }
        }
    }
}
