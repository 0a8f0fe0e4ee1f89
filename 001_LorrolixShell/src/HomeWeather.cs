using System.Net.Http;
using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>
/// The weather card of the start page. The place is looked up with Open-Meteo's geocoding service
/// and its current weather read from Open-Meteo's forecast service; neither needs an account.
/// Only the place name the person typed is sent. A reading is reused for half an hour.
/// </summary>
internal static class HomeWeather
{
    internal sealed record Reading(string Place, double Temperature, int Code, string Summary, bool IsDay, DateTimeOffset ReadAt);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly SemaphoreSlim Gate = new(1, 1);

    internal static Reading? Latest { get; private set; }

    /// <summary>The current reading for place; the cached one while it is fresh, null when the services can't be reached.</summary>
    internal static async Task<Reading?> ReadAsync(string place)
    {
        place = place.Trim();
        if (place.Length is 0 or > 120) return null;
        await Gate.WaitAsync();
        try
        {
            if (Latest is { } cached && cached.Place == place && DateTimeOffset.UtcNow - cached.ReadAt < TimeSpan.FromMinutes(30)) return cached;
            using var found = JsonDocument.Parse(await Http.GetStringAsync(
                "https://geocoding-api.open-meteo.com/v1/search?count=1&format=json&name=" + Uri.EscapeDataString(place)));
            if (!found.RootElement.TryGetProperty("results", out var results) || results.GetArrayLength() == 0) return null;
            var at = results[0];
            var latitude = at.GetProperty("latitude").GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
            var longitude = at.GetProperty("longitude").GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
            using var weather = JsonDocument.Parse(await Http.GetStringAsync(
                $"https://api.open-meteo.com/v1/forecast?latitude={latitude}&longitude={longitude}&current=temperature_2m,weather_code,is_day"));
            var current = weather.RootElement.GetProperty("current");
            var code = current.GetProperty("weather_code").GetInt32();
            return Latest = new Reading(place, current.GetProperty("temperature_2m").GetDouble(), code, Summary(code),
                current.GetProperty("is_day").GetInt32() == 1, DateTimeOffset.UtcNow);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
        finally { Gate.Release(); }
    }

    /// <summary>The WMO weather code in words.</summary>
    private static string Summary(int code) => code switch
    {
        0 => "Clear", 1 or 2 => "Partly cloudy", 3 => "Overcast", 45 or 48 => "Fog",
        >= 51 and <= 57 => "Drizzle", >= 61 and <= 67 or >= 80 and <= 82 => "Rain",
        >= 71 and <= 77 or 85 or 86 => "Snow", >= 95 => "Thunderstorm", _ => "Unsettled",
    };
}
