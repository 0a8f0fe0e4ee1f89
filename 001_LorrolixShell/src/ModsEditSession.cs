/*
 * Keeps a baseline and a draft copy of one value and reports the draft as dirty when its JSON
 * differs from the stored baseline signature. One lock guards the saving, retired and commit
 * flags. A caller either claims the save slot with TryBeginSave and later releases it with
 * FinishSaving, or calls Commit, which claims the slot itself when it is free. Update and Discard
 * throw while a save runs or after TryRetire succeeds.
 */
using System;
using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>
/// Owns one branch of unsaved customization state. A session snapshot plus
/// matching revisions form one atomic Save transaction.
/// </summary>
internal sealed class ModsEditSession<T> where T : class
{
    private readonly object gate = new();
    internal T Baseline { get; private set; }
    internal T Draft { get; private set; }
    private string baselineSignature;
    private bool saving;
    private bool retired;
    private bool commitInProgress;

    internal long SettingsRevision { get; }
    internal long ShortcutRevision { get; }

    internal bool IsSaving
    {
        get
        {
            lock ( gate )
            {
                return saving;
            }
        }
    }

    /// <summary>
    /// Compares serialized text, so a draft whose JSON matches the baseline counts as clean.
    /// </summary>
    internal bool IsDirty =>
        JsonSerializer.Serialize( Draft ) != baselineSignature;

    /// <summary>
    /// The JSON round trip keeps only what the serializer writes.
    /// </summary>
    private static T Clone(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize( value ) )!;

    internal ModsEditSession(T baseline, long settingsRevision, long shortcutRevision)
    {
        Baseline = Clone( baseline );
        Draft = Clone( baseline );
        baselineSignature = JsonSerializer.Serialize( Baseline );
        SettingsRevision = settingsRevision;
        ShortcutRevision = shortcutRevision;
    }

    internal void Update(T value)
    {
        lock ( gate )
        {
            RequireEditable();
            Draft = Clone( value );
        }
    }

    internal void Discard()
    {
        lock ( gate )
        {
            RequireEditable();
            Draft = Clone( Baseline );
        }
    }

    private void RequireEditable()
    {
        if ( saving || retired )
            throw new InvalidOperationException(
                "Wait for Save to finish before editing or leaving." );
    }

    /// <summary>Claims the single asynchronous Save slot.</summary>
    internal bool TryBeginSave()
    {
        lock ( gate )
        {
            if ( saving || retired )
                return false;
            saving = true;
            return true;
        }
    }

    internal void FinishSaving()
    {
        lock ( gate )
        {
            saving = false;
        }
    }

    /// <summary>
    /// Blocks further edits when this succeeds; an in-flight Save rejects
    /// retirement.
    /// </summary>
    internal bool TryRetire()
    {
        lock ( gate )
        {
            // Retiring fails while the slot is held, so a caller must finish or abandon the save
            // before leaving.
            if ( saving )
                return false;
            retired = true;
            return true;
        }
    }

    /// <summary>Validates and writes a copied draft outside the session lock.</summary>
    internal void Commit(
        long settingsRevision,
        long shortcutRevision,
        Action<T> write)
    {
        bool claimedGeneric;
        T copy;
        lock ( gate )
        {
            if ( retired || commitInProgress )
                throw new InvalidOperationException(
                    "This customization draft is closed or already saving." );
            commitInProgress = true;
            // True only when no earlier TryBeginSave holds the slot; then Commit releases it
            // itself, otherwise the earlier claimer must still call FinishSaving.
            claimedGeneric = !saving;
            saving = true;
            // The copy is taken under the lock, so write receives the draft as it was when Commit
            // began.
            copy = Clone( Draft );
        }

        try
        {
            // A revision mismatch throws before write runs; the finally block still clears the
            // flags.
            if ( settingsRevision != SettingsRevision ||
                 shortcutRevision != ShortcutRevision )
                throw new InvalidOperationException(
                    "Settings or shortcuts changed in another window. " +
                    "Reload the saved design before saving." );

            // Runs outside the lock; if write throws, the baseline stays unchanged and the draft
            // stays dirty.
            write( copy );
            lock ( gate )
            {
                Baseline = Clone( copy );
                // Refreshing the signature makes IsDirty false while the draft still equals the
                // written copy.
                baselineSignature = JsonSerializer.Serialize( Baseline );
            }
        }
        finally
        {
            lock ( gate )
            {
                commitInProgress = false;
            }
            if ( claimedGeneric )
                FinishSaving();
        }
    }
}
