/*
 * Turns captured microphone samples into a recognized track. RecognizeAsync has a native library
 * build a text signature from the 16-bit PCM, clears both buffers whether or not that works, then
 * posts the signature as JSON to a recognition endpoint. The reply is read under a 1 MiB cap and
 * passed to ParseResponse, which yields null when no usable title is found. A single 20-second
 * budget, linked to the caller's token, covers both the native call and the request.
 */
using System.IO;
using System.Buffers;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Lorrolix.Shell;

internal static class MusicRecognitionService
{
    /// <summary>
    /// Shared by every call; redirects are not followed, so a 3xx reply ends up as the non-success
    /// error below.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
    })
    { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Writes signature text into output and returns its byte count; the caller treats zero,
    /// negative or over-capacity counts as failure.
    /// </summary>
    [DllImport("lorrolix_music.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int lorrolix_music_signature([In] short[] samples, int count, [Out] byte[] output, int capacity);

    internal static async Task<RecognizedMusic?> RecognizeAsync(short[] pcm, CancellationToken cancellation)
    {
        // Replacing the parameter with the linked token makes every later step stop on either
        // caller cancellation or the 20-second limit.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        cancellation = timeout.Token;
        var output = new byte[262_144];
        string signature;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // The token only prevents the native call from starting; a call already running is not
            // interrupted.
            var count = await Task.Run(() => lorrolix_music_signature(pcm, pcm.Length, output, output.Length), cancellation).ConfigureAwait(false);
            if (count <= 0 || count > output.Length)
            {
                throw new InvalidOperationException("The audio fingerprint could not be created. Try again with clearer music.");
            }

            signature = Encoding.UTF8.GetString(output, 0, count);
        }
        finally
        {
            // Only the contents can change here, never the array length, so pcm.Length below still
            // gives the clip length.
            MicrophoneSampleCapture.Wipe(pcm);
            Array.Clear(output);
        }

        cancellation.ThrowIfCancellationRequested();
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var address = "https://amp.shazam.com/discovery/v5/en/US/iphone/-/tag/" + Guid.NewGuid().ToString().ToUpperInvariant() + '/' + Guid.NewGuid().ToString().ToUpperInvariant() + "?sync=true";
        // samplems is the clip length in milliseconds; if SampleRate were 16,000, then 160,000
        // samples give 160,000 × 1000 / 16,000 = 10,000.
        var body = JsonSerializer.Serialize(new
        {
            timezone = "Etc/UTC",
            signature = new { uri = signature, samplems = pcm.Length * 1000 / MicrophoneSampleCapture.SampleRate },
            timestamp,
            context = new { },
            geolocation = new { }
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, address)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.TryAddWithoutValidation("User-Agent", "Shazam/14.1.0 Lorrolix/" + ReleaseInfo.Number);
        request.Headers.TryAddWithoutValidation("X-Shazam-Platform", "IPHONE");
        request.Headers.TryAddWithoutValidation("X-Shazam-AppVersion", "14.1.0");
        request.Headers.TryAddWithoutValidation("Accept-Language", "en-US");
        // Returning at the headers lets the body be streamed under the size limit rather than
        // buffered whole.
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("The community recognition service is unavailable (HTTP " + (int)response.StatusCode + "). Try later.");
        }
        // A missing or understated Content-Length passes this check, so the loop below keeps its
        // own running total.
        if (response.Content.Headers.ContentLength > 1_048_576)
        {
            throw new InvalidDataException("Recognition response exceeded its limit.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var buffer = new byte[8_192];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so memory never exceeds 1,048,576 bytes: with 1,044,480
            // already held, an 8,192-byte read throws.
            if (memory.Length + read > 1_048_576)
            {
                throw new InvalidDataException("Recognition response exceeded its limit.");
            }
            await memory.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
        }
        using var json = JsonDocument.Parse(memory.ToArray(), new JsonDocumentOptions { MaxDepth = 32 });
        return ParseResponse(json.RootElement);
    }

    /// <summary>
    /// A blank or missing title yields null even if other fields exist; missing artist or artwork
    /// become empty strings, and artwork prefers "coverarthq" over "coverart".
    /// </summary>
    internal static RecognizedMusic? ParseResponse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("track", out var track) || track.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var title = Text(track, "title");
        var artist = Text(track, "subtitle");
        var artwork = string.Empty;
        if (track.TryGetProperty("images", out var images) && images.ValueKind == JsonValueKind.Object)
        {
            foreach (var name in new[] { "coverarthq", "coverart" })
            {
                if (images.TryGetProperty(name, out var address) && address.ValueKind == JsonValueKind.String && MemoryMusicArtwork.TryRemoteAddress(address.GetString(), out var uri))
                {
                    artwork = uri!.AbsoluteUri;
                    break;
                }
            }
        }
        return string.IsNullOrWhiteSpace(title) ? null : new RecognizedMusic(title, artist, artwork);
    }

    /// <summary>
    /// Gives the string value cut to 256 characters, or empty when the key is absent, not a string,
    /// or null; a 300-character title keeps its first 256.
    /// </summary>
    private static string Text(JsonElement element, string key) =>
        element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? (value.GetString() ?? string.Empty)[..Math.Min(value.GetString()?.Length ?? 0, 256)] : string.Empty;
}
