namespace Lorrolix.Shell;

/// <summary>Well-known websites offered while typing in the address bar and on the start page.</summary>
internal static class WebsiteSuggestions
{
    internal sealed record Website(string Name, string Address)
    {
        /// <summary>The host without "www.", as the suggestion row shows it.</summary>
        internal string BareHost => new Uri(Address).Host.Replace("www.", "", StringComparison.Ordinal);
    }

    private static readonly Website[] Sites =
    [
        new("YouTube", "https://www.youtube.com/"), new("Wikipedia", "https://www.wikipedia.org/"),
        new("GitHub", "https://github.com/"), new("Reddit", "https://www.reddit.com/"),
        new("Gmail", "https://mail.google.com/"), new("Outlook", "https://outlook.live.com/"),
        new("Google Maps", "https://maps.google.com/"), new("Google Drive", "https://drive.google.com/"),
        new("Amazon", "https://www.amazon.com/"), new("Netflix", "https://www.netflix.com/"),
        new("Spotify", "https://open.spotify.com/"), new("SoundCloud", "https://soundcloud.com/"),
        new("Stack Overflow", "https://stackoverflow.com/"), new("LinkedIn", "https://www.linkedin.com/"),
        new("Instagram", "https://www.instagram.com/"), new("Facebook", "https://www.facebook.com/"),
        new("X", "https://x.com/"), new("Twitch", "https://www.twitch.tv/"),
        new("BBC", "https://www.bbc.com/"), new("Khan Academy", "https://www.khanacademy.org/"),
        new("Duolingo", "https://www.duolingo.com/"), new("OpenStreetMap", "https://www.openstreetmap.org/")
    ];

    /// <summary>Up to two sites whose name or host begins with the typed text (two characters or more).</summary>
    internal static IEnumerable<Website> Match(string? text)
    {
        var typed = (text ?? "").Trim();
        if (typed.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) typed = typed[4..];
        if (typed.Length < 2) return [];
        return Sites.Where(site => site.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
            || site.BareHost.StartsWith(typed, StringComparison.OrdinalIgnoreCase)).Take(2);
    }
}
