using System.Text.Json.Serialization;

namespace Lorrolix.Shell;

/// <summary>What the person lets an AI Hunting tool do: ask each time, or go ahead.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ToolPermission>))]
internal enum ToolPermission
{
    Ask,
    Allow,
}

/// <summary>A tool an agent can use; Identity keys its permission in the preferences.</summary>
internal sealed record AiTool(string Identity);

internal static class AiToolCatalog
{
    // Reading the person's open pages.
    internal static readonly AiTool PrivatePages = new("private-pages");
}
