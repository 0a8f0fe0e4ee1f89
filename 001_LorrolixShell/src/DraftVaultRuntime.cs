using System.Security.Cryptography;
using System.Text.Json;
using Lorrolix.Shell;

namespace Lorrolix.Internal.Runtimes;

/// <summary>
/// Reads the text of saved form drafts straight from the sealed draft file (the one FormDraftStore
/// writes), so a copy or restore uses what is stored and not what a list showed earlier.
/// </summary>
internal sealed class DraftVaultRuntime : IDisposable
{
    private EncryptedFormDraft[]? drafts;

    private DraftVaultRuntime(EncryptedFormDraft[] drafts) => this.drafts = drafts;

    /// <param name="fileName">The draft file in the profile's data directory.</param>
    /// <param name="skipCache">Every open reads the file; nothing is cached.</param>
    internal static Task<DraftVaultRuntime> OpenAsync(string fileName, bool skipCache) =>
        Task.Run(() => new DraftVaultRuntime(ProfileJson.Read<EncryptedFormDraft[]>(fileName, 4_194_304) ?? []));

    /// <summary>The stored text of draft, unsealed for this Windows user. Throws when the draft is gone or no longer matches.</summary>
    internal string ReadText(CapturedDraft draft)
    {
        ObjectDisposedException.ThrowIf(drafts is null, this);
        var stored = drafts.FirstOrDefault(item => item.Id == draft.Id) ?? throw new InvalidOperationException("This draft is no longer saved.");
        var plain = ProtectedData.Unprotect(Convert.FromBase64String(stored.Payload), null, DataProtectionScope.CurrentUser);
        try
        {
            var opened = JsonSerializer.Deserialize<CapturedDraft>(plain);
            if (opened is null || opened.Key != draft.Key) throw new InvalidOperationException("This draft no longer matches its page.");
            return opened.Text;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public void Dispose() => drafts = null;
}
