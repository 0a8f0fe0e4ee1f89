/*
 * Handles several main-window jobs: exporting bookmarks through a temporary file, the burn
 * animation that plays when a tab closes, the calculator window, chrome customization resources
 * and the payment-card vault. BeginBurnAnimationAsync stores a BurnAnimationState per tab in
 * burnAnimations and returns a task. CompleteBurnAnimation finishes that task and
 * ResetBurnAnimation cancels it, and both remove the handlers first. For cards,
 * InstallCardObserver injects a page script that posts a card message on checkout.
 * ReceiveCardSubmission checks it and queues OfferCard, which unlocks the shared vault only if the
 * user agrees. ApplyCardAction uses the cardWindowOpen flag so only one card dialog flow runs at a
 * time.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CefSharp;
using Color = System.Windows.Media.Color;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using SystemParameters = System.Windows.SystemParameters;
using ChromiumWebBrowser = CefSharp.Wpf.HwndHost.ChromiumWebBrowser;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>The saved cards, shared by every window through one vault.</summary>
    private static CardVault Cards => cardVault ??= new CardVault(ProfilePaths.FilePath("cards.bin"));

    /// <summary>Create a stream first so a full destination or read-only file cannot truncate the old export.</summary>
    internal void ExportBookmarks()
    {
        // Does nothing while the window is closed or browsing data is being cleared, so no dialog
        // appears in those states.
        if (closed || clearingBrowsingData) return;
        CloseAllPopups();
        // When bookmarkManager is a Window it owns the dialog and the message boxes; otherwise
        // this window does.
        var owner = bookmarkManager as Window ?? this;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export bookmarks",
            Filter = "Bookmark HTML (*.html)|*.html",
            FileName = "Lorrolix-bookmarks.html",
            DefaultExt = ".html",
            AddExtension = true,
            OverwritePrompt = true
        };
        // Cancel returns false and closing the dialog returns null, so in both cases nothing is
        // written.
        if (dialog.ShowDialog(owner) != true) return;
        string? temporaryFile = null;
        try
        {
            // omittedLinks counts entries the exporter left out, and the success message reports
            // them, e.g. 1234 shows as "1,234" in an en-US culture.
            var html = BookmarkHtml.Export(bookmarks, GetBookmarkFolders(), out var omittedLinks);
            var destination = Path.GetFullPath(dialog.FileName);
            var destinationDirectory = Path.GetDirectoryName(destination)!;
            // The temporary file is in the destination's own directory, so the later File.Move is
            // a rename in the same folder, and the GUID "N" format keeps the name unique.
            temporaryFile = Path.Combine(destinationDirectory, $".lorrolix-bookmarks-{Guid.NewGuid():N}.tmp");
            // CreateNew throws rather than reusing an existing file, and FileShare.None keeps
            // other processes out while it is written.
            using (var stream = new FileStream(temporaryFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // UTF-8 without a byte order mark.
                var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(html);
                stream.Write(bytes);
                // Flushing to disk before the move means the old export is replaced only by a file
                // whose bytes have been fully written out.
                stream.Flush(flushToDisk: true);
            }
            // If any earlier step throws, this line is never reached and the previous export at
            // the destination is left intact.
            File.Move(temporaryFile, destination, overwrite: true);
            LorrolixMessageBox.Show(owner,
                "Bookmarks exported." + (omittedLinks > 0 ? $"\n{omittedLinks:N0} unsupported addresses were omitted." : string.Empty),
                "Export bookmarks", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are reported here; any other exception propagates after
            // the finally block runs.
            LorrolixMessageBox.Show(owner, "The bookmarks could not be exported. " + exception.Message,
                "Export bookmarks", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, and deleting a missing
            // file does not throw; delete errors are swallowed so cleanup cannot replace the
            // outcome already shown.
            if (temporaryFile != null)
            {
                try { File.Delete(temporaryFile); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }
    }
    /// <summary>
    /// Returns a task that completes when the burn finishes, or at once when motion is off, and
    /// that is canceled if ResetBurnAnimation removes the state first.
    /// </summary>
    private Task BeginBurnAnimationAsync(BrowserTab tab)
    {
        // Tears down and cancels any earlier burn for the same tab, so the tab has only one entry
        // when Add runs below.
        ResetBurnAnimation(tab);
        var strip = tab.IsVertical ? VerticalTabHeaders : TabHeaders;
        // Forcing layout makes the strip generate item containers, so ContainerFromItem can find
        // the header.
        strip.UpdateLayout();
        // Without a container a detached element stands in; its ActualWidth is 0, so the rest of
        // the method still runs and the width animation goes from 0 to 0.
        var header = strip.ItemContainerGenerator.ContainerFromItem(tab) as FrameworkElement ?? new FrameworkElement();
        // Depth-first search of the header's visual tree; a fresh effect is used when none is
        // found.
        var effect = FindBurnEffect(header) ?? new BurnTabEffect();
        effect.ResetVisualState();
        effect.SetCurrentValue(BurnTabEffect.IsBurningProperty, true);
        // The current width is pinned as the panel's animated width so the header keeps its size
        // until the close animation starts.
        var fromWidth = Math.Max(0, header.ActualWidth);
        BrowserTabStripPanel.SetAnimatedWidth(header, fromWidth);
        header.SetCurrentValue(OpacityProperty, 1d);
        // Clipping keeps the content from spilling out while the width shrinks.
        header.ClipToBounds = true;
        // HoldEnd keeps the final animated values until CompleteBurnAnimation removes the
        // storyboard and sets them directly.
        var storyboard = new Storyboard { Duration = ShellMotion.Burn, FillBehavior = FillBehavior.HoldEnd };
        var state = new BurnAnimationState(header, effect, storyboard);
        // The state is registered before the motion check because CompleteBurnAnimation ignores
        // any state it cannot find in burnAnimations.
        burnAnimations.Add(tab, state);
        // With motion off the header jumps straight to its end state; the storyboard was never
        // begun, so IsStarted stays false and Storyboard.Remove is skipped.
        if (!AllowsBurnMotion())
        {
            CompleteBurnAnimation(tab, state);
            return state.Completion.Task;
        }

        // The ember colour moves from orange to amber over 320 ms; it has no repeat, so it holds
        // amber afterwards.
        var cycleColor = new ColorAnimation(Color.FromRgb(255, 106, 0), Color.FromRgb(255, 160, 0), TimeSpan.FromMilliseconds(320));
        AddBurnAnimation(storyboard, cycleColor, effect, BurnTabEffect.EmberColorProperty);
        // Intensity jumps to 0.12 at once, rises to 0.9 by 130 ms, eases to 0.6 by 340 ms and
        // falls to 0 at the end of ShellMotion.Burn.
        var cycleIntensity = new DoubleAnimationUsingKeyFrames();
        cycleIntensity.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.12, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        cycleIntensity.KeyFrames.Add(new EasingDoubleKeyFrame(0.9, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(130)),
            new QuadraticEase { EasingMode = EasingMode.EaseOut }));
        cycleIntensity.KeyFrames.Add(new EasingDoubleKeyFrame(0.6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(340)),
            new QuadraticEase { EasingMode = EasingMode.EaseInOut }));
        cycleIntensity.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(ShellMotion.Burn),
            new QuadraticEase { EasingMode = EasingMode.EaseIn }));
        AddBurnAnimation(storyboard, cycleIntensity, effect, BurnTabEffect.EmberIntensityProperty);
        // Charring runs from 110 ms to 630 ms.
        var charring = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(520))
        { BeginTime = TimeSpan.FromMilliseconds(110), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } };
        AddBurnAnimation(storyboard, charring, effect, BurnTabEffect.CharProgressProperty);
        // The width collapses from 640 ms to 820 ms.
        var close = new DoubleAnimation(fromWidth, 0, TimeSpan.FromMilliseconds(180))
        { BeginTime = TimeSpan.FromMilliseconds(640), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        AddBurnAnimation(storyboard, close, header, BrowserTabStripPanel.AnimatedWidthProperty);
        // The fade runs from 600 ms to 820 ms, so the header becomes invisible just as its width
        // reaches 0.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220))
        { BeginTime = TimeSpan.FromMilliseconds(600), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        AddBurnAnimation(storyboard, fade, header, OpacityProperty);
        // The lambdas are stored on the state because DetachBurnAnimation needs these exact
        // delegate instances to unsubscribe them.
        state.CompletedHandler = (_, _) => CompleteBurnAnimation(tab, state);
        // If the header leaves the visual tree, the burn is canceled and the header restored
        // instead of completed.
        state.UnloadedHandler = (_, _) => ResetBurnAnimation(tab);
        state.SystemSettingsChangedHandler = (_, args) =>
        {
            // Reacts only to changes of the animation or high-contrast setting that now forbid
            // motion; then it finishes the burn at once, going through the dispatcher when raised
            // on another thread.
            if (args.PropertyName is not (nameof(SystemParameters.ClientAreaAnimation) or nameof(SystemParameters.HighContrast)) ||
                AllowsBurnMotion()) return;
            if (Dispatcher.CheckAccess()) CompleteBurnAnimation(tab, state);
            else Dispatcher.BeginInvoke(() => CompleteBurnAnimation(tab, state));
        };
        storyboard.Completed += state.CompletedHandler;
        header.Unloaded += state.UnloadedHandler;
        // This static event keeps the handler, and through it this window, referenced until
        // DetachBurnAnimation removes it.
        SystemParameters.StaticPropertyChanged += state.SystemSettingsChangedHandler;
        try
        {
            // The storyboard is begun as controllable with this window as its container, which
            // Storyboard.Remove(this) needs later.
            storyboard.Begin(this, HandoffBehavior.SnapshotAndReplace, isControllable: true);
            // Set only after Begin succeeds, so cleanup calls Remove only on a storyboard that
            // actually started.
            state.IsStarted = true;
        }
        catch
        {
            // If Begin throws, the state is removed, the handlers are detached and the task
            // canceled before the exception is rethrown.
            ResetBurnAnimation(tab);
            throw;
        }
        return state.Completion.Task;
    }

    private void CompleteBurnAnimation(BrowserTab tab, BurnAnimationState state)
    {
        // Ignores a state that a newer burn for the same tab has replaced or that a reset has
        // removed.
        if (!burnAnimations.TryGetValue(tab, out var activeState) || !ReferenceEquals(activeState, state))
            return;
        // Guards against finishing twice, e.g. when both the storyboard's Completed and a settings
        // change fire.
        if (state.Completion.Task.IsCompleted) return;
        // The entry stays in burnAnimations after completion; only ResetBurnAnimation removes it.
        DetachBurnAnimation(state);
        // Removing the storyboard drops the values it held, so the end state is written back below
        // as current values.
        if (state.IsStarted) state.Storyboard.Remove(this);
        state.Header.BeginAnimation(BrowserTabStripPanel.AnimatedWidthProperty, null);
        state.Header.BeginAnimation(OpacityProperty, null);
        state.Effect.ResetVisualState();
        // The end state is zero width, invisible, no glow and fully charred.
        BrowserTabStripPanel.SetAnimatedWidth(state.Header, 0);
        state.Header.SetCurrentValue(OpacityProperty, 0d);
        state.Effect.SetCurrentValue(BurnTabEffect.EmberIntensityProperty, 0d);
        state.Effect.SetCurrentValue(BurnTabEffect.CharProgressProperty, 1d);
        state.Completion.TrySetResult();
    }

    /// <summary>
    /// Restores the header to a normal tab and cancels the task; it does nothing when the tab has
    /// no entry.
    /// </summary>
    private void ResetBurnAnimation(BrowserTab tab)
    {
        if (!burnAnimations.Remove(tab, out var state)) return;
        DetachBurnAnimation(state);
        if (state.IsStarted) state.Storyboard.Remove(this);
        state.Header.BeginAnimation(BrowserTabStripPanel.AnimatedWidthProperty, null);
        // Clearing the pinned width lets the strip panel size the header by its own rules again.
        state.Header.ClearValue(BrowserTabStripPanel.AnimatedWidthProperty);
        state.Header.BeginAnimation(OpacityProperty, null);
        state.Header.SetCurrentValue(OpacityProperty, 1d);
        state.Effect.ResetVisualState();
        // TrySetCanceled does nothing if the task already completed, so a reset after completion
        // leaves the awaited result as success.
        state.Completion.TrySetCanceled();
    }

    private bool AllowsBurnMotion() => MotionEnabled;

    private static void AddBurnAnimation(Storyboard storyboard, AnimationTimeline animation, DependencyObject target, DependencyProperty property)
    {
        // The target is set by object reference, so the elements need no names in a namescope.
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, new PropertyPath(property));
        storyboard.Children.Add(animation);
    }

    private static void DetachBurnAnimation(BurnAnimationState state)
    {
        // Each handler is removed only if it was assigned; on the motion-off path all three are
        // still null.
        if (state.CompletedHandler != null) state.Storyboard.Completed -= state.CompletedHandler;
        if (state.UnloadedHandler != null) state.Header.Unloaded -= state.UnloadedHandler;
        if (state.SystemSettingsChangedHandler != null) SystemParameters.StaticPropertyChanged -= state.SystemSettingsChangedHandler;
    }

    private static BurnTabEffect? FindBurnEffect(DependencyObject parent)
    {
        // Depth-first and returns the first match in child order, including the starting element
        // itself.
        if (parent is BurnTabEffect effect) return effect;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            if (FindBurnEffect(VisualTreeHelper.GetChild(parent, index)) is { } child) return child;
        return null;
    }

    private void ShowCalculator(object sender, RoutedEventArgs e)
    {
        OpenCalculator();
    }

    internal void OpenCalculator()
    {
        // Same early exit as the bookmark export while closing or clearing data.
        if (closed || clearingBrowsingData) return;
        CloseAllPopups();
        // The context is private if the window is private or the active tab is; no active tab
        // counts as not private.
        var context = IsPrivateWindow || activeTab?.IsPrivate == true;
        // A calculator opened for one context is closed rather than reused when the context
        // changes.
        if (calculatorWindow != null && context != calculatorPrivateContext)
        {
            calculatorWindow.Close();
            calculatorWindow = null;
        }
        if (calculatorWindow == null)
        {
            calculatorPrivateContext = context;
            calculatorWindow = new CalculatorWindow(this);
            // Clearing the field on close makes the next call create a new window.
            calculatorWindow.Closed += (_, _) => calculatorWindow = null;
            calculatorWindow.Show();
        }
        else
        {
            // A minimized window is restored first so that Activate brings it into view.
            if (calculatorWindow.WindowState == WindowState.Minimized) calculatorWindow.WindowState = WindowState.Normal;
            calculatorWindow.Activate();
        }
    }

    private void ApplyCanvasChromePreferences(bool highContrast)
    {
        // Without saved customization, default options are used.
        var chrome = AppearancePreferences.Customization?.Chrome ?? new ChromeCustomizationOptions();
        // Any font value other than "mono" or "serif" falls back to the Segoe UI family.
        FontFamily = new FontFamily(chrome.Font switch { "mono" => "Consolas", "serif" => "Georgia", _ => "Segoe UI Variable Text, Segoe UI" });
        Resources["ChromeButtonCornerRadius"] = new CornerRadius(chrome.ButtonRadius);
        Resources["ChromeAddressCornerRadius"] = new CornerRadius(chrome.AddressRadius);
        // Compact gives 26 by 26, roomy gives 34 wide by ToolTileSize tall, and any other value
        // gives 30 by 30.
        var (buttonWidth, buttonHeight) = chrome.Density switch
        {
            "compact" => (26d, 26d),
            "roomy" => (34d, ToolTileSize),
            _ => (30d, 30d)
        };
        Resources["ToolbarButtonWidth"] = buttonWidth;
        Resources["ToolbarButtonHeight"] = buttonHeight;
        Resources["ToolbarGlyphSize"] = chrome.IconSize;
        FontSize = chrome.TextSize;
        // In high contrast the sizes and font still apply, but the colour brushes below are not
        // replaced.
        if (highContrast) return;
        // An empty colour string leaves the existing resource brush in place.
        foreach (var (key, colour) in new (string Key, string Colour)[]
        {
            ("ChromeBackground", chrome.Background), ("ChromeInput", chrome.Input), ("ChromeText", chrome.Text),
            ("ChromeHover", chrome.Hover), ("ChromeRaised", chrome.Menu), ("ChromeDivider", chrome.Divider),
            ("ChromeSelectedTab", chrome.SelectedTab)
        })
            if (colour.Length > 0)
            {
                // The string goes through the WPF colour converter, e.g. "#FF6A00"; freezing makes
                // the brush read-only so it can be shared.
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour));
                brush.Freeze();
                Resources[key] = brush;
            }
    }
    private static object CardsForSettings()
    {
        try
        {
            // Look returns three values that map to the cards, code and ways fields sent to the
            // settings page.
            var (minutes, created, ways) = Cards.Look();
            return new
            {
                exists = Cards.Exists,
                cards = minutes,
                code = created,
                ways = ways.Select(way => new { Id = way.Id, Kind = way.Kind, Title = way.Title, added = way.Added.ToString("d", CultureInfo.CurrentCulture) }).ToArray(),
                problem = ""
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or CryptographicException)
        {
            // On a read failure the page is told a vault exists, shown with no cards or ways, plus
            // a message; problem is empty on success.
            return new { exists = true, cards = 0, code = false, ways = Array.Empty<object>(), problem = "The vault can't be read on this Windows account." };
        }
    }
    /// <summary>
    /// Runs one vault action by name and returns a status message; the flag rejects a second action
    /// while one is open, and the finally clears it on every return or throw.
    /// </summary>
    private async Task<string> ApplyCardAction(string action, string? key)
    {
        if (cardWindowOpen) return "Finish the other window first.";
        cardWindowOpen = true;
        try
        {
            switch (action)
            {
                case "open":
                    {
                        var open = OpenCards("Type or show your way in to see your cards.");
                        // A null result means the user cancelled unlocking or setup.
                        if (open == null) return "Still locked.";
                        new CardVaultWindow(this, open).ShowDialog();
                        return "Locked.";
                    }
                case "way.add":
                    // With no vault yet, adding a way in creates the vault instead.
                    if (!Cards.Exists)
                    {
                        using var created = VaultSetupWindow.Create(this, Cards);
                        return created == null ? "No vault was made." : "The vault is ready.";
                    }
                    using (var open = OpenCards("Open the vault to add another way in."))
                        return open == null ? "Still locked." : VaultSetupWindow.Add(this, Cards, open) ? "Saved." : "Nothing was changed.";
                case "way.remove":
                    using (var open = OpenCards("Open the vault to take a way in off."))
                    {
                        if (open == null) return "Still locked.";
                        // The kind is read before removal, because afterwards the way no longer
                        // appears in Look.
                        var remove = Cards.Look().Ways.FirstOrDefault(way => way.Id == key)?.Kind;
                        open.RemoveWay(key ?? "");
                        // HelloKey is forgotten only when the last "hello" way is gone; with two,
                        // removing one keeps it.
                        if (remove == "hello" && !Cards.Look().Ways.Any(way => way.Kind == "hello")) await HelloKey.ForgetAsync();
                        return "Taken off.";
                    }
                case "code.remove":
                    using (var open = OpenCards("Open the vault to turn the authenticator off."))
                    {
                        if (open == null) return "Still locked.";
                        open.SetAuthenticator(null, 0);
                        return "The authenticator is off.";
                    }
                case "destroy":
                    // Any answer other than Yes leaves the vault untouched.
                    if (LorrolixMessageBox.Show(this, "Delete the vault and every card in it?\n\nThis can't be undone. Nobody can bring the cards back.",
                        "Payment cards", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return "Nothing was deleted.";
                    Cards.Destroy();
                    await HelloKey.ForgetAsync();
                    return "The vault is gone.";
                // The finally still clears cardWindowOpen when this throws.
                default: throw new ArgumentException("Unknown card action.");
            }
        }
        finally { cardWindowOpen = false; }
    }
    /// <summary>
    /// Unlocks an existing vault, or runs setup when none exists; null means the user cancelled
    /// either.
    /// </summary>
    private OpenVault? OpenCards(string why)
        => Cards.Exists ? VaultUnlockWindow.Open(this, Cards, why) : VaultSetupWindow.Create(this, Cards);
    private bool CanUseCards(BrowserTab tab, ChromiumWebBrowser browser)
    {
        // Card features stay off for private, burning or failed tabs, for a browser that is not
        // the tab's current one, and for addresses with no origin.
        return !closed && !clearingBrowsingData && !tab.IsPrivate && !tab.IsBurning && tab.BurnError == null &&
            IsCurrentBrowser(tab, browser) && CardOrigin(browser.Address) != null;
    }
    private static string? CardOrigin(string? address) => LoginVault.Origin(address);
    private void InstallCardObserver(BrowserTab tab, ChromiumWebBrowser browser, string loadedAddress)
    {
        // Skips if the browser has left the origin of loadedAddress since the load, or if scripts
        // cannot run.
        if (!settings.Current.AskToSaveCards || !CanUseCards(tab, browser) ||
            CardOrigin(browser.Address) != CardOrigin(loadedAddress) || !NativeRenderer.LorrolixCanRunScripts(browser)) return;
        // The script runs only in secure contexts and once per document. It sorts inputs by
        // autocomplete token and label words, and on user-made submits or pay-like button clicks
        // it posts number, name and expiry, never the security code, at most once every 1500 ms.
        // The number must have 12 to 19 digits and pass the Luhn check; e.g. 4111111111111111 sums
        // to 30.
        browser.ExecuteScriptAsync(@"
(() => {
  if (!window.isSecureContext || window.__lorrolixCardObserver) return;
  window.__lorrolixCardObserver = true;
  let sentAt = 0;
  const visible = input => !input.disabled && !input.readOnly && input.getClientRects().length > 0;
  const said = input => [input.autocomplete, input.name, input.id, input.placeholder,
    input.getAttribute('aria-label'), input.labels && input.labels[0] ? input.labels[0].textContent : ''].join(' ').toLowerCase();
  const all = () => Array.from(document.querySelectorAll('input,select')).filter(visible);
  const kind = input => {
    const token = (input.autocomplete || '').toLowerCase(), words = said(input);
    if (input.type === 'password' && !/cc-/.test(token)) return '';
    if (/cc-csc/.test(token) || /\bcv[cv2]\b|security.?code|card.?code|csc/.test(words)) return 'csc';
    if (/cc-number/.test(token) || /(card|cc|credit|debit).{0,4}(number|num|no\b|nr)|cardnumber|kreditkarte|tarjeta|broj.?kartice/.test(words)) return 'number';
    if (/cc-exp-month/.test(token) || /(exp|card).{0,12}month|\bmm\b(?!.{0,3}(\/|yy))/.test(words)) return 'month';
    if (/cc-exp-year/.test(token) || /(exp|card).{0,12}year|^\s*yy(yy)?\s*$/.test(words)) return 'year';
    if (/cc-exp\b/.test(token) || /expir|exp.?date|mm\s*\/\s*yy|valid.?(thru|until)|ablauf|caducidad/.test(words)) return 'exp';
    if (/cc-(name|given-name|family-name)/.test(token) || /name.?on.?card|card.?holder|holder.?name|karteninhaber|titular/.test(words)) return 'name';
    return '';
  };
  const right = digits => { let sum = 0; for (let k = 0; k < digits.length; k++) { let d = +digits[digits.length - 1 - k]; if (k % 2) { d *= 2; if (d > 9) d -= 9; } sum += d; } return digits.length >= 12 && digits.length <= 19 && sum % 10 === 0; };
  const look = () => {
    if (!window.CefSharp || Date.now() - sentAt < 1500) return;
    const found = {}; for (const input of all()) { const what = kind(input); if (what && what !== 'csc' && !found[what] && input.value) found[what] = input.value.slice(0, 80); }
    const number = (found.number || '').replace(/\D/g, ''); if (!right(number)) return;
    let month = found.month || '', year = found.year || ''; if (found.exp) { const m = found.exp.match(/(\d{1,2})\s*[\/\-. ]?\s*(\d{4}|\d{2})\s*$/); if (m) { month = m[1]; year = m[2]; } }
    sentAt = Date.now(); CefSharp.PostMessage({ type: 'lorrolix.card.submit', number, name: found.name || '', month: month.replace(/\D/g, '').slice(0, 2), year: year.replace(/\D/g, '').slice(-4) });
  };
  document.addEventListener('submit', event => { if (event.isTrusted) look(); }, true);
  document.addEventListener('click', event => { if (!event.isTrusted) return; const button = event.target.closest && event.target.closest('button,input[type=""submit""],[role=""button""]'); if (button && ((button.form && button.type === 'submit') || /pay|buy|order|checkout|purchase|subscribe|donate|place|continue|next|confirm|bezahl|kaufen|pagar|comprar|plati|kupi/i.test((button.innerText || button.value || button.getAttribute('aria-label') || '').trim()))) look(); }, true);
})();");
    }
    private void ReceiveCardSubmission(BrowserTab tab, ChromiumWebBrowser browser, string frameAddress, IDictionary<string, object?> message)
    {
        // Reads a string value cut to max characters; a missing or non-string value gives "".
        string Field(string key, int max) =>
            message.TryGetValue(key, out var value) && value is string text ? (text.Length > max ? text[..max] : text) : "";
        // The origin comes from the frame that sent the message, not the top-level address.
        if (!tab.IsPrivate && settings.Current.AskToSaveCards && CardOrigin(frameAddress) is { } origin)
        {
            // The number is checked again here rather than relying on the page's own check.
            var number = CardNumbers.Digits(Field("number", 40));
            if (!CardNumbers.IsValid(number)) return;
            var name = Field("name", 80).Trim();
            int.TryParse(Field("month", 2), out var month);
            int.TryParse(Field("year", 4), out var year);
            // Two-digit years are read as 20xx: an expiry of "08/27" arrives as month "08" and
            // year "27", giving 8 and 2027; a failed parse stays 0.
            if (year is > 0 and < 100) year += 2000;
            var now = DateTime.Now;
            // A bad month, or a year before the current one or more than 30 years ahead, clears
            // both, so the card is offered without an expiry.
            if (month is < 1 or > 12 || year < now.Year || year > now.Year + 30) (month, year) = (0, 0);
            // The offer is queued on the UI dispatcher because it opens dialogs.
            QueueUi(() => OfferCard(new SavedCard("", "", name, number, month, year), origin), DispatcherPriority.Normal);
        }
    }

    /// <summary>Asks whether to keep a card read off a page: Keep, or never on this site.</summary>
    private void OfferCard(SavedCard card, string origin)
    {
        // An origin declined with "Never here" is not asked again.
        if (NeverOffers().Contains(origin)) return;
        // Only the host of the origin is shown in the offer.
        var offer = new CardOfferWindow(this, card, new Uri(origin).Host);
        if (offer.ShowDialog() != true)
        {
            // Declining with the Never flag set records the origin so it is not offered again.
            if (offer.Never) KeepNever(origin);
            return;
        }
        // The vault is unlocked only after the user agrees; null means unlocking was cancelled.
        using var vault = OpenCards("Open the vault to keep this card.");
        if (vault == null) return;
        // A card counts as already kept only if number, month and year all match; the same number
        // with a new expiry is offered again.
        if (vault.Cards.Any(kept => kept.Number == card.Number && kept.Month == card.Month && kept.Year == card.Year))
        {
            ShowPlayerNotice("Payment cards", "This card is in your vault already.");
            return;
        }
        var edit = new CardEditWindow(this, card, "Keep this card");
        // The edit window can change the card before it is kept; no result means nothing is saved.
        if (edit.ShowDialog() != true || edit.Result is not { } kept) return;
        try
        {
            vault.Put(kept);
            ShowPlayerNotice("Payment cards", "Kept, encrypted.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Save failures are shown as a notice instead of propagating.
            ShowPlayerNotice("Payment cards", ex.Message);
        }
    }

    /// <summary>Never offer on this origin. Outside the vault, so the refusal does not have to unlock anything.</summary>
    private static string NeverFile => ProfilePaths.FilePath("cards-never.json");
}
