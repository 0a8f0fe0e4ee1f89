namespace Lorrolix.Shell;

/// <summary>Which parts may change the browser's look: the shell's own ("internal.*") only.</summary>
internal sealed class PluginTrust
{
    internal Task<bool> IsTrustedAsync(string id) => Task.FromResult(id.StartsWith("internal.", StringComparison.Ordinal));
}
