/*
 * Immutable records holding a download's details, a rule for placing it, a chosen path with a
 * message, and a rule's dry-run destination.
 */
namespace Lorrolix.Shell;

internal sealed record DownloadCandidate(
    string? InitiatingOrigin,
    string? MimeType,
    string SuggestedName,
    string? Profile,
    bool IsPrivate);

internal sealed record DownloadRule(
    string Id,
    bool Enabled,
    string Origin,
    string Extension,
    string MimeType,
    string Folder,
    string Template);

internal sealed record DownloadRoutingResult(string Path, string Message);

/// <summary>
/// RuleNumber is nullable, so a dry-run result can carry no number.
/// </summary>
internal sealed record DownloadRuleDryRun(
    int? RuleNumber,
    DownloadRule Rule,
    string Destination,
    string Message);
