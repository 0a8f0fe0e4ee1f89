/*
 * Validates music-site addresses, matches browsed pages to a chosen music source and reads player
 * state from JSON. SourceUrl turns a source choice into a start address, and RequireCustomUrl
 * checks custom entries. Matches resolves that address again and compares it with a navigated page
 * by host and port. ProviderForAddress sorts hosts into provider names. SameScope compares
 * private-mode sessions. MusicPlaybackState.Read turns a script's JSON object into a capped,
 * defaulted record.
 */
using System.Text.Json;

namespace Lorrolix.Shell;

internal static class MusicPlaybackPolicy
{
	internal static string SourceUrl(string source, string customUrl) =>
		source switch
		{
			"spotify" => "https://open.spotify.com/",
			"apple" => "https://music.apple.com/",
			"custom" => RequireCustomUrl(customUrl),
			_ => throw new ArgumentException("Choose Spotify, Apple Music or a custom music website.")
		};

	/// <summary>
	/// A blank or whitespace-only value returns an empty string instead of throwing. A "custom"
	/// source with no URL therefore gets "" from SourceUrl, and Matches then fails to parse it and
	/// returns false.
	/// </summary>
	internal static string RequireCustomUrl(object? value)
	{
		if (value is not string text)
			throw new ArgumentException("The music website must be an HTTPS URL.");
		string trimmed = text.Trim();
		if (trimmed.Length == 0) return string.Empty;
		if (trimmed.Length > 2048 || trimmed.Any(char.IsControl) || trimmed.Any(char.IsWhiteSpace) ||
			!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri) ||
			uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Host.Length == 0)
			throw new ArgumentException("Enter an HTTPS music website address without credentials.");
		return uri.AbsoluteUri;
	}

	internal static bool Matches(string? address, string source, string customUrl)
	{
		if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? actual) ||
			actual.Scheme != Uri.UriSchemeHttps || actual.UserInfo.Length != 0)
			return false;
		string expectedText;
		try
		{
			expectedText = SourceUrl(source, customUrl);
		}
		catch (ArgumentException)
		{
			return false;
		}
		if (!Uri.TryCreate(expectedText, UriKind.Absolute, out Uri? expected))
			return false;
		return string.Equals(actual.IdnHost, expected.IdnHost, StringComparison.OrdinalIgnoreCase) &&
			actual.Port == expected.Port;
	}

	internal static string ProviderForAddress(string? address)
	{
		if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
			return "custom";
		// Hosts must match exactly, so any other subdomain, or any non-HTTPS address, counts as
		// "custom".
		return uri.IdnHost switch
		{
			"open.spotify.com" => "spotify",
			"music.apple.com" => "apple",
			"youtube.com" or "www.youtube.com" or "m.youtube.com" => "youtube",
			_ => "custom"
		};
	}

	/// <summary>
	/// Non-private scopes match whatever their sessions are. Private ones need the same non-empty
	/// session, so two null sessions do not match.
	/// </summary>
	internal static bool SameScope(bool sourcePrivate, string? sourceSession,
		bool currentPrivate, string? currentSession) =>
		sourcePrivate == currentPrivate &&
		(!sourcePrivate || (!string.IsNullOrEmpty(sourceSession) &&
			sourceSession == currentSession));
}

internal sealed record MusicPlaybackState(
	string Title,
	string Artist,
	string Artwork,
	bool Paused,
	bool CanToggle,
	bool CanStop,
	bool CanPrevious,
	bool CanNext,
	bool CanRepeat,
	bool Repeating,
	bool CanVolume = false,
	double Volume = 1.0,
	bool Muted = false)
{
	/// <summary>
	/// The JSON must be an object, because TryGetProperty throws on other kinds.
	/// </summary>
	internal static MusicPlaybackState Read(JsonElement json)
	{
		// A missing or non-string value becomes "". A longer string is cut to maximum characters;
		// for example, a 300-character title keeps its first 256.
		string Text(JsonElement c, string key, int maximum) =>
			c.TryGetProperty(key, out JsonElement v) &&
				v.ValueKind == JsonValueKind.String ?
				(v.GetString() ?? string.Empty)[..Math.Min(v.GetString()?.Length ??
					0, maximum)] : string.Empty;
		// Only the JSON literal true counts, so "true" as a string or 1 reads as false.
		bool Flag(JsonElement e, string key) =>
			e.TryGetProperty(key, out JsonElement v) && v.ValueKind is JsonValueKind.True;
		return new MusicPlaybackState(
			Text(json, "title", 256), Text(json, "artist", 256), Text(json, "artwork", 4096),
			Flag(json, "paused"), Flag(json, "canToggle"), Flag(json, "canStop"),
			Flag(json, "canPrevious"), Flag(json, "canNext"), Flag(json, "canRepeat"),
			Flag(json, "repeating"),
			Flag(json, "canVolume"),
			json.TryGetProperty("volume", out JsonElement vo) &&
				vo.ValueKind == JsonValueKind.Number && vo.TryGetDouble(out double volume) &&
				double.IsFinite(volume) ? Math.Clamp(volume, 0, 1) : 1,
			Flag(json, "muted"));
	}
}
