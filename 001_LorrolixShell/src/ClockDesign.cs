using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Lorrolix.Shell;

/// <summary>A clock design as it is shared in a file: the clock options without the local face picture.</summary>
public sealed record ClockDesignExport(string Format, int Version, ClockCustomizationOptions Clock);

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(ClockDesignExport))]
internal sealed partial class ModebrowserJsonContext : JsonSerializerContext { }

internal static class ClockDesign
{
    internal const string Format = "lorrolix-clock";

    /// <summary>The clock of an exported design, checked like any clock setting; a face picture is never taken over.</summary>
    internal static ClockCustomizationOptions Import(ClockDesignExport? design)
    {
        if (design is not { Format: Format, Version: 1, Clock: { } clock }) throw new ArgumentException("This is not a Lorrolix clock design.");
        clock = clock with { FaceAsset = "" };
        ClockCustomizationOptions.Validate(clock);
        return clock;
    }
}

internal static class ClockDesignStore
{
    internal static string Export(ClockCustomizationOptions clock) =>
        JsonSerializer.Serialize(new ClockDesignExport(ClockDesign.Format, 1, clock with { FaceAsset = "" }), ModebrowserJsonContext.Default.ClockDesignExport);
}

/// <summary>Reads small JSON files that another program may be writing at the same moment.</summary>
internal static class ConcurrentJsonFile
{
    internal const long MaximumBytes = 1024 * 1024;

    /// <summary>Throws InvalidDataException for a file over 1 MB or one that is not valid JSON for T.</summary>
    internal static T? Read<T>(string path, JsonTypeInfo<T> type)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length > MaximumBytes) throw new InvalidDataException(Path.GetFileName(path) + " is larger than 1 MB.");
        try { return JsonSerializer.Deserialize(stream, type); }
        catch (JsonException error) { throw new InvalidDataException(Path.GetFileName(path) + " is not a valid file of this kind.", error); }
    }
}
