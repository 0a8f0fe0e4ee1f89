namespace Lorrolix.Shell;

/// <summary>A named appearance the Mods editor can apply again.</summary>
internal sealed record AppearancePreset(string Id, string Name, AppearanceOptions Options);

/// <summary>The profile's saved appearance presets, oldest first, in appearance-presets.json.</summary>
internal sealed class AppearancePresetStore
{
    private readonly object gate = new();
    private readonly BoundedProfileStore<AppearancePreset> store = new("appearance-presets.json", 100, 1024 * 1024, Valid);

    /// <summary>Throws when the file cannot be read; the file is then left as it is.</summary>
    internal AppearancePreset[] List() => store.Read();

    internal void Save(AppearancePreset preset)
    {
        lock (gate)
        {
            var generation = store.Generation;
            store.Write(List().Where(item => item.Id != preset.Id).Append(preset), generation);
        }
    }

    internal void Delete(string id)
    {
        lock (gate)
        {
            var generation = store.Generation;
            store.Write(List().Where(item => item.Id != id), generation);
        }
    }

    private static bool Valid(AppearancePreset preset)
    {
        if (!Guid.TryParseExact(preset.Id, "N", out _) || preset.Name is not { Length: > 0 and <= 80 }
            || preset.Name.Any(char.IsControl) || preset.Options is null) return false;
        try { AppearanceOptions.Validate(preset.Options); return true; }
        catch (ArgumentException) { return false; }
    }
}
