/*
 * Immutable records describe form drafts: a page-and-field key, a captured plain draft with its
 * save time, and an encrypted payload under an id.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lorrolix.Shell
{
    internal sealed record DraftFieldKey(string PageAddress, string FieldIdentifier);

    internal sealed record CapturedDraft(string Id, DraftFieldKey Key, string Text, DateTimeOffset SavedAt);
    internal sealed record EncryptedFormDraft(string Id, string Payload);
}
