using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>A control message of a bundled page: {type, trailId, id, payload}.</summary>
internal sealed record LorrolixControlMessage(string Type, string? TrailId, string? Id, JsonElement Payload)
{
    /// <summary>Null unless text is a JSON object of at most 64 KB with a string type; trailId and id must be strings of up to 80 characters when present.</summary>
    internal static LorrolixControlMessage? Parse(string? text)
    {
        if (text is not { Length: > 0 and <= 65536 }) return null;
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String) return null;
            string? Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString()!.Length <= 80 ? value.GetString() : null;
            return new(type.GetString()!, Text("trailId"), Text("id"), root.TryGetProperty("payload", out var payload) ? payload.Clone() : default);
        }
        catch (JsonException) { return null; }
    }
}
