/*
 * Turns omnibox text into the address a tab should open. Resolve tries, in order, a non-null
 * result from SearchNotes.Resolve, then a bare host (a domain, localhost or an IP literal, with an
 * optional port and path), then an explicitly schemed URL. Anything else becomes a search URL
 * built from a template holding {query}. It returns null for empty input, for the listed non-web
 * schemes, for supported schemes that fail to parse, and for unknown schemes followed by slashes.
 * IsSearch reports whether Resolve fell through to that search URL.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Lorrolix.Shell;

/// <summary>Resolves omnibox text to a browsable address, or to <c>null</c> when the input looks like a search query.</summary>
public static class NavigationRouter
{
    /// <summary>Brave remains the default. The legacy host is only accepted on input, then replaced by a supported provider.</summary>
    public const string DefaultSearchEndpoint = "https://" + "search.brave.com/search?q={0}";
    internal const string LegacySearchTemplate = "https://" + "search.lorrolix.network/?q={query}";
    public const string DuckDuckGoSearchTemplate = "https://" + "duckduckgo.com/?q={query}";
    public const string BingSearchTemplate = "https://" + "www.bing.com/search?q={query}";
    public const string GoogleSearchTemplate = "https://" + "www.google.com/search?q={query}";
    /// <summary>
    /// This is static readonly rather than const, so SearchProviderName has to match it with a
    /// guard instead of a constant pattern.
    /// </summary>
    public static readonly string DefaultSearchTemplate = DefaultSearchEndpoint.Replace("{0}", "{query}", StringComparison.Ordinal);

    public static string SearchProviderName(string template) => template switch
    {
        _ when template == DefaultSearchTemplate => "Brave",
        DuckDuckGoSearchTemplate => "DuckDuckGo",
        GoogleSearchTemplate => "Google",
        BingSearchTemplate => "Bing",
        _ => "your search provider"
    };

    public static bool IsSearch(string input, string? searchEndpoint = null)
    {
        var value = input?.Trim();
        if (string.IsNullOrEmpty(value)) return false;
        var resolved = Resolve(value, searchEndpoint);
        // A null result counts as not a search. "cats" matches the template with "cats"
        // substituted, while "example.com" resolves to an https address.
        return resolved != null && string.Equals(
            resolved,
            (searchEndpoint ?? DefaultSearchTemplate).Replace("{query}", Uri.EscapeDataString(value), StringComparison.Ordinal),
            StringComparison.Ordinal);
    }

    public static string? Resolve(string input, string? searchEndpoint = null)
    {
        var value = input?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        if (SearchNotes.Resolve(value) is { } noteUri) return noteUri;

        // Bare addresses are tried before scheme parsing because "localhost:8080" also fits scheme
        // syntax. It would otherwise reach the unknown-scheme branch and become a search.
        if (TryResolveBareAddress(value, out var bareAddress)) return bareAddress;

        if (TryGetScheme(value, out var scheme))
        {
            switch (scheme.ToLowerInvariant())
            {
                case "http":
                case "https":
                    // Text with this scheme that is not an absolute http or https URI with a host
                    // yields null rather than a search.
                    return Uri.TryCreate(value, UriKind.Absolute, out var webUri) &&
                        webUri.Host.Length > 0 &&
                        (webUri.Scheme == Uri.UriSchemeHttp || webUri.Scheme == Uri.UriSchemeHttps)
                        ? webUri.AbsoluteUri : null;
                case "file":
                case "about":
                    return Uri.TryCreate(value, UriKind.Absolute, out var externalUri) &&
                        string.Equals(externalUri.Scheme, scheme, StringComparison.OrdinalIgnoreCase)
                        ? externalUri.AbsoluteUri : null;
                case "ftp":
                case "ftps":
                case "data":
                case "sftp":
                case "blob":
                case "edge":
                case "javascript":
                case "vbscript":
                case "mailto":
                case "intent":
                case "chrome":
                case "tel":
                case "sms":
                case "ssh":
                case "wss":
                case "ws":
                case "chrome-extension":
                    // Scheme-like words are almost always search text.
                    // Only explicit, supported schemes are addresses.
                    return null;
                case "view-source":
                    // The inner address after the first colon must be http or https with a host,
                    // and the prefix is added back in lowercase.
                    var inner = value[(value.IndexOf(':') + 1)..].Trim();
                    return Uri.TryCreate(inner, UriKind.Absolute, out var viewUri) &&
                        viewUri.Host.Length > 0 &&
                        (viewUri.Scheme == Uri.UriSchemeHttp || viewUri.Scheme == Uri.UriSchemeHttps)
                        ? "view-source:" + viewUri.AbsoluteUri : null;
                default:
                    // After an unknown scheme, leading slashes or backslashes yield null, while
                    // text like "define:word" breaks out to the search step.
                    var unknownAfterScheme = value[(scheme!.Length + 1)..];
                    if (unknownAfterScheme.StartsWith("//", StringComparison.Ordinal) ||
                        unknownAfterScheme.StartsWith("\\\\", StringComparison.Ordinal)) return null;
                    break;
            }
        }

        // The whole trimmed input is escaped, so "a b&c" becomes "a%20b%26c".
        return (searchEndpoint ?? DefaultSearchTemplate).Replace("{query}", Uri.EscapeDataString(value), StringComparison.Ordinal);
    }

    private static bool TryResolveBareAddress(string value, out string? address)
    {
        address = null;
        var suffixIndex = value.IndexOfAny(['/', '?', '#']);
        var authority = suffixIndex < 0 ? value : value[..suffixIndex];
        var suffix = suffixIndex < 0 ? string.Empty : value[suffixIndex..];
        if (authority.Length == 0)
            return false;

        string host;
        string port;
        if (authority[0] == '[')
        {
            var close = authority.IndexOf(']');
            if (close < 0 || !TryNormalizeIpv6(authority[1..close], out host))
                return false;
            port = authority[(close + 1)..];
        }
        else
        {
            var firstColon = authority.IndexOf(':');
            if (firstColon >= 0 && firstColon != authority.LastIndexOf(':'))
            {
                if (!TryNormalizeIpv6(authority, out host))
                    return false;
                port = string.Empty;
            }
            else
            {
                var candidateHost = firstColon < 0 ? authority : authority[..firstColon];
                port = firstColon < 0 ? string.Empty : authority[firstColon..];
                if (!TryNormalizeHost(candidateHost, out host))
                    return false;
            }
        }

        // localhost and IP literals get http and all other hosts get https. Trim removes IPv6
        // brackets so the literal can be parsed.
        var scheme = host == "localhost" ||
            IPAddress.TryParse(host.Trim('[', ']'), out _)
                ? Uri.UriSchemeHttp : Uri.UriSchemeHttps;
        // The assembled URI must parse back with the same scheme and a non-empty host.
        if (!IsValidPort(port) ||
            !Uri.TryCreate($"{scheme}://{host}{port}{suffix}", UriKind.Absolute, out var uri) ||
            uri.Scheme != scheme || uri.Host.Length == 0)
            return false;
        address = uri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Domains go through IdnMapping with STD3 rules, which throws ArgumentException on disallowed
    /// characters. The result is lowercased and a trailing root dot is kept.
    /// </summary>
    private static bool TryNormalizeHost(string value, out string host)
    {
        host = string.Empty;
        if (string.Equals(value, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            host = "localhost";
            return true;
        }
        if (IPAddress.TryParse(value, out var address))
        {
            // IPAddress.TryParse also accepts shorthand like "1.2", so exactly four dotted parts
            // are required. "1.2" is refused here, and Resolve then searches it.
            if (address.AddressFamily != AddressFamily.InterNetwork ||
                value.Split('.').Length != 4)
                return false;
            host = address.ToString();
            return true;
        }

        var fullyQualified = value.EndsWith('.');
        var unicode = fullyQualified ? value[..^1] : value;
        string ascii;
        try
        {
            ascii = new IdnMapping { UseStd3AsciiRules = true }
                .GetAscii(unicode);
        }
        catch (ArgumentException)
        {
            return false;
        }
        // A domain may have at most 253 characters and at least two labels, so a single word like
        // "intranet" is searched. Each label must be 1 to 63 ASCII letters, digits or hyphens,
        // with no hyphen at either end.
        if (ascii.Length == 0 || ascii.Length > 253)
            return false;
        var labels = ascii.Split('.');
        if (labels.Length < 2)
            return false;
        foreach (var part in labels)
        {
            if (part.Length == 0 || part.Length > 63 ||
                part[0] == '-' || part[^1] == '-')
                return false;
            foreach (var character in part)
            {
                if (!IsAsciiLetter(character) &&
                    character is not (>= '0' and <= '9' or '-'))
                    return false;
            }
        }

        // Requiring a letter in the last label keeps numeric strings like "1.2.3.4.5" from
        // counting as domains.
        if (!labels[^1].Any(IsAsciiLetter))
            return false;

        host = ascii.ToLowerInvariant() + (fullyQualified ? "." : string.Empty);
        return true;
    }

    private static bool TryNormalizeIpv6(string value, out string host)
    {
        host = string.Empty;
        if (!IPAddress.TryParse(value, out var address) ||
            address.AddressFamily != AddressFamily.InterNetworkV6)
            return false;
        host = "[" + address + "]";
        return true;
    }

    /// <summary>
    /// The port part is either empty or a colon followed only by digits (no sign or spaces under
    /// NumberStyles.None), up to 65535. ":" and ":99999" both fail.
    /// </summary>
    private static bool IsValidPort(string value) =>
        value.Length == 0 || (value[0] is ':' && int.TryParse(
            value.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture,
            out var port) && port <= ushort.MaxValue);

    /// <summary>
    /// A scheme is an ASCII letter followed by letters, digits, '+', '-' or '.', up to the first
    /// colon. "c++:x" has one; "1a:b" and ":x" do not.
    /// </summary>
    private static bool TryGetScheme(string value, out string scheme)
    {
        scheme = string.Empty;
        var separator = value.IndexOf(':');
        if (separator < 1)
            return false;

        if (!IsAsciiLetter(value[0]))
            return false;

        for (var index = 1; index < separator; index++)
        {
            var character = value[index];
            if (!IsAsciiLetter(character) && character is not (>= '0' and <= '9' or '+' or '-' or '.'))
                return false;
        }

        scheme = value[..separator];
        return true;
    }

    private static bool IsAsciiLetter(char value) =>
        value is >= 'a' and <= 'z' || value is >= 'A' and <= 'Z';
}
