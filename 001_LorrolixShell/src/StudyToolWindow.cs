using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows;
using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>Lightweight native tool dialog.</summary>
internal class StudyToolWindow : Window
{
    private readonly DockPanel footer;
    private string? interaction;
    internal bool Retired { get; private set; }

    internal Button FooterAction(Button button)
    {
        button.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(button, Dock.Right);
        // Status is always the footer's last child and fills the leftover width, so new actions go
        // just before it. Each one docks right of what is left, so actions line up leftward from
        // Close in the order they are added.
        footer.Children.Insert(footer.Children.Count - 1, button);
        return button;
    }
    internal readonly StackPanel Body = new();
    internal readonly TextBlock Status = new() { TextWrapping = TextWrapping.Wrap, MinHeight = 28 };
    internal readonly CancellationTokenSource Lifetime = new();

    internal StudyToolWindow(MainWindow owner, string title, string description)
    {
        Owner = owner;
        Icon = owner.Icon;
        Title = title;
        FontFamily = owner.FontFamily;
        Width = 740;
        Height = 630;
        MinWidth = 460;
        MinHeight = 360;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Brings in the owner's styles so FindResource and the "Chrome…" resource references below
        // can find their keys. The glass dictionary is merged later, so it wins on any key both
        // define.
        Resources.MergedDictionaries.Add(owner.Resources);
        Resources.MergedDictionaries.Add(InstallerToolChrome.GlassResources());
        Background = LorrolixStyledWindow.Shell;
        Foreground = LorrolixStyledWindow.Ink;
        FontFamily = LorrolixStyledWindow.UiFont;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        // With no system caption, the custom title bar handles dragging. The 6px border keeps the
        // edges resizable.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0)
        });
        // The native frame can only be styled once the window handle exists.
        SourceInitialized += (_, _) => InstallerToolChrome.RoundedDarkFrame(this);

        var root = new DockPanel { Margin = new Thickness(36, 4, 34, 26) };
        // Description is a fixed header; the action row stays pinned at the bottom
        // even when the dialog's content grows taller than the window.
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        var heading = Label(title, 28);
        heading.FontFamily = LorrolixStyledWindow.Display;
        heading.FontWeight = FontWeights.SemiBold;
        heading.Margin = new Thickness(0, 0, 0, 6);
        header.Children.Add(heading);
        var intro = Label(description, 13.5);
        intro.Foreground = LorrolixStyledWindow.Muted;
        intro.LineHeight = 20;
        header.Children.Add(intro);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        Status.Foreground = LorrolixStyledWindow.Muted;
        Status.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(Status, "Tool status");
        AutomationProperties.SetLiveSetting(Status, AutomationLiveSetting.Polite);
        var close = Button("Close", () => { Close(); return Task.CompletedTask; });
        close.Margin = new Thickness(12, 0, 0, 0); close.IsCancel = true;
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        // Must be added last: FooterAction inserts before the last child and relies on Status
        // being the fill element.
        footer.Children.Add(Status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        // Everything between description and actions scrolls together.
        root.Children.Add(new Border
        {
            Padding = new Thickness(20, 18, 14, 10),  // 14 keeps content clear of the 8px scroll bar
            CornerRadius = new CornerRadius(14),
            Background = LorrolixStyledWindow.Card,
            BorderBrush = LorrolixStyledWindow.Hairline,
            BorderThickness = new Thickness(1),
            Child = new ScrollViewer { Content = Body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 6, 0) },
        });
        var shellContent = new DockPanel();
        var shellTitleBar = InstallerToolChrome.TitleBar(this, title, false);
        DockPanel.SetDock(shellTitleBar, Dock.Top);
        shellContent.Children.Add(shellTitleBar);
        shellContent.Children.Add(root);
        var shell = new Grid();
        // Added first so the content that follows draws over the backdrop.
        shell.Children.Add(InstallerToolChrome.Backdrop("bhimbetka-hunt.jpg"));
        shell.Children.Add(shellContent);
        Content = shell;
        var opener = Keyboard.FocusedElement;
        NativeToolAccessibility.Attach(this, root, null, null, () => { owner.Dispatcher.BeginInvoke(() => owner.RestoreStudyToolFocus(opener)); return false; });
        PreviewKeyDown += (_, e) =>
        {
            // While a drop-down is open, Escape is left alone so it closes the drop-down and not
            // the whole dialog.
            if (e.Key == Key.Escape && !BrowserToolsTheme.InOpenDropDown()) { Close(); e.Handled = true; }
        };
        // Cancelling Lifetime stops work still awaiting its token. Retired tells the click
        // handlers not to touch controls after close.
        Closed += (_, _) => { Retired = true; Lifetime.Cancel(); };
    }

    /// <summary>Closes an abandoned dialog once the targeted browser retires or changes URL.</summary>
    internal void Guard(Func<bool> current)
    {
        // Polls four times a second at background priority. Each Guard call starts its own timer.
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        // The Retired check stops a timer from closing a dialog that is already closed.
        timer.Tick += (_, _) => { if (Retired || !current()) { timer.Stop(); if (!Retired) Close(); } };
        // A dialog closed by the user stops the timer too, so it does not keep ticking.
        Closed += (_, _) => timer.Stop();
        timer.Start();
    }

    /// <summary>True while keyboard focus is inside this window, for example while its list is being moved through.</summary>
    internal bool IsDescendantFocused => IsKeyboardFocusWithin;

    /// <summary>Cancelled when the current interaction (see EnterInteractiveToken) is abandoned or the window closes.</summary>
    internal CancellationTokenSource InteractionToken { get; private set; } = new();

    /// <summary>The selected entry of list in records, or null when nothing valid is selected or the window has closed.</summary>
    internal T? BoundRecord<T>(IReadOnlyList<T> records, ListBox list) where T : class =>
        !Retired && list.SelectedIndex >= 0 && list.SelectedIndex < records.Count ? records[list.SelectedIndex] : null;

    /// <summary>Records compare by value, so any change since expected was read makes them differ.</summary>
    internal bool SameRecord<T>(T expected, T current) where T : class => Equals(expected, current);

    /// <summary>True while list still selects expected and a fresh copy of it (current) exists.</summary>
    internal bool RecordStillSelected<T>(IReadOnlyList<T> records, ListBox list, T expected, T? current) where T : class =>
        current is not null && BoundRecord(records, list) is { } selected && SameRecord(expected, selected);

    /// <summary>True when answer agreed and list still selects expected.</summary>
    internal bool RecordStillSelected<T>(IReadOnlyList<T> records, ListBox list, MessageBoxResult answer, T expected) where T : class =>
        answer is MessageBoxResult.OK or MessageBoxResult.Yes && BoundRecord(records, list) is { } selected && SameRecord(expected, selected);

    /// <summary>
    /// Starts an interaction that must not overlap another (such as a save with its file dialog).
    /// Null, with a note in Status, while another one runs; Release ends it.
    /// </summary>
    internal InteractionLease? EnterInteractiveToken(string reason)
    {
        if (Retired) return null;
        if (interaction is not null) { Status.Text = "Finish " + interaction + " first."; return null; }
        interaction = reason;
        InteractionToken = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return new InteractionLease(this);
    }

    /// <summary>
    /// A small window over this one that holds the person's attention while exclusive work runs;
    /// closing it abandons the work. Null when authorization says the work may no longer start.
    /// </summary>
    internal ExclusiveWindow? Exclusive(string title, Func<bool>? authorization)
    {
        if (Retired || authorization?.Invoke() == false) return null;
        return new ExclusiveWindow(this, title);
    }

    internal sealed class InteractionLease(StudyToolWindow owner)
    {
        internal void Release() { owner.interaction = null; owner.InteractionToken.Cancel(); }
    }

    internal sealed class ExclusiveWindow : Window
    {
        /// <summary>Raised when the window is gone, whether the work closed it or the person did.</summary>
        internal event EventHandler? HandleDestroyed;

        internal ExclusiveWindow(StudyToolWindow owner, string title)
        {
            Owner = owner; Title = title; Width = 360; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner; WindowStyle = WindowStyle.ToolWindow;
            Background = LorrolixStyledWindow.Shell; Foreground = LorrolixStyledWindow.Ink; FontFamily = LorrolixStyledWindow.UiFont;
            Content = new TextBlock { Text = title + "…", Margin = new Thickness(20), TextWrapping = TextWrapping.Wrap };
            Closed += (_, e) => HandleDestroyed?.Invoke(this, e);
        }
    }

    internal TextBlock Label(string value, double size = 13)
    {
        var label = new TextBlock { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        // A resource reference, so the colour follows theme changes. Assigning Foreground later,
        // as the intro does, replaces it.
        label.SetResourceReference(Control.ForegroundProperty, "ChromeText");
        return label;
    }
    internal TextBox Input(string name, string value = "", int max = 512, bool multiline = false)
    {
        Body.Children.Add(Label(name));
        var box = new TextBox
        {
            Text = value, MaxLength = max, AcceptsReturn = multiline,
            MinHeight = multiline ? 100 : 28, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Margin = new Thickness(0, 0, 0, 12),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Style = (Style)FindResource("BookmarkDialogInput")
        };
        AutomationProperties.SetName(box, name);
        Body.Children.Add(box);
        return box;
    }
    internal Button Button(string name, Func<Task> action)
    {
        // Does not add itself to Body. The caller places it, whether in Body or through
        // FooterAction.
        var button = new Button { Content = name, Style = (Style)FindResource("BookmarkDialogButton"), Margin = new Thickness(0, 0, 0, 8) };
        AutomationProperties.SetName(button, name);
        button.Click += async (_, _) =>
        {
            // Disabled while the action runs so repeated clicks cannot start it twice.
            button.IsEnabled = false;
            try { await action(); }
            catch (OperationCanceledException) { if (!Retired) Status.Text = "Cancelled."; }
            catch (ArgumentException ex) when (ex.GetType() == typeof(ArgumentException))
            { if (!Retired) Status.Text = ex.Message; }
            catch (Exception ex)
            {
                if (!Retired)
                    Status.Text = ex.Message;
                // Logged even after the dialog has retired.
                CrashLog.Write(name + " failed", ex);
            }
            finally { if (!Retired) button.IsEnabled = true; }
        };
        return button;
    }
    internal ComboBox Choice(string name, IEnumerable<string> values, string selected)
    {
        Body.Children.Add(Label(name));
        // If selected is not among values, the box starts with nothing selected.
        var box = new ComboBox { ItemsSource = values, SelectedItem = selected, Margin = new Thickness(0, 0, 0, 12), Style = BrowserToolsTheme.ComboStyle };
        AutomationProperties.SetName(box, name);
        Body.Children.Add(box);
        return box;
    }
    internal ListBox Library(string name, string displayPath)
    {
        Body.Children.Add(Label(name));
        // The fixed height matters: inside Body's ScrollViewer an unbounded list would measure
        // every item and virtualize nothing.
        var box = new ListBox
        {
            Height = 190,
            DisplayMemberPath = displayPath,
            Margin = new Thickness(0, 0, 0, 12),
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        box.SetResourceReference(Control.BackgroundProperty, "ChromeInput");
        box.SetResourceReference(Control.ForegroundProperty, "ChromeText");
        box.SetResourceReference(Control.BorderBrushProperty, "ChromeDivider");
        // Large response browsers stream candidates as the provider finds
        // them; container virtualization keeps thousands of records cheap
        // while preserving ListBox selection and keyboard navigation.
        ScrollViewer.SetCanContentScroll(box, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(box,
            ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(box, true);
        VirtualizingPanel.SetVirtualizationMode(box,
            VirtualizationMode.Recycling);
        AutomationProperties.SetName(box, name);
        Body.Children.Add(box);
        return box;
    }
}
