// Saved payment cards, shown the way wallets show them.

using System; using System.Collections.Generic; using System.IO; using System.Text; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media;

namespace Lorrolix.Shell;

// The managing window, with the actions under each card, which locks the vault when you close it.
internal sealed class CardVaultWindow : VaultWindow
{
    private readonly OpenVault open;
    private readonly WrapPanel cards = new();
    /// <summary>
    /// The window owns the OpenVault it is given: it reads the cards from it, writes changes
    /// through it and disposes it when the window closes, so callers must not use that vault after
    /// this window is shut.
    /// </summary>
    internal CardVaultWindow(Window owner, OpenVault open) : base(owner, "Payment cards", 720, 620)
    {
        this.open = open;
        DockPanel bar = new() { Margin = new Thickness(0, 0, 0, 16) };
        Button add = LorrolixStyledWindow.Primary("Add a card", () => Edit(null));
        DockPanel.SetDock(add, Dock.Right);
        bar.Children.Add(add);
        StackPanel text = new();
        text.Children.Add(LorrolixStyledWindow.Heading("Your cards", 26));
        text.Children.Add(Small("Locks when you close this window, or after two minutes.", 2));
        bar.Children.Add(text);
        DockPanel stage = new() { Margin = new Thickness(30, 2, 18, 20) };
        DockPanel.SetDock(bar, Dock.Top);
        stage.Children.Add(bar);
        stage.Children.Add(new ScrollViewer { Content = cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                              HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Show(stage, true);
        Fill();
        // Closing the window disposes the vault, so every path out, including the two-minute timer
        // below, ends with the vault closed.
        Closed += (_, _) => open.Dispose();
        // Two minutes after opening the vault locks by closing, or as soon after as no card dialog is open over it
        // (while one is, it looks again each second).
        System.Windows.Threading.DispatcherTimer locking = new() { Interval = TimeSpan.FromMinutes(2) };
        locking.Tick += (_, _) => { if (OwnedWindows.Count == 0) Close(); else locking.Interval = TimeSpan.FromSeconds(1); };
        locking.Start();
        // Stopping the timer on close means no tick can call Close again on a window that has
        // already closed.
        Closed += (_, _) => locking.Stop();
    }
    /// <summary>
    /// Fill rebuilds the whole wrap panel from open.Cards, and Do calls it after every change, so
    /// the panels always mirror the vault's current list.
    /// </summary>
    private void Fill()
    {
        Button SmallButton(string text, Action run)
        {
            Button b = LorrolixStyledWindow.Secondary(text, run);
            b.MinWidth = 0; b.Height = 32; b.Padding = new Thickness(13, 0, 13, 0); b.Margin = new Thickness(0, 0, 8, 0); b.FontSize = 12.5;
            return b;
        }
        cards.Children.Clear();
        // An empty vault shows one line of text in place of cards and returns before the loop.
        if (open.Cards.Count == 0) { cards.Children.Add(Small("No cards yet. Add one, or Lorrolix asks after your next purchase.", 12)); return; }
        foreach (SavedCard card in open.Cards)
        {
            CardFace face = new(card, 300);
            // Each card gets its own shown flag, captured by the Show button's lambda. Because
            // Fill rebuilds everything, every card goes back to hidden after any add, edit or
            // delete.
            bool shown = false;
            StackPanel buttons = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            // The button's own handler changes its label, so the variable is declared first and
            // filled in by the next line. The handler only runs after that assignment.
            Button show = null!;
            show = SmallButton("Show", () => { shown = !shown; face.Show(shown); show.Content = shown ? "Hide" : "Show"; });
            buttons.Children.Add(show);
            buttons.Children.Add(SmallButton("Edit", () => Edit(card)));
            // Deleting asks first; only a Yes answer removes the card by its Id, through Do.
            buttons.Children.Add(SmallButton("Delete", () =>
            {
                if (LorrolixMessageBox.Show(this, "Delete the " + card.Brand + " card ending in " + card.Last4 + "?", "Payment cards",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    Do(() => open.Remove(card.Id));
            }));
            StackPanel pane = new() { Margin = new Thickness(0, 0, 18, 22) };
            pane.Children.Add(face);
            pane.Children.Add(buttons);
            cards.Children.Add(pane);
        }
    }
    /// <summary>
    /// A null card means adding a new one, and the dialog title follows that choice. Put gets the
    /// dialog's Result only when the dialog returns true and Result is not null.
    /// </summary>
    private void Edit(SavedCard? card)
    {
        CardEditWindow dialog = new(this, card, card is null ? "Add a card" : "Edit card");
        if (dialog.ShowDialog() == true && dialog.Result is { } made) Do(() => open.Put(made));
    }
    /// <summary>
    /// Do runs the change and then Fill. If the change throws an IOException,
    /// InvalidOperationException or UnauthorizedAccessException, Fill is skipped and the message is
    /// shown as a warning. Any other exception is not caught here.
    /// </summary>
    private void Do(Action change)
    {
        try { change(); Fill(); }
        catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException)
        { LorrolixMessageBox.Show(this, error.Message, "Payment cards", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}

// Pick which card pays, with each one drawn the way it looks in the hand, a little larger than in the list.
internal sealed class CardPickWindow : VaultWindow
{
    internal SavedCard? Picked { get; private set; }
    /// <summary>
    /// The height grows by 216 per card and is capped at 660. For example, 2 cards give 210 + 432 =
    /// 642, while 3 cards would give 858, which is cut to 660, and the list then scrolls.
    /// </summary>
    internal CardPickWindow(Window owner, IReadOnlyList<SavedCard> list, string site)
        : base(owner, "Payment cards", 420, Math.Min(660, 210 + list.Count * 216))
    {
        StackPanel layout = new() { Width = 320, HorizontalAlignment = HorizontalAlignment.Center };
        layout.Children.Add(LorrolixStyledWindow.Heading("Pay with", 22));
        layout.Children.Add(Small("On " + site + ". The security code stays yours to type.", 2));
        foreach (SavedCard card in list)
        {
            CardFace face = new(card, 320) { Margin = new Thickness(0, 6, 0, 8), Cursor = Cursors.Hand, Focusable = true };
            // Picked is set before DialogResult, so when the dialog closes the caller can already
            // read the chosen card.
            face.MouseLeftButtonUp += (_, e) => { e.Handled = true; Picked = card; DialogResult = true; };
            // Faces are focusable, so a card can also be picked from the keyboard with Enter or
            // Space.
            face.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) { e.Handled = true; Picked = card; DialogResult = true; } };
            face.MouseEnter += (_, _) => face.BorderBrush = LorrolixStyledWindow.Ink;
            face.MouseLeave += (_, _) => face.BorderBrush = LorrolixStyledWindow.Frozen("#40EFE5C8");
            layout.Children.Add(face);
        }
        ScrollViewer scroll = new() { Content = layout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                      Margin = new Thickness(0, 4, 0, 16) };
        Show(scroll, true);
    }
}

// Asks about keeping a card that was just used on a site.
internal sealed class CardOfferWindow : VaultWindow
{
    /// <summary>
    /// The caller can tell three outcomes apart. Keep it sets DialogResult to true. No closes with
    /// Never false. Never here closes with Never true. Neither of the last two sets DialogResult.
    /// </summary>
    internal bool Never { get; private set; }
    internal CardOfferWindow(Window owner, SavedCard card, string site) : base(owner, "Payment cards", 420, 420)
    {
        StackPanel layout = new() { Width = 320, HorizontalAlignment = HorizontalAlignment.Center };
        layout.Children.Add(LorrolixStyledWindow.Heading("Keep this card?", 22));
        layout.Children.Add(Small("You just used it on " + site + ". It is encrypted, and only opens with the way you choose.", 2));
        layout.Children.Add(new CardFace(card, 320) { Margin = new Thickness(0, 8, 0, 18) });
        DockPanel actions = new();
        Button never = LorrolixStyledWindow.Link("Never here", () => { Never = true; Close(); });
        never.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(never, Dock.Left);
        actions.Children.Add(never);
        StackPanel right = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button no = LorrolixStyledWindow.Secondary("No", Close); no.MinWidth = 70; no.Margin = new Thickness(0, 0, 10, 0);
        right.Children.Add(no);
        right.Children.Add(LorrolixStyledWindow.Primary("Keep it", () => DialogResult = true));
        actions.Children.Add(right);
        layout.Children.Add(actions);
        Show(layout, true);
    }
}
