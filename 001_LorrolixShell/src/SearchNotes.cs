/*
 * Turns typed text that carries a bang into the address of a site search. TryMatch trims the
 * input, splits it on spaces and takes the trigger from the first word or, failing that, the last.
 * It returns the matching Note with the other words rejoined as the query. Resolve passes that
 * pair to Note.Address, which fills the template or falls back to Home when the query is empty.
 * Lookups go through ByTrigger, a case-insensitive index built once from the All table when the
 * type initializes, and List hands out All itself in declaration order; after initialization
 * nothing here changes.
 */
namespace Lorrolix.Shell;

// DuckDuckGo-style bang (!) templates: prefix a search with a site bang and the query is
// fed straight into that site - "!yt lofi" opens a YouTube search, "!r neural nets" a Reddit
// search, "!gh lorrolix" a GitHub search.  A bang with nothing after it goes to the note's
// home page.  The bang may also trail the query.

/// <summary>
/// Site bangs the startpage and the URL box understand - "!yt lofi" opens a YouTube
/// search, "!gh lorrolix" a GitHub search.  A bang leads the rest or trails it; a known
/// bang in the first word wins over one in the last.
/// </summary>
public static class SearchNotes
{
    /// <summary>Every known bang, in a stable order.</summary>
    public static IReadOnlyList<Note> List => All;

    /// <summary>
    /// Finds a bang in <paramref name="input"/>: the first word if it is a `!` and a
    /// known bang, otherwise the last word if it is one; every other word is the query -
    /// "cats in hats" for "!g cats in hats", "bonjour" for "bonjour !tr".
    /// </summary>
    public static bool TryMatch(string? input, out Note note, out string query)
    {
        // Out parameters must be set before any return, so both start at a value for the failure
        // paths. On false the note is null despite its non-nullable type, so callers must test the
        // result before touching it.
        note = null!;
        // Empty rather than null, so a caller that reads the query after a false result still gets
        // a usable string.
        query = string.Empty;
        // Null input stays null through the conditional access and is caught by the emptiness test
        // below. Trim removes leading and trailing whitespace of any kind, not just spaces.
        var text = input?.Trim();
        // Three cheap rejections come before any splitting: blank text, text over 2048 characters,
        // and text with no '!' anywhere. The '!' test only shows that a bang might exist; "a!b"
        // passes here and is rejected later because no word starts with a known trigger.
        if (string.IsNullOrEmpty(text) || text.Length > 2048 || !text.Contains('!'))
            return false;
        // Only the space character separates words, and RemoveEmptyEntries collapses runs of
        // spaces, so "!g   cats" yields two words. A tab is not a separator, so "!g\tcats" stays
        // one word whose trigger text "g\tcats" matches nothing, and the call returns false.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return false;

        // Position of the trigger word, which is left out of the query below; it is either 0 or
        // the last index.
        int index;
        // The first word is tried before the last, so with "!yt !r cats" the leading bang wins and
        // "!r cats" becomes the query. The last word is tried only when there are at least two
        // words, because a single word is both first and last. An unknown bang in front does not
        // stop the search: "!zz cats !g" still matches on "!g", with "!zz cats" as the query. A
        // failed first check leaves note null, and the second call overwrites it.
        if (IsTrigger(words[0], out note))
            index = 0;
        else if (words.Length > 1 && IsTrigger(words[^1], out note))
            index = words.Length - 1;
        else
            return false;

        // Every word but the trigger is rejoined with single spaces, so "!g  cats   hats" gives
        // "cats hats". Only the one position is skipped, so a second bang stays in the query as
        // plain text. Trim still matters because split words can carry tabs or other whitespace at
        // their ends: "!g \tcats" gives "\tcats" before trimming and "cats" after. A lone bang
        // such as "!g" leaves an empty query.
        query = string.Join(' ', words.Where((_, position) => position != index)).Trim();
        // True is returned even for an empty query; Address then yields the note's Home instead of
        // a search URL.
        return true;
    }

