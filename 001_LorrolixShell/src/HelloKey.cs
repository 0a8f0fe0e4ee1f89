using Windows.Security.Credentials;
using Windows.Security.Cryptography;

namespace Lorrolix.Shell;

/// <summary>
/// The Windows Hello key of the card vault. Hello signs the way's salt; the signature, the same
/// every time for the same salt, is what the way's key is derived from.
/// </summary>
internal static class HelloKey
{
    private const string Name = "Lorrolix.CardVault";

    /// <summary>Hello's signature of data after the person confirms, creating the key on first use; null when Hello is unavailable or declined.</summary>
    internal static async Task<byte[]?> SignAsync(byte[] data)
    {
        if (!await KeyCredentialManager.IsSupportedAsync()) return null;
        var opened = await KeyCredentialManager.OpenAsync(Name);
        if (opened.Status == KeyCredentialStatus.NotFound)
            opened = await KeyCredentialManager.RequestCreateAsync(Name, KeyCredentialCreationOption.FailIfExists);
        if (opened.Status != KeyCredentialStatus.Success) return null;
        var signed = await opened.Credential.RequestSignAsync(CryptographicBuffer.CreateFromByteArray(data));
        if (signed.Status != KeyCredentialStatus.Success) return null;
        CryptographicBuffer.CopyToByteArray(signed.Result, out var signature);
        return signature;
    }

    /// <summary>Deletes the key once no Hello way is left, so nothing of the vault stays with Windows.</summary>
    internal static async Task ForgetAsync()
    {
        if (await KeyCredentialManager.IsSupportedAsync() && (await KeyCredentialManager.OpenAsync(Name)).Status == KeyCredentialStatus.Success)
            await KeyCredentialManager.DeleteAsync(Name);
    }
}
