/*
 * Holds one update check's outcome: state, message, optional release, last success, cache flag and
 * error.
 */
using System;

namespace Lorrolix.Shell
{
    internal sealed record UpdateCheckResult(
        UpdateCheckState State,
        string Message,
        ReleaseFeedDocument? Release,
        DateTimeOffset? LastSuccessUtc,
        bool IsCached,
        string? CacheError = null);
}
