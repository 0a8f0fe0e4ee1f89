namespace Lorrolix.Shell;

/// <summary>
/// Search links join artist and title with a space and escape them as one query.
/// </summary>
internal sealed record RecognizedMusic(string Title, string Artist, string ArtworkUrl = "")
{
    internal string YouTube =>
        "https://www.youtube.com/results?search_query="
        + Uri.EscapeDataString(Artist + " " + Title);

    internal string Spotify =>
        "https://open.spotify.com/search/"
        + Uri.EscapeDataString(Artist + " " + Title);
}
