/*
 * Rewrites third-party YouTube embed player responses inside a CefSharp response filter. Applies
 * decides whether a request qualifies. AdFilter collects the whole body over repeated Filter
 * calls, builds its output once input stops, then streams it out in pieces sized to the buffer CEF
 * offers. Prune returns null whenever nothing changed, which makes the filter emit the original
 * bytes.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using CefSharp;

namespace Lorrolix.Shell;

// Bei YouTube-Embeds auf fremden Seiten wird die Player-Antwort
// (/youtubei/v1/player) gepuffert, als JSON geparst und um die Anzeigeschlüssel
// bereinigt. Ist sie zu groß, kein JSON-Objekt oder ohne Anzeigedaten, geht sie
// unverändert weiter.
internal static class YouTubeEmbedAds
{
    internal sealed class AdFilter(string url) : IResponseFilter
    {
        private string address = url;
        private readonly MemoryStream received = new();
        private byte[]? output;
        private int written;
        private bool tooLarge;

        public bool InitFilter() => true;

        public FilterStatus Filter(Stream? dataIn, out long dataInRead,
            Stream? dataOut, out long dataOutWritten)
        {
            dataInRead = 0;
            dataOutWritten = 0;
            if (dataIn is not null && dataIn.Length > 0 && output is null)
            {
                dataInRead = dataIn.Length;
                // Once the total would pass 8 MiB, pruning is skipped and the body later goes out
                // unchanged.
                if (received.Length + dataIn.Length > MaximumBytes)
                    tooLarge = true;
                dataIn.CopyTo(received);
                return FilterStatus.NeedMoreData;
            }
            if (output is null)
            {
                var original = received.ToArray();
                var pruned = tooLarge ? null : Prune(original);
                output = pruned ?? original;
                ShieldTrace.Step(address,
                    pruned is null ? "youtube embed player: no ads" : "youtube embed player: ads removed",
                    System.Diagnostics.Stopwatch.StartNew());
            }
            if (dataOut is null)
                return FilterStatus.Done;

            // A 10,000-byte output with a 4,096-byte buffer goes out as 4,096, 4,096 and 1,808
            // bytes over three calls.
            var chunk = (int)Math.Min(dataOut.Length, output.Length - written);
            dataOut.Write(output, written, chunk);
            written += chunk;
            dataOutWritten = chunk;
            return written >= output.Length ? FilterStatus.Done : FilterStatus.NeedMoreData;
        }

        public void Dispose() => received.Dispose();
    }

    private static readonly string[] AdKeys =
    [
        "adPlacements", "playerAds", "adSlots", "adBreakHeartbeatParams"
    ];
    private const int MaximumBytes = 8 * 1024 * 1024;

    internal static bool IsYouTubeHost(string host) =>
        host == "youtube.com" || host == "youtube-nocookie.com" ||
        host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".youtube-nocookie.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requests from pages hosted on YouTube itself are left alone.
    /// </summary>
    internal static bool Applies(string url, string pageHost) =>
        Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
        parsed.Scheme == "https" && IsYouTubeHost(parsed.Host) &&
        parsed.AbsolutePath == "/youtubei/v1/player" && !IsYouTubeHost(pageHost);

    internal static byte[]? Prune(byte[] body)
    {
        try
        {
            if (JsonNode.Parse(body) is not JsonObject root) return null;
            var removed = false;
            // The |= lets every ad key be removed rather than stopping at the first.
            foreach (var key in AdKeys)
                removed |= root.Remove(key);
            if (!removed) return null;
            using var result = new MemoryStream();
            // Disposing the writer flushes it before ToArray reads the stream.
            using (var writer = new Utf8JsonWriter(result))
                root.WriteTo(writer);
            return result.ToArray();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
