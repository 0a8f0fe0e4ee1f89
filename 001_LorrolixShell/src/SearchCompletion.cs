namespace Lorrolix.Shell;

/// <summary>
/// A search suggestion offered in the URL box: the query and an optional description.
/// </summary>
internal sealed record SearchCompletion(string Query, string Description = "");