    /// <summary>Resolves anything in <paramref name="input"/> a bang is in to its target address - null when not.</summary>
    public static string? Resolve(string? input)
        => TryMatch(input, out var note, out var query) ? note.Address(query) : null;

    /// <summary>
    /// A token counts as a trigger only if it is longer than one character, starts with '!', and
    /// the rest is a known key. A bare "!" fails the length test, and "!!g" looks up "!g", which is
    /// not a key.
    /// </summary>
    private static bool IsTrigger(string token, out Note note)
    {
        // Set first because the short-circuiting && below can return false before TryGetValue ever
        // assigns the out parameter.
        note = null!;
        // The lookup ignores case, so "!YT" and "!yt" find the same note. On a miss TryGetValue
        // leaves note at its default, null; the null-forgiving operator only quiets the nullable
        // warning and changes nothing at run time.
        return token.Length > 1 && token[0] == '!' && ByTrigger.TryGetValue(token[1..], out note!);
    }

    /// <summary>
    /// One bang: the template escapes the query into the usual percent-escaped form,
    /// Home is the site's root - the URL the plain bang opens.
    /// </summary>
    public sealed record Note(string Trigger, string Name, string Template, string Home)
    {
        /// <summary>The address a query goes to - the plain bang falls back to the site's home page.</summary>
        public string Address(string query) => query.Length > 0
            ? Template.Replace("{query}", Uri.EscapeDataString(query), StringComparison.Ordinal)
            : Home;
    }

