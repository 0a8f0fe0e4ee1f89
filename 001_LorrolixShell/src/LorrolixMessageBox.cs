using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lorrolix.Shell;

/// <summary>
/// MessageBox replacement. Mirrors the MessageBox.Show overloads and renders
/// the Lorrolix card language: round icon badge, caption, newline-preserving
/// body, and buttons. Without a usable Lorrolix window, or when
/// MessageBoxOptions are requested, it falls back to the plain WPF MessageBox
/// so startup failures still show before the window exists.
/// </summary>
internal static class LorrolixMessageBox
{
    internal static MessageBoxResult Show(string text)
        => Show(null, text, "Lorrolix", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);

    internal static MessageBoxResult Show(string text, string caption)
        => Show(null, text, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);

    internal static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        => Show(null, text, caption, button, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);

    internal static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        => Show(null, text, caption, button, icon, MessageBoxResult.None, MessageBoxOptions.None);

    internal static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        => Show(null, text, caption, button, icon, defaultResult, MessageBoxOptions.None);

    internal static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options)
        => Show(null, text, caption, button, icon, defaultResult, options);

    internal static MessageBoxResult Show(Window? owner, string text)
        => Show(owner, text, "Lorrolix", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);

    internal static MessageBoxResult Show(Window? owner, string text, string caption)
        => Show(owner, text, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);

    internal static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button)
        => Show(owner, text, caption, button, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);

    internal static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        => Show(owner, text, caption, button, icon, MessageBoxResult.None, MessageBoxOptions.None);

    internal static MessageBoxResult Show(Window? owner, string text, string caption,
        MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options = MessageBoxOptions.None)
    {
        string safeText = text ?? "";
        string safeCaption = caption ?? "Lorrolix";
        // A passed owner is used only when it is loaded and visible. Otherwise the active window
        // is borrowed, so a hidden or closed owner still gets a styled dialog.
        bool ownerOnThread = owner is not null && owner.Dispatcher.CheckAccess();
        Window? lorrolixOwner = ownerOnThread && owner is { IsLoaded: true, IsVisible: true } ? owner : ActiveLorrolixWindow();
        // The dialog must be built on the owner's dispatcher thread. Calls from other threads go
        // to the stock box, which works from any thread.
        if (lorrolixOwner is null || !lorrolixOwner.Dispatcher.CheckAccess() || options != MessageBoxOptions.None)
        {
            // No Lorrolix window, or Right-to-Left options the Lorrolix chrome
            // cannot mirror yet: the stock MessageBox keeps those semantics.
            return ownerOnThread
                ? MessageBox.Show(owner!, safeText, safeCaption, button, icon, defaultResult, options)
                : MessageBox.Show(safeText, safeCaption, button, icon, defaultResult, options);
        }
        try
        {
            var dialog = new LorrolixDialogWindow(lorrolixOwner, safeText, safeCaption, button, icon, defaultResult);
            dialog.ShowDialog();
            return dialog.Result;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            CrashLog.Write("Styled message could not be shown", ex);
            return MessageBox.Show(lorrolixOwner, safeText, safeCaption, button, icon, defaultResult, options);
        }
    }

    /// <summary>A question owned by a tool window, with the caption first. Wait keeps the caller waiting for the answer.</summary>
    internal static MessageBoxResult Owned(Window owner, string caption, string text, MessageBoxButton button,
        MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxPlacement placement)
        => Show(owner, text, caption, button, icon, defaultResult);

    /// <summary>
    /// Asks first: confirm returns the change to make, or null when the person declined or the
    /// subject changed meanwhile. The change runs off the UI thread; done is then told of its
    /// failure, or of null when it went through.
    /// </summary>
    internal static async Task TakeConfirmed(Func<Action?> confirm, Action<Exception?> done)
    {
        if (confirm() is not { } change) return;
        Exception? failure = null;
        try { await Task.Run(change); }
        catch (Exception error) when (error is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
        {
            failure = error;
            CrashLog.Write("Confirmed change failed", error);
        }
        done(failure);
    }

    /// <summary>
    /// A Yes/No question asked after the current input has been handled, so it never opens inside
    /// another handler. True only for Yes; a dialog that can't be shown counts as No.
    /// </summary>
    internal static async Task<bool> ShowConfirmationAsyncSafely(Window owner, string caption, string text)
    {
        try
        {
            return await owner.Dispatcher.InvokeAsync(() => Show(owner, text, caption, MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No)) == MessageBoxResult.Yes;
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            CrashLog.Write("Confirmation could not be shown", error);
            return false;
        }
    }

    /// <summary>
    /// Ownerless dialogs get the most plausible Lorrolix anchor: the active
    /// visible window if there is one, else any visible window the
    /// application still knows. Null only when no Lorrolix window exists yet.
    /// LorrolixDialogWindow is excluded — a currently open dialog must never
    /// become the owner of another.
    /// </summary>
    private static Window? ActiveLorrolixWindow()
    {
        Application? app = Application.Current;
        // Application.Windows may only be read on the application's own thread, so off-thread
        // callers get null and use the stock box.
        if (app is null || !app.Dispatcher.CheckAccess()) return null;
        Window? visible = null;
        foreach (Window window in app.Windows)
        {
            if (window is not { IsLoaded: true, IsVisible: true } || window is LorrolixDialogWindow)
                continue;
            // An active window wins at once. Otherwise the first loaded, visible window in
            // Application.Windows order is used.
            if (window.IsActive) return window;
            visible ??= window;
        }
        return visible;
    }
}

