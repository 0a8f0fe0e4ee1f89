/*
 * Holds immutable data records for providers, named provider-and-model selections and role-tagged
 * text turns.
 */
namespace Lorrolix.Shell
{
    /// <summary>
    /// Record equality compares Models by array reference, not by its contents.
    /// </summary>
    internal sealed record HuntingProvider(
        string Id, string Name, string Kind, string About, bool Connected,
        bool SignedIn, string Detail, string Model, string[] Models, string Address);

    internal sealed record HuntingSet(string Name, string Provider, string Model, string Level);

    internal sealed record HuntingTurn(string Role, string Text);
}
