using System.IO;
using System.Text.RegularExpressions;
using CefSharp;
using CefSharp.Handler;

namespace Lorrolix.Shell;

internal static class AmbientBackgroundResources {
    internal const string Scheme = "lorrolix-bg", Host = "gif";
    /// <summary>
    /// Upper size limit in bytes. Create refuses empty files and any file larger than this.
    /// </summary>
    internal const long MaximumBytes = 26214400;
    /// <summary>
    /// Rebuilt on every read from the application base directory, so it gives a file URI ending in
    /// Pages/start.html. Same compares frame addresses against it.
    /// </summary>
    internal static string StartAddress => new Uri(Path.Combine(AppContext.BaseDirectory, "Pages", "start.html")).AbsoluteUri;

    /// <summary>
    /// The anchored pattern rejects uppercase hex, other extensions and any '/' or '\'. An accepted
    /// name therefore cannot point outside a single flat file name.
    /// </summary>
    internal static bool IsAssetName(string? name)
        => name is not null && Regex.IsMatch(name, "^[a-f0-9]{64}\\.gif$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Gives null for any name that fails IsAssetName, so a URL is never built for an unchecked
    /// name.
    /// </summary>
    internal static string? GifUrl(string? name) => IsAssetName(name) ? $"{Scheme}://{Host}/{name}" : null;

    /// <summary>
    /// All three must hold: the frame is the main frame, and both addresses match the start address
    /// under Same.
    /// </summary>
    internal static bool TrustedFrame(string? frameAddress, string? topAddress, bool isMain, string? startAddress)
        => isMain && Same(frameAddress, startAddress) && Same(topAddress, startAddress);

    internal static string? AssetFromRequest(string? address, string? method) {
        if (method != "GET" || !Uri.TryCreate(address, UriKind.Absolute, out var uri)
            || uri.Scheme != Scheme || uri.Host != Host || uri.UserInfo.Length != 0 || !uri.IsDefaultPort
            || uri.Query.Length != 0 || uri.Fragment.Length != 0) {
            return null;
        }
        // AbsolutePath always begins with "/", so the slice drops only that character. A nested
        // path such as /x/name.gif leaves a '/' in the name, and IsAssetName then rejects it.
        var name = uri.AbsolutePath[1..];
        return IsAssetName(name) && uri.AbsolutePath == "/" + name ? name : null;
    }

    /// <summary>
    /// Both addresses must be absolute file URIs, and the actual one must have no query.
    /// GetLeftPart(Path) removes fragments, so start.html#top still matches start.html, and case is
    /// ignored.
    /// </summary>
    internal static bool Same(string? actual, string? expected)
        => Uri.TryCreate(actual, UriKind.Absolute, out var actualUri) && Uri.TryCreate(expected, UriKind.Absolute, out var expectedUri)
           && actualUri.IsFile && expectedUri.IsFile && actualUri.Query.Length == 0
           && string.Equals(actualUri.GetLeftPart(UriPartial.Path), expectedUri.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase);

    internal sealed class NormalContextHandler : RequestContextHandler {
        protected override void OnRequestContextInitialized(IRequestContext requestContext) => Initialize(requestContext);

        internal static void Initialize(IRequestContext requestContext) {
            // A failed registration is only logged. The context keeps working without the GIF
            // scheme.
            if (!requestContext.RegisterSchemeHandlerFactory(Scheme, Host, new GifFactory())) {
                CrashLog.Write("Homepage GIF resource scheme could not register", null, null);
            }
            // Set before the check so the log has a reason when CanSetPreference is false and
            // SetPreference never runs.
            var preferenceError = "not settable";
            if (!requestContext.CanSetPreference("download_bubble.partial_view_enabled")
                || !requestContext.SetPreference("download_bubble.partial_view_enabled", false, out preferenceError)) {
                CrashLog.Write("Chromium download bubble could not be turned off", null, preferenceError);
            }
        }
    }

    private sealed class GifFactory : ISchemeHandlerFactory {
        public IResourceHandler? Create(IBrowser? browser, IFrame? frame, string schemeName, IRequest? request) {
            if (browser is null || frame is null || browser.IsDisposed || frame.IsDisposed || !frame.IsValid
                || !TrustedFrame(frame.Url, frame.Url, frame.IsMain, StartAddress)
                || AssetFromRequest(request!.Url, request.Method) is not { } assetName) return null;

            FileStream? stream = null;
            try {
                // Only a resolved file URI is accepted. A null result or any other scheme declines
                // the request.
                var uri = ModsMediaStore.Resolve(assetName);
                if (uri?.IsFile != true) return null;
                stream = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length <= 0 || stream.Length > MaximumBytes) {
                    stream.Dispose();
                    return null;
                }
                // Reads the six signature bytes, which must be GIF87a or GIF89a, then rewinds so
                // the handler streams the file from its first byte.
                var header = new byte[6];
                var read = stream.Read(header, 0, header.Length);
                stream.Position = 0;
                if (read != header.Length || header[0] != (byte)'G' || header[1] != (byte)'I' || header[2] != (byte)'F'
                    || header[3] != (byte)'8' || header[4] is not 0x37 and not 0x39 || header[5] != (byte)'a') {
                    stream.Dispose();
                    return null;
                }
                // The true argument passes disposal of the stream to the handler. no-store
                // prevents caching of the response and nosniff prevents content-type sniffing.
                return new ResourceHandler("image/gif", stream, true, null) {
                    Headers = {
                        ["Access-Control-Allow-Origin"] = "null",
                        ["Cache-Control"] = "no-store",
                        ["X-Content-Type-Options"] = "nosniff"
                    }
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) {
                stream?.Dispose();
                return null;
            }
        }
    }
}
