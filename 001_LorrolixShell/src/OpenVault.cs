using System.Security.Cryptography;

namespace Lorrolix.Shell;

/// <summary>
/// The card vault while it is unlocked: the master key and the decrypted cards. Every change is
/// sealed back into the vault file at once. Dispose wipes the key and forgets the cards.
/// </summary>
internal sealed class OpenVault : IDisposable
{
    private readonly CardVault vault;
    private readonly List<SavedCard> cards;

    internal OpenVault(CardVault vault, byte[] master, SavedCard[] cards, byte[]? authenticator, long lastStep)
    {
        this.vault = vault;
        Key = master;
        this.cards = [.. cards];
        Authenticator = authenticator;
        LastStep = lastStep;
    }

    internal IReadOnlyList<SavedCard> Cards => cards;
    internal byte[] Key { get; }
    /// <summary>The authenticator secret, when the vault has one.</summary>
    internal byte[]? Authenticator { get; private set; }
    /// <summary>The last authenticator time step used, so a code is never accepted twice.</summary>
    internal long LastStep { get; private set; }

    /// <summary>Adds the card, or replaces the card with its id. A card without an id gets one.</summary>
    internal void Put(SavedCard card)
    {
        if (card.Id.Length == 0) card = card with { Id = Guid.NewGuid().ToString("N") };
        var index = cards.FindIndex(kept => kept.Id == card.Id);
        Save(() => { if (index < 0) cards.Add(card); else cards[index] = card; });
    }

    internal void Remove(string id)
    {
        var index = cards.FindIndex(kept => kept.Id == id);
        if (index >= 0) Save(() => cards.RemoveAt(index));
    }

    internal void RemoveWay(string wayId) => vault.RemoveWay(this, wayId);

    internal void SetAuthenticator(byte[]? secret, long lastStep) => Save(() => { Authenticator = secret; LastStep = lastStep; });

    /// <summary>The change is undone in memory when the vault refuses it.</summary>
    private void Save(Action change)
    {
        SavedCard[] before = [.. cards];
        var (authenticator, step) = (Authenticator, LastStep);
        change();
        try { vault.SaveCards(this); }
        catch
        {
            cards.Clear();
            cards.AddRange(before);
            (Authenticator, LastStep) = (authenticator, step);
            throw;
        }
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(Key);
        if (Authenticator is not null) CryptographicOperations.ZeroMemory(Authenticator);
        cards.Clear();
    }
}
