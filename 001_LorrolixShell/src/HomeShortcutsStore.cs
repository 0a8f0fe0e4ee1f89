/*
 * Immutable records describe home-screen shortcuts, the decks and folders that group them, and one
 * document that holds all three with display and playback settings. Every property is init-only
 * with a default, so an object initializer can leave any of them out and still yield a usable
 * value.
 */
namespace Lorrolix.Shell;

internal sealed record HomeShortcut
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
    /// <summary>
    /// Defaults to "default", the id of the one deck seeded in HomeShortcutDocument.Decks.
    /// </summary>
    public string DeckId { get; init; } = "default";
    public string? FolderId { get; init; }
    public string? Icon { get; init; }
    public string? IconData { get; init; }
    public string? IconOrigin { get; init; }
    public ShortcutAppearance Appearance { get; init; } = new();
}

internal sealed record HomeShortcutDeck(string Id, string Name);

internal sealed record HomeShortcutFolder
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string DeckId { get; init; } = "default";
    public ShortcutAppearance Appearance { get; init; } = new();
    public bool ShowInSidebar { get; init; } = false;
}

internal sealed record HomeShortcutDocument
{
    public int SchemaVersion { get; init; } = 2;
    public long Revision { get; init; } = 0;
    public HomeShortcut[] Links { get; init; } = [];
    public HomeShortcutFolder[] Folders { get; init; } = [];
    /// <summary>
    /// The seeded deck's id equals the SelectedDeck default, so a new document selects a deck that
    /// exists.
    /// </summary>
    public HomeShortcutDeck[] Decks { get; init; } = [ new HomeShortcutDeck("default", "Quick links") ];
    public string SelectedDeck { get; init; } = "default";
    public string Size { get; init; } = "regular";
    public string Shape { get; init; } = "soft";
    public string Spacing { get; init; } = "regular";
    public string Labels { get; init; } = "below";
    public string Playback { get; init; } = "automatic";
    /// <summary>
    /// Has no initializer, so it stays 0 unless set.
    /// </summary>
    public int Concurrency { get; init; }
    public bool BatterySaver { get; init; } = false;
    public string BatteryPlayback { get; init; } = "still";
}
