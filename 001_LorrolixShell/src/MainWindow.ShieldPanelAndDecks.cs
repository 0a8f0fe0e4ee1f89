/*
 * Keeps the window's tracker-shield display in step with the active tab, and opens a shortcut-deck
 * editor in a tool window. UpdateProtection reads the current site key and private session, then
 * refreshes the toolbar glyph, the count badge (through UpdateShieldCountBadge) and every popup
 * text. It refreshes the cave-wall scene through UpdateShieldWall, which draws only while the
 * popup is open. FillShieldWall builds that scene lazily, stores the blocked-site list in
 * shieldBlocked, and arms shieldSwing so that DrawShieldWall plays a ten-frame throw over later
 * redraws. ShortcutStructureChanged compares a proposed shortcut document against the stored one.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Shapes;
using CefSharp;
using CefSharp.Handler;
using CefSharp.Wpf;
using Microsoft.Win32;

namespace Lorrolix.Shell
{
    public partial class MainWindow : Window, IPageNotesController
    {
        private void UpdateProtection()
        {
            string? site = activeTab?.Browser.Address;
            string? key = TrackerProtection.GetSiteKey(site);
            string? privateSessionId = ActivePrivateSessionId;
            // A change of site key or private session means the open panel belongs to another
            // context, so popups are closed and any earlier save error is cleared before it can
            // show up against the new site.
            if (shieldDisplayedSite != key || shieldDisplayedPrivateSessionId != privateSessionId)
            {
                CloseAllPopups();
                shieldSaveError = null;
                shieldDisplayedSite = key;
                shieldDisplayedPrivateSessionId = privateSessionId;
            }
            bool hunting = IsHunting;
            var flower = new SolidColorBrush(hunting ? Color.FromRgb(167, 115, 72) : Color.FromRgb(102, 102, 102));
            long count = protection.GetSiteBlockedCount(site, privateSessionId);
            ProtectionGlyph.Fill = flower;
            ProtectionGlyph.Stroke = ClubOutline;
            ProtectionArt.Opacity = ShieldHeroArt.Opacity = hunting ? 1 : 0.55;
            // Passing 0 hides the badge, so relaxed sites and internal pages never show a count
            // even when the stored count is nonzero.
            UpdateShieldCountBadge(hunting && key is not null ? count : 0);
            ProtectionButton.ToolTip = "Lorrolix Shield • " + (hunting ? "Hunting" : "Relaxing") + "\n" +
                (key is null ? "Lorrolix Internal" : $"{key} • {count} requests blocked this session");
            ShieldHostLabel.Text = key ?? "Lorrolix Internal";
            ShieldHostLabel.ToolTip = ShieldHostLabel.Text;
            ShieldHeroGlyph.Fill = flower;
            ShieldHeroGlyph.Stroke = ClubOutline;
            ShieldSiteToggle.Background = hunting ? flower : new SolidColorBrush(Color.FromRgb(85, 85, 85));
            ShieldSiteToggle.Foreground = hunting ? new SolidColorBrush(Color.FromRgb(16, 16, 16)) : Brushes.White;
            ShieldSiteToggle.ToolTip = hunting ? "Turn Shield off for this site" : "Turn Shield on for this site";
            ShieldSiteToggle.IsChecked = hunting;
            ShieldSiteToggle.IsEnabled = activeTab is not null;
            ShieldStateLabel.Text = hunting ? "Hunting" : "Relaxing";
            ShieldStateRun.Text = hunting ? "Hunting." : "Relaxing.";
            ShieldStateRunDetail.Text = hunting ? "Ads and trackers are blocked here." : "Nothing is blocked on this site.";
            // The nested choice picks one description. Internal pages (null key) get the default
            // text and relaxed sites get the paused text. While hunting, the text moves from
            // engine unavailable, to page filter not ready, to ready with no filters for the
            // current document (reload hint), to full protection.
            ShieldStateDescription.Text = key == null
                ? "Default protection for sites without a saved choice. Saved site choices override this default."
                : hunting
                    ? protection.Engine.IsReady
                        ? (activeTab?.PageFilter?.IsReady ?? false)
                            ? (activeTab!.PageFilter!.HasCurrentDocumentFilters
                                ? "Brave engine: network rules, cosmetic filters and page scripts."
                                : "Brave network filters active. Reload this page to apply page filters.")
                            : "Brave network filters active; page filters are starting or unavailable."
                        : "Limited host protection; Brave engine is unavailable."
                    : "Shields paused for this exact site.";
            // Only a count of exactly 1 takes the singular noun. The number is grouped by the
            // current culture, so 1234 reads "1,234 stones" under an English culture.
            ShieldBlockedLabel.Text = key is null ? "Nothing to hunt on Lorrolix's own pages"
                : count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) +
                  (count == 1 ? " stone smashed on this page" : " stones smashed on this page");
            UpdateShieldWall(key, privateSessionId, hunting, count);
            // Priority order: a pending save error wins, then the private-site note, then a
            // preference load error, then the default or per-site saving hint.
            ShieldSaveStatus.Text = shieldSaveError ?? (key is not null && privateSessionId is not null
                ? "This private tab’s site choice is kept only until the tab closes."
                : protection.SitePreferencesLoadError is { } loadError
                    ? "Saved site settings could not be loaded. " + loadError.Message
                    : key is null
                        ? "The default is saved on this computer. Reload web pages to update loaded resources."
                        : "Site choices are saved on this computer. Changing this mode reloads the site.");
            // The engine status is appended on its own line in every case, including after an
            // error message.
            ShieldSaveStatus.Text += "\n" + protection.Engine.StatusText;
        }

        /// <summary>
        /// Only Escape is handled. It closes the popup and puts focus back on the shield button,
        /// and marking the event handled stops it from reaching other handlers. Other keys pass
        /// through untouched.
        /// </summary>
        private void ShieldPopupKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Escape)
            {
                return;
            }
            CloseAllPopups();
            ProtectionButton.Focus();
            e.Handled = true;
        }

        private void ScrollTabs(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // When the tab strip cannot scroll, the event is left unhandled so it can bubble on.
            if (TabScroll.ScrollableWidth <= 0)
            {
                return;
            }
            // Subtracting the wheel delta maps one upward notch (delta 120) to a move of 120
            // pixels to the left.
            TabScroll.ScrollToHorizontalOffset(TabScroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// shieldBadgeShown caches the last count shown, so repeated calls with the same value do
        /// no work.
        /// </summary>
        private void UpdateShieldCountBadge(long count)
        {
            if (count == shieldBadgeShown)
            {
                return;
            }
            // The pop plays only when the count rises from a nonnegative previous value, so a
            // negative stored value suppresses the animation for the next shown count.
            bool popped = count > shieldBadgeShown && shieldBadgeShown >= 0;
            shieldBadgeShown = count;
            if (count <= 0)
            {
                ShieldCountBadge.Visibility = Visibility.Collapsed;
                return;
            }
            // Counts above 99 are capped in the text, so 150 shows "99+".
            ShieldCountText.Text = count > 99 ? "99+" : count.ToString(CultureInfo.CurrentCulture);
            ShieldCountBadge.Visibility = Visibility.Visible;
            if (popped && MotionEnabled)
            {
                // A quick overshoot-and-settle, not a ticking count.
                var pop = new DoubleAnimation(1.25, 1.0, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                // One animation object drives both axes, keeping the pop uniform, and each call
                // replaces any pop still running.
                ShieldCountScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
                ShieldCountScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
            }
        }

        private void UpdateShieldWall(string? site, string? privateSession, bool enabled, long count)
        {
            // The wall is only drawn while the panel is open.
            if (!ShieldPopup.IsOpen)
            {
                return;
            }
            FillShieldWall(site, privateSession, enabled, count);
        }

        private void FillShieldWall(string? site, string? privateSession, bool enabled, long count)
        {
            // The stage is created once, on first fill. Its background moves onto the rounded host
            // and is then cleared on the stage, so the host alone paints it.
            if (shieldWall is null)
            {
                shieldWall = new CaveStage(308, 124, 110, DrawShieldWall, "bhimbetka-hunt.jpg") { ManScale = 0.56 };
                CaveStage.RoundCorners(ShieldWallHost);
                ShieldWallHost.Background = shieldWall.Background;
                shieldWall.Background = null;
                ShieldWallHost.Child = shieldWall;
            }
            // A higher count arms the swing only when no swing is running (shieldSwing below
            // zero), so a throw already in progress is not restarted.
            if (count > shieldWallCount && shieldSwing < 0)
            {
                shieldSwing = 0;
            }
            shieldWallCount = count;
            // Internal pages get an empty list rather than a stats lookup with a null site.
            shieldBlocked = site is null ? Array.Empty<(string, long)>() : protection.Stats.Blocked(site, privateSession);
            ShieldBlockedList.Children.Clear();
            // At most five rows are built, in the order the stats return them. With eight entries,
            // five rows appear followed by "and 3 more".
            foreach (var item in shieldBlocked.Take(5))
            {
                var row = new Grid { Margin = new Thickness(0, 5, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var rock = CaveStage.Rock(Seed(item.Site), 12, CaveStage.StoneGrey);
                rock.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(rock);
                var name = new TextBlock { Text = item.Site, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = item.Site };
                name.SetResourceReference(TextBlock.ForegroundProperty, "ChromeText");
                Grid.SetColumn(name, 1);
                row.Children.Add(name);
                var total = new TextBlock { Text = item.Count.ToString("N0", CultureInfo.CurrentCulture), FontSize = 12, Margin = new Thickness(10, 0, 0, 0) };
                total.SetResourceReference(TextBlock.ForegroundProperty, "ChromeSecondaryText");
                Grid.SetColumn(total, 2);
                row.Children.Add(total);
                ShieldBlockedList.Children.Add(row);
            }
            if (shieldBlocked.Length > 5)
            {
                var more = new TextBlock { Text = $"and {shieldBlocked.Length - 5} more", FontSize = 11.5, Margin = new Thickness(20, 5, 0, 0) };
                more.SetResourceReference(TextBlock.ForegroundProperty, "ChromeMutedText");
                ShieldBlockedList.Children.Add(more);
            }
            var overall = protection.Stats.Totals();
            ShieldToday.Text = overall.Today.ToString("N0", CultureInfo.CurrentCulture);
            ShieldWeek.Text = overall.Week.ToString("N0", CultureInfo.CurrentCulture);
            ShieldAll.Text = overall.AllTime.ToString("N0", CultureInfo.CurrentCulture);
            // Moving mirrors the hunting state, and DrawShieldWall reads it to choose between the
            // slumped figure and the active poses.
            shieldWall.Moving = enabled;
            shieldWall.Redraw();
        }

        /// <summary>
        /// Operator precedence makes each step (sum * 31 + letter) &amp; 0xFFFF, keeping the seed
        /// in 0 to 65535 and never negative. For "a" (97): 17 * 31 + 97 = 624. An empty string
        /// yields 17.
        /// </summary>
        private static int Seed(string text) => text.Aggregate(17, (sum, letter) => sum * 31 + letter & 0xFFFF);

        /// <summary>
        /// Drawing callback for the stage. It reads shieldBlocked, so FillShieldWall must assign
        /// that field before any redraw.
        /// </summary>
        private void DrawShieldWall(CaveStage stage)
        {
            var ground = stage.Children;
            var terrace = new Path { Data = Geometry.Parse($"M0,{stage.Ground} C90,{stage.Ground - 3} 200,{stage.Ground + 3} {stage.Width},{stage.Ground} L{stage.Width},{stage.Height} L0,{stage.Height} Z"), Fill = CaveStage.Dark };
            ground.Add(terrace);
            // At most 27 stones are drawn, in three courses of nine, each course shifted right by
            // 9 and raised by 15.
            var shown = Math.Min(shieldBlocked.Length, 27);
            for (int i = 0; i < shown; i++)
            {
                int seed = Seed(shieldBlocked[i].Site);
                // Example: i = 10 gives column 1 and course 1, so x = 116 + 20 + 9 = 145. The size
                // is 17 to 21 depending on the seed, and y sits size * 0.8 above the ground,
                // lifted 15 for the course.
                int column = i % 9, course = i / 9;
                double x = 116 + column * 20 + course * 9;
                int size = 17 + seed % 5;
                double y = stage.Ground - size * 0.8 - course * 15 + 2;
                // Stones whose x would come within 18 of the right edge are skipped, not clipped.
                if (x > stage.Width - 18) { continue; }
                // Each stone is the same seeded rock drawn twice, clipped to its left 48% and to
                // the part from 52%, then tilted apart about its bottom centre. A crack stroke is
                // drawn between the halves so the stone reads as split.
                var left = CaveStage.Rock(seed, size, CaveStage.StoneGrey);
                left.Clip = new RectangleGeometry(new Rect(0, 0, size * 0.48, size));
                left.RenderTransform = new RotateTransform(-9, size / 2, size);
                var right = CaveStage.Rock(seed, size, CaveStage.StoneGrey);
                right.Clip = new RectangleGeometry(new Rect(size * 0.52, 0, size * 0.5, size));
                right.RenderTransform = new RotateTransform(11, size / 2, size);
                stage.Add(left, x, y);
                stage.Add(right, x + 1.5, y);
                stage.Add(new Path { Data = Geometry.Parse("M0,0 l3,4 l-2,3 l3,5"), Stroke = CaveStage.OchreDark, StrokeThickness = 1.3 }, x + size * 0.42, y + 1);
            }
            // When the shield is relaxed the figure slumps, and no throw is drawn even if one is
            // armed.
            if (!stage.Moving)
            {
                stage.Man(CavePoses.Slump(), 60, 0);
                return;
            }
            // shieldSwing is the frame counter across redraws. Frames 0 to 9 are drawn, then it
            // resets to -1: windup on 0 to 3, throw on 4 and 5, follow-through on 6 to 9.
            if (shieldSwing >= 0)
            {
                int frame = shieldSwing++;
                if (shieldSwing > 9) { shieldSwing = -1; }
                stage.Man(frame < 4 ? CavePoses.Windup() : frame < 6 ? CavePoses.Throw() : CavePoses.Follow(), 66, 0);
                // Flecks appear on frames 5 to 8, spreading with frame - 4, so by frame 8 they
                // reach up to 28 pixels sideways from the impact point.
                if (frame >= 5 && frame < 9)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        var fleck = new Rectangle { Width = 3, Height = 3, Fill = CaveStage.StoneGrey, RenderTransform = new RotateTransform(i * 30) };
                        stage.Add(fleck, 112 + Math.Cos(i) * (frame - 4) * 7, stage.Ground - 14 - Math.Sin(i + 0.6) * (frame - 4) * 8);
                    }
                }
                return;
            }
            // The idle figure is drawn only while hunting with no swing armed.
            stage.Man(CavePoses.Stand(CaveTool.Club), 64, 0);
        }

        private async void OpenShortcutDecks()
        {
            // Private windows and private tabs never open the deck editor.
            if (IsPrivateWindow || activeTab?.IsPrivate == true)
            {
                return;
            }
            // The method passes itself to the guard and stops whenever the guard returns false.
            if (!GuardModsIntent(OpenShortcutDecks))
            {
                return;
            }
            var view = new StudyToolWindow(this, "Shortcut decks", "Up to six named decks, 28 shortcuts total. Removing a deck moves its links to the first remaining deck. Website addresses and artwork are kept.");
            view.Show();
            try
            {
                var editor = new ShortcutDeckEditorState { owner = this, view = view };
                // Loading runs off the UI thread under the window's lifetime token. If the window
                // is retired meanwhile, the rest of the setup is skipped so no controls are added
                // to a dead window.
                var document = await Task.Run(editor.LoadDocument, view.Lifetime.Token);
                if (view.Retired)
                {
                    return;
                }
                // First throws when no deck is selected. The catch below then shows the message in
                // the tool window.
                var picker = new ComboBox { ItemsSource = document.Decks, DisplayMemberPath = "Name", SelectedItem = document.Decks.First(deck => deck.Id == document.SelectedDeck), Style = BrowserToolsTheme.ComboStyle, Margin = new Thickness(0, 0, 0, 12) };
                view.Body.Children.Add(picker);
                // The name field starts with the selected deck's name.
                var name = view.Input("Deck name", ((HomeShortcutDeck)picker.SelectedItem).Name);
                var links = new ListBox { MinHeight = 100, MaxHeight = 180, SelectionMode = SelectionMode.Multiple, Margin = new Thickness(0, 0, 0, 12), DisplayMemberPath = "Name", Foreground = Brushes.White, Background = Brushes.Transparent };
                view.Body.Children.Add(links);
                // The form object holds the document, the controls and the editor, so every button
                // handler works on the same shared state.
                var form = new ShortcutDeckEditorForm { document = document, picker = picker, name = name, links = links, editor = editor };
                picker.SelectionChanged += form.OnDeckPicked;
                // The lists are filled once here after the selection handler is attached, and
                // later deck picks refresh them through OnDeckPicked.
                form.RefreshLists();
                var actions = new WrapPanel();
                view.Body.Children.Add(actions);
                actions.Children.Add(view.Button("Add deck", form.AddDeckAsync));
                actions.Children.Add(view.Button("Rename selected deck", form.RenameDeckAsync));
                actions.Children.Add(view.Button("Move selected links into this deck", form.MoveLinksAsync));
                actions.Children.Add(view.Button("Make this deck active", form.SelectDeckAsync));
                actions.Children.Add(view.Button("Remove selected deck", form.RemoveDeckAsync));
                foreach (var button in actions.Children.OfType<Button>())
                {
                    button.Margin = new Thickness(0, 0, 8, 8);
                }
            }
            catch (Exception ex)
            {
                // Load and setup errors become status text, but only while the window is still
                // alive.
                if (!view.Retired) { view.Status.Text = ex.Message; }
            }
        }

        /// <summary>
        /// Returns true when links, folders or decks differ from the stored document. Order counts,
        /// so the same links in a new order also count as a change.
        /// </summary>
        private bool ShortcutStructureChanged(HomeShortcutDocument next)
        {
            // Any missing array throws instead of counting as a change.
            if (next.Links is null || next.Folders is null || next.Decks is null)
            {
                throw new ArgumentException("Shortcut structural data is missing.");
            }
            var current = services.HomeShortcuts.Read();
            // A missing stored document always counts as changed. Links and folders are compared
            // only on the listed fields, so other properties never trigger a change. A null entry
            // in the new lists becomes null, which never equals a projected stored entry.
            return current is null ||
                !next.Links.Select(link => link is null ? null : new { link.Id, link.Name, link.Url, link.DeckId, link.FolderId })
                    .SequenceEqual(current.Links.Select(link => new { link.Id, link.Name, link.Url, link.DeckId, link.FolderId })) ||
                !next.Folders.Select(folder => folder is null ? null : new { folder.Id, folder.Name, folder.DeckId, folder.ShowInSidebar })
                    .SequenceEqual(current.Folders.Select(folder => new { folder.Id, folder.Name, folder.DeckId, folder.ShowInSidebar })) ||
                !next.Decks.AsSpan().SequenceEqual(current.Decks);
        }
    }
}
