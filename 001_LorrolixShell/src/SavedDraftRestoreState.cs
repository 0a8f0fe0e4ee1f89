namespace Lorrolix.Shell;

/// <summary>
/// A restore of a saved draft into a page field, from the check that it may start to the report of
/// how it went. Retired is set to 1 when the page moved on during the fill.
/// </summary>
internal sealed class SavedDraftRestoreState(CapturedDraft draft)
{
    internal CapturedDraft Draft { get; } = draft;
    internal int Retired;
}

/// <summary>Whether the fill script ran in the page.</summary>
internal enum DraftDeliveryExecution { Executed, Failed }

/// <summary>Whether the page confirmed the filled field.</summary>
internal enum DraftDeliveryResult { Confirmed, Failed }
