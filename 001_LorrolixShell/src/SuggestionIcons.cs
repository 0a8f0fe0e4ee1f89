/*
 * Maps typed text from the address box to an icon: a bundled logo when the text resolves to one of
 * a fixed table of known sites, the shared favicon cache for other web addresses, and a drawn
 * magnifier for searches. SiteAddress turns the query into an absolute http or https address or
 * null, and ForQuery and BundledWebsiteIcon then match that address's host against the table.
 * Bundled logos are decoded lazily, once per site, and frozen so one image can be shared.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows;

namespace Lorrolix.Shell;

/// <summary>Recognized website logos plus the global favicon cache for unknown sites.</summary>
internal static class SuggestionIcons
{
    private sealed record Site(string Address, string[] Hosts, string[] Names, string Asset)
    {
        /// <summary>
        /// Lazy defers decoding each logo until it is first requested, then reuses that image for
        /// every later lookup of the site.
        /// </summary>
        internal Lazy<ImageSource> Icon { get; } = new(() => LoadBundledIcon(Asset));
    }

    private static readonly Site[] Sites =
    [
        new("https://www.youtube.com/", ["youtube.com", "youtu.be"], ["youtube", "you tube", "yotube", "yt"], "youtube.ico"),
        new("https://mail.google.com/", ["mail.google.com", "gmail.com"], ["gmail", "google mail"], "gmail.ico"),
        new("https://github.com/", ["github.com"], ["github", "git hub"], "github.png"),
        new("https://discord.com/", ["discord.com", "discord.gg"], ["discord"], "discord.ico"),
        new("https://www.reddit.com/", ["reddit.com", "redd.it"], ["reddit"], "reddit.png"),
        new("https://www.roblox.com/", ["roblox.com"], ["roblox"], "roblox.ico"),
        new("https://open.spotify.com/", ["spotify.com"], ["spotify"], "spotify.ico")
    ];
    /// <summary>
    /// Built once when the class initializes, so every search suggestion shares one frozen image.
    /// </summary>
    private static readonly ImageSource SearchIcon = CreateSearchIcon();

    /// <summary>Exact bundled logo for a resolved well-known start or login URL.</summary>
    internal static ImageSource? BundledWebsiteIcon(string address) =>
        Sites.FirstOrDefault(candidate => MatchesHost(address, candidate))?.Icon.Value;

    public static ImageSource ForQuery(string query, FaviconService favicons)
    {
        var address = SiteAddress(query);
        // Null means the text is treated as a search rather than a site.
        if (address is null) return SearchIcon;
        var known = Sites.FirstOrDefault(candidate => MatchesHost(address, candidate));
        // A bundled logo takes precedence, and the favicon cache is consulted only for hosts
        // outside the table.
        return known?.Icon.Value ?? favicons.GetCached(address, synchronousPreference: false);
    }

    /// <summary>Resolves a well-known site name/alias or explicitly valid URL only.</summary>
    public static string? SiteAddress(string query)
    {
        var typed = query.Trim();
        // Case-insensitive match against each alias, or the alias followed by " login", " sign in"
        // or " signin", so typing an alias plus " Login" resolves to that site's fixed start
        // address.
        var site = Sites.FirstOrDefault(site => site.Names.Any(alias => typed.Equals(alias, StringComparison.OrdinalIgnoreCase) || typed.Equals(alias + " login", StringComparison.OrdinalIgnoreCase) || typed.Equals(alias + " sign in", StringComparison.OrdinalIgnoreCase) || typed.Equals(alias + " signin", StringComparison.OrdinalIgnoreCase)));
        if (site is not null) return site.Address;
        // Text the router classifies as a search never becomes an address, even if it would parse
        // as a URL.
        if (NavigationRouter.IsSearch(typed)) return null;
        // Only absolute http or https results count; any other scheme, such as file, yields null.
        return Uri.TryCreate(NavigationRouter.Resolve(typed), UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http"
            ? uri.AbsoluteUri : null;
    }

    /// <summary>
    /// A host matches itself or any subdomain; the leading dot stops "notexample.com" from matching
    /// "example.com". IdnHost compares the ASCII (punycode) form of the host.
    /// </summary>
    private static bool MatchesHost(string address, Site site) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && site.Hosts.Any(host => uri.IdnHost.Equals(host, StringComparison.OrdinalIgnoreCase)
                                  || uri.IdnHost.EndsWith("." + host, StringComparison.OrdinalIgnoreCase));

    private static ImageSource LoadBundledIcon(string asset)
    {
        try
        {
            StreamResourceInfo? resource = Application.GetResourceStream(new Uri($"pack://application:,,,/assets/site-icons/{asset}"));
            // A missing resource falls back to the globe icon.
            if (resource is null) return FaviconService.GlobeIcon;
            using var stream = resource.Stream;
            // Picks the frame whose width is closest to 32 pixels: for 16, 32 and 48 the distances
            // are 16, 0 and 16, so 32 wins; for a 16/48 tie, the stable OrderBy keeps the earlier
            // frame.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                .Frames.OrderBy(frame => Math.Abs(frame.PixelWidth - 32)).First();
            // Freezing lets the cached image be shared across threads.
            frame.Freeze();
            return frame;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or InvalidOperationException or ArgumentException or FormatException or COMException)
        {
            // Only these decode and resource failures degrade to the globe icon; any other
            // exception propagates to the caller.
            return FaviconService.GlobeIcon;
        }
    }

    private static ImageSource CreateSearchIcon()
    {
        // A grey 1.5-wide round-capped pen draws a magnifier: a circle of radius 4.5 centred at
        // (6.5, 6.5) and a handle from (10, 10) to (14, 14).
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(170, 170, 170)), 1.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(null, pen, new EllipseGeometry(new Point(6.5, 6.5), 4.5, 4.5)));
        drawing.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M10,10 L14,14")));
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }
}
