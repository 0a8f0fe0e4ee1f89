/*
 * Covers the card vault, form draft store and history lock rules that run without DPAPI. These are
 * card number parsing, the checksum and brand names; a vault with no file, where failed saves
 * leave the open cards unchanged; draft eligibility and generation checks; and passcode format
 * plus the refusals of a lock file that cannot be opened.
 */
using System.IO;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Profiles;

/// <summary>
/// The vault, draft and lock files are sealed with DPAPI, which Linux lacks: these tests cover the
/// rules that run before a file is sealed or opened.
/// </summary>
public class CardsAndDraftsTests
{
    [Fact]
    public void CardNumbersPassTheLuhnCheckAndNameTheirNetwork()
    {
        // Digits drops spaces and dashes, and IsValid accepts the result because its Luhn sum is a
        // multiple of ten.
        var digits = CardNumbers.Digits("4111 1111-1111 1111");
        Assert.Equal(("4111111111111111", true), (digits, CardNumbers.IsValid(digits)));
        // The first fails the checksum after a one-digit change. The all-zero strings pass the
        // checksum but are 11 and 20 digits long. The last has a letter among the digits.
        foreach (var refused in new[] { "4111111111111112", "00000000000", "00000000000000000000", "4111a11111111111" })
            Assert.False(CardNumbers.IsValid(refused));
        // The last number is expected to get the generic "Card" name rather than a network.
        string[] numbers = ["4111 1111 1111 1111", "5555555555554444", "2221000000000009", "378282246310005", "6011111111111117", "6440000000000000",
            "3530111333300000", "30569309025904", "6200000000000005", "6759649826438453", "2721000000000000"];
        Assert.Equal(["Visa", "Mastercard", "Mastercard", "American Express", "Discover", "Discover", "JCB", "Diners Club", "UnionPay", "Maestro", "Card"],
            numbers.Select(CardNumbers.Brand));
    }

    [Fact]
    public void AnUnmadeVaultListsNothingAndARefusedSaveLeavesTheOpenCardsAsTheyWere()
    {
        // A fresh random file name means the vault file does not exist yet.
        var vault = new CardVault(ProfilePaths.FilePath("cards-" + Guid.NewGuid().ToString("N") + ".bin"));
        var look = vault.Look();
        // With no file, Look reports no cards, no authenticator and no unlock ways, and Wait
        // returns null.
        Assert.Equal((false, 0, false, 0, null), (vault.Exists, look.Cards, look.Authenticator, look.Ways.Length, vault.Wait()));
        var salt = CardVault.NewSalt();
        // The precomposed and decomposed spellings of the same word must give one key, so the text
        // is normalized before the key is derived.
        Assert.Equal(CardVault.KeyFromText("Höhle", salt), CardVault.KeyFromText("Ho\u0308hle", salt));

        var card = new SavedCard(Guid.NewGuid().ToString("N"), "Trips", "A. Flint", "4111111111111111", 12, 2030);
        // The vault file was never written, so every change throws FileNotFoundException. The
        // asserts after it show that Cards, Authenticator and LastStep stay as they were.
        using var open = new OpenVault(vault, new byte[32], [card], null, 0);
        Assert.Throws<FileNotFoundException>(() => open.Put(card with { Id = "", Number = "5555555555554444" }));
        Assert.Throws<FileNotFoundException>(() => open.Remove(card.Id));
        Assert.Throws<FileNotFoundException>(() => open.SetAuthenticator([1, 2, 3], 9));
        Assert.Equal([card], open.Cards);
        Assert.True(open.Authenticator is null && open.LastStep == 0);
    }

    [Fact]
    public void OnlyRecoverableHttpsDraftsAreSavedAndAClearedStoreRefusesOlderSaves()
    {
        var drafts = new FormDraftStore();
        var draft = new CapturedDraft(Guid.NewGuid().ToString("N"), new("https://forum.test/post", "body"), new string('x', 40), DateTimeOffset.UtcNow);
        // Each copy breaks one rule: plain http, an empty field name, text under the minimum
        // length, a save time in the future, and an id not in the Guid "N" form.
        foreach (var refused in new[] { draft with { Key = new("http://forum.test/post", "body") }, draft with { Key = new("https://forum.test/post", "") },
                     draft with { Text = "too short" }, draft with { SavedAt = DateTimeOffset.UtcNow.AddMinutes(10) }, draft with { Id = "draft-1" } })
            Assert.Throws<InvalidOperationException>(() => drafts.Save(refused, drafts.Generation, () => true));
        var (generation, removals) = (drafts.Generation, drafts.RemovalRevision);
        // DeleteAll raises Generation and RemovalRevision by one each. A save that carries the
        // generation read before it is cancelled, and so is a save whose callback returns false.
        drafts.DeleteAll();
        Assert.Throws<OperationCanceledException>(() => drafts.Save(draft, generation, () => true));
        Assert.Throws<OperationCanceledException>(() => drafts.Save(draft, drafts.Generation, () => false));
        Assert.Equal((generation + 1, removals + 1, 0), (drafts.Generation, drafts.RemovalRevision, drafts.List().Length));
    }

    /// <summary>
    /// Linux has no DPAPI, so the lock file can't be opened here: the store takes the same path as
    /// an unreadable lock on Windows.
    /// </summary>
    [Fact]
    public async Task TheHistoryLockTakesFiveDigitsAndALockThatCannotBeOpenedStaysOn()
    {
        // Codes must be exactly five ASCII digits, so four, six, a letter and non-ASCII digits are
        // all refused. Leading zeros are accepted.
        foreach (var refused in new[] { "1234", "123456", "12a45", "١٢٣٤٥" })
            Assert.Throws<ArgumentException>(() => HistoryLockStore.ValidateCode(refused));
        HistoryLockStore.ValidateCode("00042");
        var store = new HistoryLockStore();
        // The lock file cannot be opened, so the store counts the lock as enabled, records a
        // LoadError and gives no authorization.
        Assert.Equal((true, true, null), (store.IsEnabled, store.LoadError is not null, store.CurrentAuthorization()));
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => store.ApplyAsync(HistoryPasscodeAction.Enable, "", "12345", () => true));
        // Enabling over an unreadable lock is refused with the LoadError text as its message.
        Assert.Equal(store.LoadError, refusal.Message);
        // An unlock whose callback returns false is refused as no longer active. A reset is
        // refused until clearing is done.
        Assert.Contains("no longer active", (await Assert.ThrowsAsync<InvalidOperationException>(() => store.ApplyAsync(HistoryPasscodeAction.Unlock, "12345", "", () => false))).Message);
        Assert.Contains("clearing is required", (await Assert.ThrowsAsync<InvalidOperationException>(() => store.ApplyAsync(HistoryPasscodeAction.Reset, "", "", () => true))).Message);
    }
}
