using System.IO;

namespace Lorrolix.Shell;

/// <summary>
/// Normalizes a web address or a local file handed over by another application.
/// </summary>
internal static class ExternalLaunch
{
    internal const string UrlSwitch = "lorrolix-url";

    internal static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Quotes are stripped between two trims, so ` "C:\a b.html" ` becomes `C:\a b.html`.
        var value = raw.Trim().Trim('"').Trim();
        const int maximumLength = 8192;   // bounds a hostile or runaway argument
        if (value.Length is 0 or > maximumLength) return null;
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                return uri.AbsoluteUri;
            // Any scheme other than http or https is accepted only as a file address naming an
            // existing file.
            return uri.IsFile && File.Exists(uri.LocalPath) ? uri.AbsoluteUri : null;
        }
        try
        {
            // Relative paths are rejected. File-system errors give null instead of failing the
            // launch.
            return Path.IsPathFullyQualified(value) && File.Exists(value)
                ? new Uri(Path.GetFullPath(value)).AbsoluteUri : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { return null; }
    }

    /// <summary>
    /// First usable web address in a command line's non-switch arguments.
    /// </summary>
    internal static string? FromPositional(IEnumerable<string> arguments) =>
        arguments.Where(argument => !argument.StartsWith('-'))
            .Select(Normalize)
            .FirstOrDefault(url => url is not null);
}