    /// <summary>
    /// Each Trigger is the text after the '!', stored without it. Address replaces the literal
    /// "{query}" in Template with the query escaped by Uri.EscapeDataString, so "cats in hats"
    /// becomes "cats%20in%20hats". The match is ordinal, so the placeholder must be written exactly
    /// like that. Templates without the placeholder send every query to the same fixed address.
    /// Several sites appear under more than one trigger as aliases. This array must stay declared
    /// above ByTrigger, because static initializers run in textual order and ByTrigger reads All.
    /// </summary>
    private static readonly Note[] All =
    {
        // Search.
        new("g", "Google", "https://www.google.com/search?q={query}", "https://www.google.com/"),
        new("b", "Brave Search", "https://search.brave.com/search?q={query}", "https://search.brave.com/"),
        new("brave", "Brave Search", "https://search.brave.com/search?q={query}", "https://search.brave.com/"),
        new("d", "DuckDuckGo", "https://duckduckgo.com/?q={query}", "https://duckduckgo.com/"),
        new("ddg", "DuckDuckGo", "https://duckduckgo.com/?q={query}", "https://duckduckgo.com/"),
        new("bing", "Bing", "https://www.bing.com/search?q={query}", "https://www.bing.com/"),
        new("sp", "Startpage", "https://www.startpage.com/do/search?q={query}", "https://www.startpage.com/"),
        new("ecosia", "Ecosia", "https://www.ecosia.org/search?q={query}", "https://www.ecosia.org/"),
        new("qw", "Qwant", "https://www.qwant.com/?q={query}", "https://www.qwant.com/"),
        new("mojeek", "Mojeek", "https://www.mojeek.com/search?q={query}", "https://www.mojeek.com/"),
        new("yandex", "Yandex", "https://yandex.com/search/?text={query}", "https://yandex.com/"),
        new("gi", "Google Images", "https://www.google.com/search?tbm=isch&q={query}", "https://images.google.com/"),
        new("gn", "Google News", "https://news.google.com/search?q={query}", "https://news.google.com/"),
        new("gs", "Google Scholar", "https://scholar.google.com/scholar?q={query}", "https://scholar.google.com/"),
        new("bi", "Brave Images", "https://search.brave.com/images?q={query}", "https://search.brave.com/images"),
        new("bn", "Brave News", "https://search.brave.com/news?q={query}", "https://search.brave.com/news"),
        new("bv", "Brave Videos", "https://search.brave.com/videos?q={query}", "https://search.brave.com/videos"),
        new("chatgpt", "ChatGPT", "https://chatgpt.com/?q={query}", "https://chatgpt.com/"),
        new("gpt", "ChatGPT", "https://chatgpt.com/?q={query}", "https://chatgpt.com/"),
        new("claude", "Claude", "https://claude.ai/new?q={query}", "https://claude.ai/"),
        new("perplexity", "Perplexity", "https://www.perplexity.ai/search?q={query}", "https://www.perplexity.ai/"),
        new("ppx", "Perplexity", "https://www.perplexity.ai/search?q={query}", "https://www.perplexity.ai/"),
        new("wa", "WolframAlpha", "https://www.wolframalpha.com/input?i={query}", "https://www.wolframalpha.com/"),

        // Video.
        new("yt", "YouTube", "https://www.youtube.com/results?search_query={query}", "https://www.youtube.com/"),
        new("youtube", "YouTube", "https://www.youtube.com/results?search_query={query}", "https://www.youtube.com/"),
        new("ytm", "YouTube Music", "https://music.youtube.com/search?q={query}", "https://music.youtube.com/"),
        new("tw", "Twitch", "https://www.twitch.tv/search?term={query}", "https://www.twitch.tv/"),
        new("twitch", "Twitch", "https://www.twitch.tv/search?term={query}", "https://www.twitch.tv/"),
        new("kick", "Kick", "https://kick.com/search?query={query}", "https://kick.com/"),
        new("vimeo", "Vimeo", "https://vimeo.com/search?q={query}", "https://vimeo.com/"),
        new("nf", "Netflix", "https://www.netflix.com/search?q={query}", "https://www.netflix.com/"),
        new("netflix", "Netflix", "https://www.netflix.com/search?q={query}", "https://www.netflix.com/"),

        // Audio.
        new("spotify", "Spotify", "https://open.spotify.com/search/{query}", "https://open.spotify.com/"),
        new("sc", "SoundCloud", "https://soundcloud.com/search?q={query}", "https://soundcloud.com/"),
        new("genius", "Genius", "https://genius.com/search?q={query}", "https://genius.com/"),
        new("bc", "Bandcamp", "https://bandcamp.com/search?q={query}", "https://bandcamp.com/"),

        // Entertainment.
        new("imdb", "IMDb", "https://www.imdb.com/find/?q={query}", "https://www.imdb.com/"),
        new("lb", "Letterboxd", "https://letterboxd.com/search/{query}/", "https://letterboxd.com/"),
        new("mal", "MyAnimeList", "https://myanimelist.net/search/all?q={query}", "https://myanimelist.net/"),
        new("anilist", "AniList", "https://anilist.co/search/anime?search={query}", "https://anilist.co/"),

        // Social.
        new("r", "Reddit", "https://www.reddit.com/search/?q={query}", "https://www.reddit.com/"),
        new("reddit", "Reddit", "https://www.reddit.com/search/?q={query}", "https://www.reddit.com/"),
        new("x", "X", "https://x.com/search?q={query}", "https://x.com/"),
        new("twitter", "X", "https://x.com/search?q={query}", "https://x.com/"),
        new("bsky", "Bluesky", "https://bsky.app/search?q={query}", "https://bsky.app/"),
        new("ig", "Instagram", "https://www.instagram.com/explore/search/keyword/?q={query}", "https://www.instagram.com/"),
        new("fb", "Facebook", "https://www.facebook.com/search/top?q={query}", "https://www.facebook.com/"),
        new("tt", "TikTok", "https://www.tiktok.com/search?q={query}", "https://www.tiktok.com/"),
        new("tiktok", "TikTok", "https://www.tiktok.com/search?q={query}", "https://www.tiktok.com/"),
        new("pin", "Pinterest", "https://www.pinterest.com/search/pins/?q={query}", "https://www.pinterest.com/"),
        new("li", "LinkedIn", "https://www.linkedin.com/search/results/all/?keywords={query}", "https://www.linkedin.com/"),
        new("threads", "Threads", "https://www.threads.net/search?q={query}", "https://www.threads.net/"),
        new("hn", "Hacker News", "https://hn.algolia.com/?q={query}", "https://news.ycombinator.com/"),
        new("quora", "Quora", "https://www.quora.com/search?q={query}", "https://www.quora.com/"),
        new("discord", "Discord", "https://discord.com/servers?query={query}", "https://discord.com/app"),

        // Reference.
        new("w", "Wikipedia", "https://en.wikipedia.org/wiki/Special:Search?search={query}", "https://en.wikipedia.org/"),
        new("wiki", "Wikipedia", "https://en.wikipedia.org/wiki/Special:Search?search={query}", "https://en.wikipedia.org/"),
        new("wde", "Wikipedia (German)", "https://de.wikipedia.org/wiki/Special:Search?search={query}", "https://de.wikipedia.org/"),
        new("wt", "Wiktionary", "https://en.wiktionary.org/wiki/Special:Search?search={query}", "https://en.wiktionary.org/"),
        new("wc", "Wikimedia Commons", "https://commons.wikimedia.org/w/index.php?search={query}", "https://commons.wikimedia.org/"),
        new("dict", "Merriam-Webster", "https://www.merriam-webster.com/dictionary/{query}", "https://www.merriam-webster.com/"),
        new("ud", "Urban Dictionary", "https://www.urbandictionary.com/define.php?term={query}", "https://www.urbandictionary.com/"),
        new("thes", "Thesaurus.com", "https://www.thesaurus.com/browse/{query}", "https://www.thesaurus.com/"),
        new("etym", "Etymonline", "https://www.etymonline.com/search?q={query}", "https://www.etymonline.com/"),
        new("archive", "Internet Archive", "https://archive.org/search?query={query}", "https://archive.org/"),
        new("wb", "Wayback Machine", "https://web.archive.org/web/*/{query}", "https://web.archive.org/"),
        new("britannica", "Britannica", "https://www.britannica.com/search?query={query}", "https://www.britannica.com/"),
        new("fandom", "Fandom", "https://www.fandom.com/?s={query}", "https://www.fandom.com/"),

        // Translate.
        new("tr", "Google Translate", "https://translate.google.com/?sl=auto&tl=en&text={query}", "https://translate.google.com/"),
        new("gt", "Google Translate", "https://translate.google.com/?sl=auto&tl=en&text={query}", "https://translate.google.com/"),
        new("deepl", "DeepL", "https://www.deepl.com/translator#auto/en/{query}", "https://www.deepl.com/translator"),
        new("leo", "LEO dictionary", "https://dict.leo.org/englisch-deutsch/{query}", "https://dict.leo.org/"),
        new("linguee", "Linguee", "https://www.linguee.com/english-german/search?query={query}", "https://www.linguee.com/"),

        // Science.
        new("scholar", "Google Scholar", "https://scholar.google.com/scholar?q={query}", "https://scholar.google.com/"),
        new("arxiv", "arXiv", "https://arxiv.org/search/?query={query}&searchtype=all", "https://arxiv.org/"),
        new("pubmed", "PubMed", "https://pubmed.ncbi.nlm.nih.gov/?term={query}", "https://pubmed.ncbi.nlm.nih.gov/"),
        new("khan", "Khan Academy", "https://www.khanacademy.org/search?page_search_query={query}", "https://www.khanacademy.org/"),
        new("quizlet", "Quizlet", "https://quizlet.com/search?query={query}", "https://quizlet.com/"),
        new("desmos", "Desmos", "https://www.desmos.com/calculator", "https://www.desmos.com/calculator"),

        // Developer.
        new("mdn", "MDN Web Docs", "https://developer.mozilla.org/en-US/search?q={query}", "https://developer.mozilla.org/"),
        new("w3", "W3Schools", "https://www.w3schools.com/search/search.php?q={query}", "https://www.w3schools.com/"),
        new("gh", "GitHub", "https://github.com/search?q={query}", "https://github.com/"),
        new("github", "GitHub", "https://github.com/search?q={query}", "https://github.com/"),
        new("gl", "GitLab", "https://gitlab.com/search?search={query}", "https://gitlab.com/"),
        new("so", "Stack Overflow", "https://stackoverflow.com/search?q={query}", "https://stackoverflow.com/"),
        new("npm", "npm", "https://www.npmjs.com/search?q={query}", "https://www.npmjs.com/"),
        new("pypi", "PyPI", "https://pypi.org/search/?q={query}", "https://pypi.org/"),
        new("crates", "crates.io", "https://crates.io/search?q={query}", "https://crates.io/"),
        new("docsrs", "Docs.rs", "https://docs.rs/releases/search?query={query}", "https://docs.rs/"),
        new("nuget", "NuGet", "https://www.nuget.org/packages?q={query}", "https://www.nuget.org/"),
        new("msdocs", "Microsoft Learn", "https://learn.microsoft.com/en-us/search/?terms={query}", "https://learn.microsoft.com/"),
        new("caniuse", "Can I use", "https://caniuse.com/?search={query}", "https://caniuse.com/"),
        new("dh", "Docker Hub", "https://hub.docker.com/search?q={query}", "https://hub.docker.com/"),
        new("hf", "Hugging Face", "https://huggingface.co/search/full-text?q={query}", "https://huggingface.co/"),

        // Shopping.
        new("a", "Amazon", "https://www.amazon.com/s?k={query}", "https://www.amazon.com/"),
        new("amazon", "Amazon", "https://www.amazon.com/s?k={query}", "https://www.amazon.com/"),
        new("ade", "Amazon.de", "https://www.amazon.de/s?k={query}", "https://www.amazon.de/"),
        new("auk", "Amazon.co.uk", "https://www.amazon.co.uk/s?k={query}", "https://www.amazon.co.uk/"),
        new("ebay", "eBay", "https://www.ebay.com/sch/i.html?_nkw={query}", "https://www.ebay.com/"),
        new("ali", "AliExpress", "https://www.aliexpress.com/wholesale?SearchText={query}", "https://www.aliexpress.com/"),
        new("etsy", "Etsy", "https://www.etsy.com/search?q={query}", "https://www.etsy.com/"),
        new("walmart", "Walmart", "https://www.walmart.com/search?q={query}", "https://www.walmart.com/"),
        new("ikea", "IKEA", "https://www.ikea.com/us/en/search/?q={query}", "https://www.ikea.com/"),
        new("idealo", "idealo", "https://www.idealo.de/preisvergleich/MainSearchProductCategory.html?q={query}", "https://www.idealo.de/"),

        // Gaming.
        new("steam", "Steam", "https://store.steampowered.com/search/?term={query}", "https://store.steampowered.com/"),
        new("roblox", "Roblox", "https://www.roblox.com/discover/?Keyword={query}", "https://www.roblox.com/"),
        new("epic", "Epic Games Store", "https://store.epicgames.com/browse?q={query}", "https://store.epicgames.com/"),
        new("gog", "GOG", "https://www.gog.com/en/games?query={query}", "https://www.gog.com/"),
        new("nexus", "Nexus Mods", "https://www.nexusmods.com/search/?gsearch={query}", "https://www.nexusmods.com/"),
        new("cf", "CurseForge", "https://www.curseforge.com/search?search={query}", "https://www.curseforge.com/"),
        new("modrinth", "Modrinth", "https://modrinth.com/mods?q={query}", "https://modrinth.com/"),
        new("mcwiki", "Minecraft Wiki", "https://minecraft.wiki/?search={query}", "https://minecraft.wiki/"),
        new("ign", "IGN", "https://www.ign.com/search?q={query}", "https://www.ign.com/"),
        new("speedrun", "speedrun.com", "https://www.speedrun.com/search?q={query}", "https://www.speedrun.com/"),

        // Maps, news, media.
        new("m", "Google Maps", "https://www.google.com/maps/search/{query}", "https://www.google.com/maps"),
        new("maps", "Google Maps", "https://www.google.com/maps/search/{query}", "https://www.google.com/maps"),
        new("osm", "OpenStreetMap", "https://www.openstreetmap.org/search?query={query}", "https://www.openstreetmap.org/"),
        new("weather", "Weather", "https://www.timeanddate.com/weather/?query={query}", "https://www.timeanddate.com/weather/"),
        new("flights", "Google Flights", "https://www.google.com/travel/flights?q={query}", "https://www.google.com/travel/flights"),
        new("booking", "Booking.com", "https://www.booking.com/searchresults.html?ss={query}", "https://www.booking.com/"),
        new("news", "Google News", "https://news.google.com/search?q={query}", "https://news.google.com/"),
        new("bbc", "BBC", "https://www.bbc.co.uk/search?q={query}", "https://www.bbc.com/"),
        new("guardian", "The Guardian", "https://www.theguardian.com/search?q={query}", "https://www.theguardian.com/"),
        new("reuters", "Reuters", "https://www.reuters.com/site-search/?query={query}", "https://www.reuters.com/"),
        new("verge", "The Verge", "https://www.theverge.com/search?q={query}", "https://www.theverge.com/"),
        new("unsplash", "Unsplash", "https://unsplash.com/s/photos/{query}", "https://unsplash.com/"),
        new("pexels", "Pexels", "https://www.pexels.com/search/{query}/", "https://www.pexels.com/"),
        new("dribbble", "Dribbble", "https://dribbble.com/search/{query}", "https://dribbble.com/"),
        new("behance", "Behance", "https://www.behance.net/search/projects?search={query}", "https://www.behance.net/"),
        new("giphy", "GIPHY", "https://giphy.com/search/{query}", "https://giphy.com/"),
        new("icons", "Iconify", "https://icon-sets.iconify.design/?query={query}", "https://icon-sets.iconify.design/"),
        new("fonts", "Google Fonts", "https://fonts.google.com/?query={query}", "https://fonts.google.com/"),

        // Google Workspace and cloud.
        new("gmail", "Gmail", "https://mail.google.com/mail/u/0/#search/{query}", "https://mail.google.com/"),
        new("drive", "Google Drive", "https://drive.google.com/drive/search?q={query}", "https://drive.google.com/"),
        new("docs", "Google Docs", "https://docs.google.com/document/u/0/?q={query}", "https://docs.google.com/"),
        new("cal", "Google Calendar", "https://calendar.google.com/calendar/r/search?q={query}", "https://calendar.google.com/"),
        // Mail's web page takes no query - the bang still lands on the inbox.
        new("outlook", "Outlook", "https://outlook.live.com/mail/0/", "https://outlook.live.com/"),
        new("notion", "Notion", "https://www.notion.so/", "https://www.notion.so/"),

        // Tools and utilities.
        new("whois", "Whois", "https://who.is/whois/{query}", "https://who.is/"),
        new("dns", "DNS lookup", "https://dnschecker.org/#A/{query}", "https://dnschecker.org/"),
        new("down", "Down for everyone?", "https://downforeveryoneorjustme.com/{query}", "https://downforeveryoneorjustme.com/"),
        new("speed", "Speed test", "https://fast.com/", "https://fast.com/"),
        new("cc", "Currency converter", "https://www.xe.com/currencyconverter/convert/?Amount=1&From=EUR&To=USD", "https://www.xe.com/"),
        new("time", "Time and date", "https://www.timeanddate.com/worldclock/?query={query}", "https://www.timeanddate.com/worldclock/"),
        new("qr", "QR code", "https://api.qrserver.com/v1/create-qr-code/?size=300x300&data={query}", "https://goqr.me/"),

        // This project's own sites.
        new("lorrolix", "Lorrolix", "https://browser-home.example/", "https://browser-home.example/"),
        new("fenvevik", "Fenvevik Network", "https://network-home.example/", "https://network-home.example/"),
    };

    /// <summary>
    /// Grouping first keeps the build from failing, because ToDictionary throws on a duplicate key,
    /// and keys compared ignoring case would make entries such as "YT" and "yt" collide. Within
    /// each group First keeps the earliest entry in All, so when triggers repeat, the one higher in
    /// the table wins. Both calls must use the same case-insensitive comparer. Otherwise
    /// differently cased triggers would form separate groups and then clash as dictionary keys.
    /// </summary>
    private static readonly Dictionary<string, Note> ByTrigger = All
        .GroupBy(note => note.Trigger, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
}
