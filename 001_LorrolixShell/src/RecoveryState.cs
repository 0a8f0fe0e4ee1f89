/*
 * Declares the records that session recovery works with: a progress value passed to callers
 * through an IProgress adapter, plus run, pending and clear markers, each carrying a
 * SchemaVersion.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrolix.Shell;

internal sealed record RecoveryProgress(
    int Completed,
    int Total,
    string Message,
    string? RestoredEntryId = null,
    string? RestoredSessionId = null);
/// <summary>
/// Calls the supplied delegate synchronously on whichever thread reports, with no context capture
/// as Progress&lt;T&gt; would do.
/// </summary>
internal sealed class RecoveryProgressReporter(Action<RecoveryProgress> report)
    : IProgress<RecoveryProgress>
{
    public void Report(RecoveryProgress value) => report(value);
}

internal sealed record RecoveryRunMarker(
    int SchemaVersion,
    string RunId,
    bool CleanExit,
    DateTimeOffset StartedAt,
    string? GenerationId);

internal sealed record RecoveryPendingState(
    int SchemaVersion,
    string GenerationId,
    bool StartedFresh,
    IReadOnlyList<string> ExcludedEntryIds,
    IReadOnlyDictionary<string, string>? RestoredSessions = null,
    string? AcknowledgedGenerationId = null);

internal sealed record RecoveryClearMarker(
    int SchemaVersion,
    string SnapshotFingerprint,
    IReadOnlyList<string> ClearedGenerationIds,
    DateTimeOffset ClearedAt);