/// <summary>
/// The dialog itself: icon badge, heading, wrapped body, and buttons in
/// MessageBoxButton's canonical order.
/// </summary>
internal sealed class LorrolixDialogWindow : LorrolixStyledWindow
{
    internal MessageBoxResult Result { get; private set; }

    internal LorrolixDialogWindow(Window owner, string text, string caption,
        MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultResult)
        : base(owner, CleanCaption(caption, icon), 500, 320, "bhimbetka-hunt.jpg")
    {
        SizeToContent = SizeToContent.Height;
        double idealHeight = 320;
        // The window may grow to the work area minus 80, but never below 320. With a 1040-pixel
        // work area, MaxHeight is 960.
        MaxHeight = Math.Max(idealHeight, SystemParameters.WorkArea.Height - 80);
        SetVeil(1);

        ((MessageBoxResult Result, string Label)[] Actions, MessageBoxResult Cancel) layout = buttons switch
        {
            MessageBoxButton.OKCancel        => ([(MessageBoxResult.Cancel, "Cancel"), (MessageBoxResult.OK, "OK")], MessageBoxResult.Cancel),
            MessageBoxButton.YesNo           => ([(MessageBoxResult.No, "No"), (MessageBoxResult.Yes, "Yes")], MessageBoxResult.No),
            MessageBoxButton.YesNoCancel     => ([(MessageBoxResult.Cancel, "Cancel"), (MessageBoxResult.No, "No"), (MessageBoxResult.Yes, "Yes")], MessageBoxResult.Cancel),
            _                                => ([(MessageBoxResult.OK, "OK")], MessageBoxResult.OK),
        };
        (MessageBoxResult Result, string Label)[] actions = layout.Actions;
        // Closing without a button (Escape, the close box) reports the cancelling choice.
        Result = layout.Cancel;
        // A requested default counts only if one of the shown buttons offers it. Otherwise the
        // last button is the default: YesNo with defaultResult OK makes Yes the default.
        MessageBoxResult dflt = defaultResult != MessageBoxResult.None && actions.Any(a => a.Result == defaultResult)
            ? defaultResult : actions[^1].Result;

        var surface = new StackPanel { Margin = new Thickness(40, 4, 36, 28) };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var badge = Badge(icon);
        DockPanel.SetDock(badge, Dock.Left);
        header.Children.Add(badge);
        // This is the same cleaned caption handed to the base window, so the heading and the
        // window title match.
        var title = Heading(CleanCaption(caption, icon), 22);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        surface.Children.Add(header);

        var content = Body(text, Muted, 13.5);
        // Long text scrolls instead of pushing the buttons off screen. The cap is the work area
        // minus 320, at least 160: 1040 gives 720.
        surface.Children.Add(new ScrollViewer { Content = content, MaxHeight = Math.Max(160, SystemParameters.WorkArea.Height - 320), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0) });

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 24, 0, 0),
        };
        Button? focus = null;
        foreach ((MessageBoxResult result, string label) in actions)
        {
            // Each button's handler captures its own result.
            MessageBoxResult chosen = result;
            Button button = chosen == dflt
                ? Primary(label, () => Finish(chosen))
                : Secondary(label, () => Finish(chosen));
            button.MinWidth = 96;
            button.Margin = new Thickness(10, 0, 0, 0);
            // dflt always matches exactly one action, so one button gets IsDefault (Enter) and
            // focus is never left null.
            if (chosen == dflt) { button.IsDefault = true; focus = button; }
            buttonRow.Children.Add(button);
        }
        surface.Children.Add(buttonRow);

        Show(surface, centered: true);
        Stagger(surface, 40, 50);
        NativeToolAccessibility.Attach(this, surface);
        // Focus waits for Loaded, when the button is in a live visual tree and can take keyboard
        // focus.
        Loaded += (_, _) => focus?.Focus();
    }

    private void Finish(MessageBoxResult result)
    {
        Result = result;
        Close();
    }

    /// <summary>
    /// Escape closes without Finish, so Result keeps the cancelling choice set in the constructor.
    /// </summary>
    protected override bool CanEscape => true;

    /// <summary>
    /// Strips the legacy "Lorrolix · " caption prefix ("Lorrolix - " /
    /// "Lorrolix — " / "Lorrolix: " forms too) and falls back to a title
    /// derived from the icon when the caption adds nothing.
    /// </summary>
    private static string CleanCaption(string caption, MessageBoxImage icon)
    {
        string trimmed = (caption ?? "").Trim();
        // Prefixes are checked in this order against the already-stripped string, so "Lorrolix ·
        // Lorrolix - X" becomes "X". Matching is ordinal and case-sensitive.
        foreach (string prefix in new[] { "Lorrolix · ", "Lorrolix - ", "Lorrolix — ", "Lorrolix: " })
            if (trimmed.StartsWith(prefix, StringComparison.Ordinal))
                trimmed = trimmed[prefix.Length..];
        // The overloads without a caption pass "Lorrolix", which lands here. With Question it
        // becomes "Please confirm". Warning shares Exclamation's value and Stop/Hand share
        // Error's, so those are covered too. Information and None keep "Lorrolix".
        if (trimmed.Length == 0 || trimmed == "Lorrolix")
            trimmed = icon switch
            {
                MessageBoxImage.Question    => "Please confirm",
                MessageBoxImage.Exclamation => "Heads up",
                MessageBoxImage.Error       => "Something went wrong",
                _                           => "Lorrolix",
            };
        return trimmed;
    }

    private static FrameworkElement Badge(MessageBoxImage icon)
    {
        // The shapes are drawn on a 24-unit grid and scaled uniformly into the 18×18 path.
        // Information and None share the default glyph.
        string geometry = icon switch
        {
            MessageBoxImage.Question    => "M9,9 A3,3 0 1 1 13,11.8 C12.3,12.2 12,12.7 12,13.5 L12,14 M12,17.5 L12,17.6 M12,3 A9,9 0 1 1 12,21 A9,9 0 1 1 12,3",
            MessageBoxImage.Exclamation => "M12,3 L22,20 L2,20 Z M12,9 L12,14 M12,17 L12,17.1",
            MessageBoxImage.Error       => "M12,3 A9,9 0 1 1 12,21 A9,9 0 1 1 12,3 M9,9 L15,15 M15,9 L9,15",
            _                           => "M12,3 A9,9 0 1 1 12,21 A9,9 0 1 1 12,3 M12,11 L12,16 M12,7.5 L12,7.6",
        };
        var grid = new Grid
        {
            Width = 40, Height = 40,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = Frozen("#14FFFFFF"),
            BorderBrush = Frozen("#2EFFFFFF"),
            BorderThickness = new Thickness(1),
        });
        // Round caps turn the tiny 0.1-unit segments into the dots of the "?", "!" and "i" glyphs.
        grid.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(geometry),
            Stroke = icon switch
            {
                MessageBoxImage.Exclamation => Frozen("#E0A774"),
                MessageBoxImage.Error       => Frozen("#FF8A80"),
                _                           => Ink,
            },
            StrokeThickness = 1.7,
            Width = 18, Height = 18,
            Stretch = Stretch.Uniform,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        });
        return grid;
    }
}
