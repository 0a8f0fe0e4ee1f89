/*
 * Builds a modal picker that shows one clickable card per profile and records the chosen profile.
 * The constructor lays out the cards in a wrapping panel under a heading. Each card holds a small
 * animated cave scene, an optional avatar, a lock icon when a PIN is set, and the profile name.
 * Hovering over or focusing a card wakes only that card's scene, and clicking it or pressing Enter
 * or Space sets Picked and closes the dialog.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Lorrolix.Shell;

sealed class ProfilePickerWindow : LorrolixStyledWindow {
  /// <summary>
  /// Set only by Choose, at the same moment DialogResult becomes true.
  /// </summary>
  internal BrowserProfile? Picked { get; private set; }

  /// <summary>
  /// Cards take these backgrounds in turn by place modulo 3, so card 3 reuses the first painting.
  /// </summary>
  static readonly string[] paintings = ["bhimbetka-hunt.jpg", "bhimbetka-horse.jpg", "bhimbetka-boar.jpg"];

  internal ProfilePickerWindow(IReadOnlyList<BrowserProfile> profiles, Window? owner = null)
    : base(owner, "Lorrolix", 720, 620, "bhimbetka-hunt.jpg") {
    var caves = new WrapPanel { Margin = new Thickness(0, 20, 0, 0) };
    // Cards follow the order of the list passed in; the first card has place 0.
    for (var place = 0; place < profiles.Count; place++)
      caves.Children.Add(Cave(profiles[place], place));

    var stack = new DockPanel { Margin = new Thickness(30, 4, 18, 24) };
    var head = new StackPanel();
    DockPanel.SetDock(head, Dock.Top);
    head.Children.Add(Heading("Whose cave?", 30));
    head.Children.Add(Body("Pick a cave. Each one keeps its own accounts, "
      + "history, bookmarks, extensions and settings.", Muted, 14));
    stack.Children.Add(head);
    // With horizontal scrolling disabled, the wrap panel is held to the window width and breaks
    // into rows.
    var scroll = new ScrollViewer { Content = caves,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    stack.Children.Add(scroll);
    Show(stack, wordmark: true);
  }

  FrameworkElement Cave(BrowserProfile profile, int place) {
    var id = profile.Id;
    // The default profile wears the first dress; the others take turns through the rest.
    var scheme = id == null ? 0 : 1 + (place - 1) % (CaveStage.Wardrobe.Length - 1);
    const double width = 196, pool = 116, height = 132;
    // Captured by the scene callback and by Focus, so each redraw reads the current hover or focus
    // state.
    var awake = false;
    // The PIN state is read once, when the card is built.
    var protectedProfile = ProfileRules.HasPin(ProfileRules.KeyFor(id));
    var stage = new CaveStage(width, height, pool, scene => {
      scene.Children.Add(new Path {
        Data = Geometry.Parse($"M0,{pool} C50,{pool - 3} 130,{pool + 3} {width},{pool} L{width},{height} L0,{height} Z"),
        Fill = CaveStage.Dark });
      // One flame, so the darkness reads as a cave and not a black card.
      scene.Fire(width - 50, 0.50, awake ? 0.9 : 0.25);
      scene.Man(awake ? CavePoses.Wave(scene.Two % 4 < 2) : CavePoses.Slump(), 70, 0, false);
    }, paintings[place % paintings.Length]) { ManScale = 0.56, Furs = CaveStage.Wardrobe[scheme], Moving = false };

    // The card head takes over the stage's painted background, so its rounded corners clip it.
    var head = new Border { Width = width, Height = height, CornerRadius = new CornerRadius(12, 12, 0, 0),
      Background = stage.Background };
    // Clearing the stage background stops the painting from being drawn a second time outside the
    // rounded corners.
    stage.Background = null;
    head.Child = stage;

    var bar = new DockPanel { Margin = new Thickness(10, 9, 12, 9) };
    // Read returns null for a missing or invalid picture, and then no avatar circle is added.
    var avatar = new ProfilePictureStore().Read(profile.Id)?.Image;
    if (avatar is not null)
      bar.Children.Add(new Ellipse { Width = 26, Height = 26, Margin = new Thickness(0, 0, 9, 0),
        Fill = new ImageBrush(avatar) { Stretch = Stretch.UniformToFill } });
    if (protectedProfile) {
      var lockIcon = new Path { Data = Geometry.Parse("M2,7 L12,7 L12,14 L2,14 Z M4,7 L4,4.5 A3,3 0 0 1 10,4.5 L10,7"),
        Stroke = Muted, StrokeThickness = 1.5, Width = 11, Height = 13, Stretch = Stretch.Uniform,
        VerticalAlignment = VerticalAlignment.Center,
      };
      // The lock is docked right before the name is added, so the name, as the last child, fills
      // the space that is left.
      DockPanel.SetDock(lockIcon, Dock.Right);
      bar.Children.Add(lockIcon);
    }
    bar.Children.Add(new TextBlock { Text = profile.Name, Foreground = Ink, FontWeight = FontWeights.SemiBold,
      VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });

    var column = new StackPanel();
    column.Children.Add(head);
    column.Children.Add(bar);
    var card = new Border { Child = column, CornerRadius = new CornerRadius(13), BorderThickness = new Thickness(1),
      BorderBrush = Line, Background = Card, Margin = new Thickness(0, 0, 12, 12), Width = 198,
      Cursor = Cursors.Hand, Focusable = true, FocusVisualStyle = null };
    AutomationProperties.SetName(card, "Open " + profile.Name + (protectedProfile ? ", needs a PIN" : ""));
    // Only the hovered or focused cave moves; the rest stay in their places.
    void Focus(bool on) { awake = on; card.BorderBrush = on ? Ink : Line; stage.Moving = on; stage.Redraw(); }
    card.MouseEnter += (_, _) => Focus(true);
    // Leaving with the mouse keeps the scene awake while the card still has keyboard focus, and
    // losing focus keeps it awake while the mouse is over the card.
    card.MouseLeave += (_, _) => Focus(card.IsKeyboardFocused);
    card.GotKeyboardFocus += (_, _) => Focus(true);
    card.LostKeyboardFocus += (_, _) => Focus(card.IsMouseOver);
    // Setting DialogResult closes a window opened with ShowDialog.
    void Choose() { Picked = profile; DialogResult = true; }
    // The event is marked handled so the click does not reach the containers around the card.
    card.MouseLeftButtonUp += (_, e) => { e.Handled = true; Choose(); };
    card.KeyDown += (_, e) => {
      if (e.Key is Key.Enter or Key.Space) { e.Handled = true; Choose(); } };
    return card;
  }
}
