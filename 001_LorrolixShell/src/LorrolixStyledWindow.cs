/*
 * The base window for the styled dialogs, and the shared style kit they build from. The
 * constructor sets up a fixed, borderless window with no system caption and ties it to its owner
 * when one is given. A subclass then builds its content and calls Show, which stacks the painting,
 * the dark veil and a docked title strip with the content into one grid. The static members supply
 * frozen brushes, fonts and factories for headings, body text, rounded fields and three kinds of
 * button, all made from one templated shape. Escape handling and the entrance animation are
 * opt-in, through CanEscape and Stagger.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;

namespace Lorrolix.Shell;

/// <summary>
/// A fixed-size, borderless dark window over a darkened cave painting, with its own title strip:
/// the look of the profile, PIN, permission, message and card dialogs. Also holds the palette,
/// fonts and button shapes those dialogs share.
/// </summary>
internal class LorrolixStyledWindow : Window
{
    /// <summary>
    /// Frozen brushes cannot be changed, so one set serves every window and thread; each is made
    /// once, when the class loads.
    /// </summary>
    internal static readonly Brush Shell = Frozen("#FF15110E");
    internal static readonly Brush Ink = Frozen("#FFF3EBDD");
    internal static readonly Brush Muted = Frozen("#FFB9AD9C");
    internal static readonly Brush Card = Frozen("#24FFFFFF");
    internal static readonly Brush Line = Frozen("#40EFE5C8");
    internal static readonly Brush Hairline = Frozen("#1FEFE5C8");
    internal static readonly FontFamily UiFont = new("Segoe UI Variable Text, Segoe UI");
    internal static readonly FontFamily Display = new("Segoe UI Variable Display, Segoe UI");

    /// <summary>
    /// The image name that Show passes to CaveStage.Wall for the background.
    /// </summary>
    private readonly string backdrop;
    /// <summary>
    /// Kept as a field so SetVeil can change its opacity after Show has placed it over the
    /// painting.
    /// </summary>
    private readonly Border veil = new() { Background = Frozen("#FF0C0907"), Opacity = 0.72 };

    /// <summary>
    /// Made in the constructor and added to the strip by Show, so a caller can change the title
    /// text before or after showing.
    /// </summary>
    internal TextBlock TitleText { get; }

    /// <summary>When true, Escape closes the window.</summary>
    protected virtual bool CanEscape => false;

    internal LorrolixStyledWindow(Window? owner, string title, double width, double height, string backdrop)
    {
        this.backdrop = backdrop;
        Title = title;
        Width = width;
        Height = height;
        Background = Shell;
        Foreground = Ink;
        FontFamily = UiFont;
        FontSize = 13;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // A caption height and resize border of zero mean the window itself offers no drag area or
        // resize edge; the strip built in Show stands in for the title bar.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0, ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
        });
        // An owned dialog shares its owner's icon, centres on the owner and stays out of the
        // taskbar; a window with no owner centres on the screen.
        if (owner is not null)
        {
            Owner = owner;
            Icon = owner.Icon;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        TitleText = new TextBlock
        {
            Text = title, Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Deferred to SourceInitialized, when the native window handle first exists.
        SourceInitialized += (_, _) => InstallerToolChrome.RoundedDarkFrame(this);
        // PreviewKeyDown sees Escape before the focused control does, so the window closes even
        // from a text box; Handled stops the key going any further.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && CanEscape) { e.Handled = true; Close(); }
        };
    }

    /// <summary>
    /// Puts the content under the title strip. Centered centres it vertically; wordmark adds the
    /// Lorrolix letters to the strip.
    /// </summary>
    internal void Show(UIElement content, bool centered = false, bool wordmark = false)
    {
        // Each call builds a new strip and grid and replaces the whole window content.
        var strip = InstallerToolChrome.CloseStrip(this);
        if (wordmark)
        {
            var letters = LorrolixLetters.Create(18, null!);
            letters.Margin = new Thickness(16, 0, 0, 0);
            DockPanel.SetDock(letters, Dock.Left);
            strip.Children.Add(letters);
        }
        strip.Children.Add(TitleText);
        var layout = new DockPanel();
        DockPanel.SetDock(strip, Dock.Top);
        layout.Children.Add(strip);
        // Only a FrameworkElement can be aligned this way; other content keeps its default
        // alignment.
        if (centered && content is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
        layout.Children.Add(content);
        // Grid children in one cell draw in the order they are added: the painting at the bottom,
        // the veil over it, and the strip and content on top.
        var root = new Grid();
        root.Children.Add(new Border { Background = CaveStage.Wall(backdrop) });
        root.Children.Add(veil);
        root.Children.Add(layout);
        Content = root;
    }

    /// <summary>How far the dark veil covers the painting, from 0 (none) to 1 (fully).</summary>
    internal void SetVeil(double opacity) => veil.Opacity = opacity;

    /// <summary>
    /// Fades and lifts the panel's children in one after another: the first after delay
    /// milliseconds, each next one step milliseconds later. Nothing moves when motion is off.
    /// </summary>
    internal static void Stagger(Panel panel, int delay, int step)
    {
        // With motion off, the children keep their current opacity and position.
        if (!ShellMotion.Enabled) return;
        var index = 0;
        foreach (UIElement child in panel.Children)
        {
            // Example: delay 100 and step 60 start the first child at 100 ms, the second at 160 ms
            // and the third at 220 ms, and each one fades and rises over 220 ms.
            var begin = TimeSpan.FromMilliseconds(delay + step * index++);
            var lift = new TranslateTransform();
            child.RenderTransform = lift;
            // Opacity is set to 0 at once, so a child does not show fully before its animation
            // begins.
            child.Opacity = 0;
            child.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { BeginTime = begin });
            // The lift runs from 8 to 0, so each child rises into place from eight pixels below.
            lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(220))
            { BeginTime = begin, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
    }

    /// <summary>
    /// ConvertFromString throws on a string that is not a colour; freezing makes the brush
    /// unchangeable so it can be shared.
    /// </summary>
    internal static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>A rounded field around a control, such as a PIN box.</summary>
    internal static Border Round(Control control) => new()
    {
        Child = control, CornerRadius = new CornerRadius(12), Background = Card,
        BorderBrush = Line, BorderThickness = new Thickness(1),
    };

    internal static TextBlock Heading(string text, double size) => new()
    {
        Text = text, FontFamily = Display, FontSize = size, FontWeight = FontWeights.SemiBold,
        Foreground = Ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
    };

    /// <summary>A site's favicon, when it has one, beside its host name.</summary>
    internal static StackPanel SiteTitle(string origin, ImageSource? favicon)
    {
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        if (favicon is not null) title.Children.Add(new Image { Source = favicon, Width = 24, Height = 24, Margin = new Thickness(0, 0, 10, 6) });
        // PermissionArt.Host turns the origin into the host name used as the heading.
        title.Children.Add(Heading(PermissionArt.Host(origin), 22));
        return title;
    }

    /// <summary>
    /// Line height is one and a half times the size, rounded: 13 gives 20, because 19.5 rounds to
    /// the even number, and 12.5 gives 19.
    /// </summary>
    internal static TextBlock Body(string text, Brush brush, double size) => new()
    {
        Text = text, Foreground = brush, FontSize = size, TextWrapping = TextWrapping.Wrap,
        LineHeight = Math.Round(size * 1.5),
    };

    /// <summary>
    /// Primary inverts the palette: Ink fills the button and a dark brush draws its text.
    /// </summary>
    internal static Button Primary(string text, Action action) =>
        Styled(text, action, Ink, Frozen("#FF1A1410"), Ink);

    internal static Button Secondary(string text, Action action) =>
        Styled(text, action, Card, Ink, Line);

    /// <summary>
    /// A link is a Styled button with no fill, border, padding or minimum width, so it is only as
    /// wide as its text.
    /// </summary>
    internal static Button Link(string text, Action action)
    {
        var link = Styled(text, action, Brushes.Transparent, CaveStage.Ochre, Brushes.Transparent);
        link.Padding = new Thickness(0);
        link.MinWidth = 0;
        return link;
    }

    /// <summary>A rounded button; hover dims it and keyboard focus rings it in Ink.</summary>
    private static Button Styled(string text, Action action, Brush background, Brush foreground, Brush border)
    {
        // The template's Border is named Surface so the focus trigger below can recolour just its
        // border.
        var surface = new FrameworkElementFactory(typeof(Border), "Surface");
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        // Template bindings pass the button's own background, border brush, thickness and padding
        // into the Border, so the values set on the Button below decide its look.
        surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        surface.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        surface.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        surface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        surface.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };
        // Hover and disabled both lower the whole button's opacity; when both apply, the disabled
        // trigger comes later in the list and wins.
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(OpacityProperty, 0.85));
        template.Triggers.Add(hover);
        var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
        // FocusVisualStyle is cleared below, so this Ink border is the only sign of keyboard
        // focus.
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Ink, "Surface"));
        template.Triggers.Add(focus);
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(OpacityProperty, 0.4));
        template.Triggers.Add(disabled);
        var button = new Button
        {
            Content = text, Template = template, Background = background, Foreground = foreground,
            BorderBrush = border, BorderThickness = new Thickness(1), Padding = new Thickness(18, 0, 18, 0),
            Height = 38, MinWidth = 88, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand, FocusVisualStyle = null,
        };
        // The automation name is the button's text, so assistive tools read the same words the
        // button shows.
        AutomationProperties.SetName(button, text);
        // Click calls the action with no arguments; the sender and event arguments are dropped.
        button.Click += (_, _) => action();
        return button;
    }
}
