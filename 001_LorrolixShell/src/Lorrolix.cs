/*
 * Builds the Chromium command line for the embedded CefSharp engine and provides a themed base
 * window for small dark tool dialogs. EngineFlags.Resolve chooses a flag set from an environment
 * switch, an optional engine-flags.json beside the app, or built-in defaults. Apply then writes
 * that set into CefSettings, merging feature lists with any existing values, and logs the result.
 * EverydayToolWindow stacks the resource dictionaries in a fixed order, draws its own title bar
 * and backdrop, and attaches accessibility handling. Subclasses fill Body using the Label,
 * ActionButton, Input and Named helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace Lorrolix.Shell;

internal static class EngineFlags
{
    /// <summary>
    /// Switches maps a switch name to its value, and an empty string stands for a bare flag with no
    /// value. Each feature list is later joined with commas into the disable-features or
    /// enable-features argument.
    /// </summary>
    internal sealed record Set(Dictionary<string, string> Switches, List<string> DisableFeatures, List<string> EnableFeatures);

    /// <summary>
    /// Builds a new instance on every call, so a caller that edits the returned collections does
    /// not change later defaults.
    /// </summary>
    internal static Set Defaults() => new(
        new() { ["disable-component-update"]="", ["no-pings"]="", ["disable-domain-reliability"]="", ["disable-breakpad"]="", ["js-flags"]="--max-semi-space-size=4",["host-resolver-rules"]="MAP update.googleapis.com ~NOTFOUND" },
        new() { "SpareRendererForSitePerProcess","Translate","OptimizationHints","OptimizationGuideModelDownloading","MediaRouter","DialMediaRouteProvider","AutofillServerCommunication","InterestFeedContentSuggestions","CertificateTransparencyComponentUpdater","AudioServiceOutOfProcess","AimServerEligibilityEnabled","AimServerRequestOnStartupEnabled","AimEnabled","AiModeEligibility","OptimizationGuideManifestBroker","OnDeviceModelBackgroundDownload","OptimizationGuideModelExecution","OnDeviceModelExecution","PreconnectToSearch","PreconnectToSearchWithPrivacyModeEnabled","SearchPrefetchServicePrefetching","LoadingPredictorUseOptimizationGuide","LoadingPredictorPrefetch" },
        new() { "NetworkServiceInProcess2" });

    /// <summary>
    /// The order of precedence is: the environment variable set to off gives empty lists, then a
    /// missing file gives the defaults, then a readable file is used. The file replaces the
    /// defaults entirely rather than extending them, so a file holding only "switches" ends up with
    /// no disabled or enabled features.
    /// </summary>
    internal static Set Resolve(string appDirectory)
    {
        // A missing property gives an empty list, and null or blank entries are dropped. A
        // property that is not an array, or an entry that is not a string, throws
        // InvalidOperationException, which the catch below handles by rejecting the whole file.
        static List<string> List(JsonElement root, string name) =>
            !root.TryGetProperty(name, out var e) ? [] : [.. e.EnumerateArray().Select(o => o.GetString()).Where(v => !string.IsNullOrWhiteSpace(v))];

        // The comparison ignores case, so "OFF" also matches. Any other value, or no variable at
        // all, falls through to the file lookup.
        if (string.Equals(Environment.GetEnvironmentVariable("LORROLIX_ENGINE_FLAGS"), "off", StringComparison.OrdinalIgnoreCase))
            return new([], [], []);
        var path = Path.Combine(appDirectory, "engine-flags.json");
        if (!File.Exists(path)) return Defaults();
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var switches = new Dictionary<string, string>();
            // If a switch name repeats, the last one wins. A JSON null value becomes a bare flag.
            // A non-string value, or a "switches" property that is not an object, throws and
            // discards the file.
            if(root.TryGetProperty("switches",out var s)) foreach(var p in s.EnumerateObject())switches[p.Name]=p.Value.GetString()??"";
            return new(switches, List(root,"disableFeatures"), List(root,"enableFeatures"));
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            // Any read or parse failure drops the whole file and falls back to the defaults, never
            // to a partial result. Exception types not listed in the filter propagate to the
            // caller.
            CrashLog.Write("engine-flags.json ignored", null, ex.Message);
            return Defaults();
        }
    }

    /// <summary>
    /// Switches overwrite any argument of the same name already in the settings. Feature lists are
    /// merged with existing values rather than replacing them.
    /// </summary>
    internal static void Apply(CefSharp.Wpf.HwndHost.CefSettings settings, Set set)
    {
        var args = settings.CefCommandLineArgs;
        foreach (var (name, value) in set.Switches) args[name] = value;
        Merge(args, "disable-features", set.DisableFeatures);
        Merge(args, "enable-features", set.EnableFeatures);
        // PdfSaveToDrive is disabled even when the environment switch or the file produced empty
        // lists.
        Merge(args, "disable-features", ["PdfSaveToDrive"]);
        // Only ports 1025 through 65535 are accepted. For example, "9222" sets the port, while
        // "80", "70000", a non-number or an unset variable leaves RemoteDebuggingPort unchanged.
        if (int.TryParse(Environment.GetEnvironmentVariable("LORROLIX_DEBUG_PORT"), out var port) && port is > 1024 and < 65_536)
            settings.RemoteDebuggingPort = port;
        // Logs every argument as "--name=value", in dictionary order, so the log shows the command
        // line that was actually configured.
        CrashLog.Write("Engine flags", null, string.Join(" ", args.Select(a => "--" + a.Key + "=" + a.Value)));
    }

    /// <summary>
    /// Example: existing "A,B" plus features [B, C] becomes "A,B,C". Distinct keeps the first
    /// occurrence and compares case-sensitively. An empty list returns early, so no empty key is
    /// created.
    /// </summary>
    static void Merge(IDictionary<string, string> args, string key, List<string> features)
    {
        if (features.Count == 0) return;
        // RemoveEmptyEntries drops blank segments, such as those left by a trailing comma, before
        // the values are re-joined.
        var current = args.ContainsKey(key) ? args[key].Split(',', StringSplitOptions.RemoveEmptyEntries) : [];
        args[key] = string.Join(",", current.Concat(features).Distinct(StringComparer.Ordinal));
    }
}

/// <summary>
/// A borderless window with its own title bar, used as a base class. Derived windows put their
/// content into Body.
/// </summary>
internal class EverydayToolWindow : Window
{
    /// <summary>
    /// Static brushes shared by every instance. Muted is also registered as ChromeSecondaryText.
    /// </summary>
    internal static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(182, 182, 182));
    internal static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(167, 115, 72));
    /// <summary>
    /// Filled by subclasses. The constructor later replaces this margin and docks Body as the last
    /// child, so it fills the space below the title bar.
    /// </summary>
    protected readonly DockPanel Body = new() { Margin = new Thickness(22, 12, 22, 22) };

    /// <summary>
    /// Read through the lambda passed to NativeToolAccessibility.Attach, so a subclass override is
    /// honoured when that helper evaluates it, not when the constructor runs.
    /// </summary>
    protected virtual bool RestoreOwnerFocusOnClose => true;

    internal EverydayToolWindow(Window owner, string title, double width, double height)
    {
        // Gives the window its own name scope so that RegisterName in Named works for elements
        // built in code.
        NameScope.SetNameScope(this, new NameScope());
        Title = $"{title} — Lorrolix";
        Width = width; Height = height;
        // The minimum size is capped at 560×500. For example, a width of 800 gives MinWidth 560,
        // while a width of 400 stays 400.
        MinWidth = Math.Min(width, 560);
        MinHeight = Math.Min(height, 500);
        MaxHeight = Math.Max(500, SystemParameters.WorkArea.Height);
        FontFamily = owner?.FontFamily ?? new FontFamily("Segoe UI"); FontSize = 13;
        // These palette keys are referenced through DynamicResource by the styles parsed below.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            ["ChromeBackground"] = new SolidColorBrush(Color.FromRgb(16,16,16)),
            ["ChromePanel"] = new SolidColorBrush(Color.FromRgb(24,24,24)),
            ["ChromeInput"] = new SolidColorBrush(Color.FromRgb(32,32,32)),
            ["ChromeRaised"] = new SolidColorBrush(Color.FromRgb(40,37,34)),
            ["ChromeText"] = Brushes.White,
            ["ChromeSecondaryText"] = Muted,
            ["ChromeDivider"] = new SolidColorBrush(Color.FromRgb(68,68,68)),
            ["ChromeHover"] = new SolidColorBrush(Color.FromRgb(52,52,52)),
            ["ChromeAccent"] = new SolidColorBrush(Color.FromRgb(180,180,180))
        });
        // Dictionaries merged later win the lookup, so owner keys override this palette. The XAML
        // styles and glass resources added afterwards override both.
        if (owner != null) Resources.MergedDictionaries.Add(owner.Resources);
        SetResourceReference(BackgroundProperty, "ChromePanel");
        SetResourceReference(ForegroundProperty, "ChromeText");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        // A caption height of 0 removes the system drag area, and InstallerToolChrome.TitleBar
        // supplies the title bar instead. The 6-pixel border keeps the window resizable.
        WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight=0,ResizeBorderThickness=new Thickness(6),GlassFrameThickness=new Thickness(0),CornerRadius=new CornerRadius(0)});
        // An owned window is centred on its owner and stays out of the taskbar. Without an owner
        // it is centred on the screen.
        if (owner != null) { Owner = owner; Icon = owner.Icon; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Implicit styles, parsed at run time, for scroll bars, buttons, text boxes, date-picker
        // text, list boxes, check boxes and radio buttons. They use DynamicResource, so later
        // overrides of the palette keys reach them.
        Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
            "<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:p=\"clr-namespace:System.Windows.Controls.Primitives;assembly=PresentationFramework\">\n" +
            "  <Style TargetType=\"ScrollBar\"><Setter Property=\"Width\" Value=\"10\"/><Setter Property=\"Background\" Value=\"{DynamicResource ChromePanel}\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ScrollBar\"><Grid Background=\"{TemplateBinding Background}\"><Track x:Name=\"PART_Track\" IsDirectionReversed=\"True\"><Track.DecreaseRepeatButton><RepeatButton Command=\"ScrollBar.PageUpCommand\" Focusable=\"False\"><RepeatButton.Template><ControlTemplate TargetType=\"RepeatButton\"><Border Background=\"Transparent\"/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton><Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType=\"Thumb\"><Border Background=\"{DynamicResource ChromeDivider}\" CornerRadius=\"4\" Margin=\"2,0\"/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb><Track.IncreaseRepeatButton><RepeatButton Command=\"ScrollBar.PageDownCommand\" Focusable=\"False\"><RepeatButton.Template><ControlTemplate TargetType=\"RepeatButton\"><Border Background=\"Transparent\"/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton></Track></Grid></ControlTemplate></Setter.Value></Setter></Style>\n" +
            "  <Style TargetType=\"Button\"><Setter Property=\"Background\" Value=\"{DynamicResource ChromeRaised}\"/><Setter Property=\"Foreground\" Value=\"{DynamicResource ChromeText}\"/><Setter Property=\"BorderBrush\" Value=\"{DynamicResource ChromeDivider}\"/><Setter Property=\"BorderThickness\" Value=\"1\"/><Setter Property=\"Padding\" Value=\"12,8\"/><Setter Property=\"Margin\" Value=\"0,0,6,6\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>\n" +
            "    <Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"Button\"><Border x:Name=\"Surface\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\" CornerRadius=\"10\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Surface\" Property=\"Background\" Value=\"{DynamicResource ChromeHover}\"/></Trigger><Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"Surface\" Property=\"BorderBrush\" Value=\"{DynamicResource ChromeAccent}\"/></Trigger><Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"Surface\" Property=\"Background\" Value=\"{DynamicResource ChromeHover}\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.4\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>\n" +
            "  </Style>\n" +
            "  <Style TargetType=\"TextBox\"><Setter Property=\"Background\" Value=\"{DynamicResource ChromeInput}\"/><Setter Property=\"Foreground\" Value=\"{DynamicResource ChromeText}\"/><Setter Property=\"CaretBrush\" Value=\"{DynamicResource ChromeText}\"/><Setter Property=\"BorderBrush\" Value=\"{DynamicResource ChromeDivider}\"/><Setter Property=\"BorderThickness\" Value=\"1\"/><Setter Property=\"Padding\" Value=\"10,8\"/><Setter Property=\"VerticalContentAlignment\" Value=\"Center\"/><Setter Property=\"SelectionBrush\" Value=\"{DynamicResource ChromeHover}\"/></Style>\n" +
            "  <Style TargetType=\"p:DatePickerTextBox\"><Setter Property=\"Background\" Value=\"{DynamicResource ChromeInput}\"/><Setter Property=\"Foreground\" Value=\"{DynamicResource ChromeText}\"/><Setter Property=\"CaretBrush\" Value=\"{DynamicResource ChromeText}\"/><Setter Property=\"Padding\" Value=\"8,6\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"p:DatePickerTextBox\"><Border Background=\"Transparent\" Padding=\"{TemplateBinding Padding}\"><ScrollViewer x:Name=\"PART_ContentHost\" VerticalAlignment=\"Center\"/></Border></ControlTemplate></Setter.Value></Setter></Style>\n" +
            "  <Style TargetType=\"ListBox\"><Setter Property=\"Background\" Value=\"{DynamicResource ChromeInput}\"/><Setter Property=\"Foreground\" Value=\"{DynamicResource ChromeText}\"/><Setter Property=\"BorderBrush\" Value=\"{DynamicResource ChromeHover}\"/><Setter Property=\"ScrollViewer.HorizontalScrollBarVisibility\" Value=\"Disabled\"/></Style>\n" +
            "  <Style TargetType=\"ListBoxItem\"><Setter Property=\"HorizontalContentAlignment\" Value=\"Stretch\"/><Setter Property=\"Padding\" Value=\"10\"/><Setter Property=\"Margin\" Value=\"2\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ListBoxItem\"><Border x:Name=\"Selection\" Background=\"Transparent\" CornerRadius=\"10\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"Selection\" Property=\"Background\" Value=\"{DynamicResource ChromeHover}\"/></Trigger><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Selection\" Property=\"BorderBrush\" Value=\"{DynamicResource ChromeAccent}\"/><Setter TargetName=\"Selection\" Property=\"BorderThickness\" Value=\"1\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>\n" +
            "  <Style TargetType=\"CheckBox\"><Setter Property=\"Foreground\" Value=\"{DynamicResource ChromeText}\"/><Setter Property=\"Margin\" Value=\"0,8,0,8\"/></Style>\n" +
            "  <Style TargetType=\"RadioButton\"><Setter Property=\"Foreground\" Value=\"{DynamicResource ChromeText}\"/><Setter Property=\"Margin\" Value=\"0,0,14,8\"/></Style>\n" +
            "</ResourceDictionary>"));
        // Added last, so its keys take precedence over every dictionary merged before it.
        Resources.MergedDictionaries.Add(InstallerToolChrome.GlassResources());

        // These local values replace the background and foreground resource references and the
        // font assigned earlier in the constructor.
        Background = LorrolixStyledWindow.Shell; Foreground = LorrolixStyledWindow.Ink; FontFamily = LorrolixStyledWindow.UiFont;
        // Deferred to SourceInitialized because the native window handle exists from that point
        // on.
        SourceInitialized += (_, _) => InstallerToolChrome.RoundedDarkFrame(this);
        var root = new DockPanel();
        var titleBar = InstallerToolChrome.TitleBar(this, title, true);
                DockPanel.SetDock(titleBar, Dock.Top); root.Children.Add(titleBar);
                Body.Margin=new Thickness(26,4,26,24); root.Children.Add(Body);
                // The backdrop is added to the Grid first so that it renders behind the title bar
                // and Body.
                var host = new Grid();
                host.Children.Add(InstallerToolChrome.Backdrop("bhimbetka-hunt.jpg"));
                host.Children.Add(root);
        Content = host;
        NativeToolAccessibility.Attach(this,host,null,null,() => RestoreOwnerFocusOnClose);

        // Moves focus into Body only if focus already lies inside the window, selecting the first
        // focusable element there.
        Loaded += (_, _) => { if (IsKeyboardFocusWithin) Body.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)); };
        // Handled in the preview phase before children see the key. Escape is left alone while a
        // drop-down is open, so it closes the drop-down instead of the window.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && !BrowserToolsTheme.InOpenDropDown()) { Close(); e.Handled = true; } };
    }

    /// <summary>
    /// Headings use the display font at 28 with full opacity. Body text uses the UI font at 12.5
    /// with 0.85 opacity.
    /// </summary>
    protected static TextBlock Label(string text, bool heading=false)
    {
        var label = new TextBlock
        {      Text=text,TextWrapping=TextWrapping.Wrap,Opacity=heading?1:.85,FontSize=heading?28:12.5,FontWeight=heading?FontWeights.SemiBold:FontWeights.Normal,
            Margin=new Thickness(0,0,0,heading?12:8),FontFamily=heading?LorrolixStyledWindow.Display:LorrolixStyledWindow.UiFont};
        // Bound by resource reference, so the text colour follows whichever ChromeText definition
        // wins the lookup.
        label.SetResourceReference(TextBlock.ForegroundProperty,"ChromeText"); return label;
    }
    protected static Button ActionButton(string text, Action action)
    {
        var b = new Button { Content=text, MinHeight=34 };
        // The visible text doubles as the automation name, and the action runs on every click.
        AutomationProperties.SetName(b,text); b.Click += (_,_) => action(); return b;
    }
    protected TextBox Input(string name, int maximum)
    {
        // Name sets only the automation name, not the element's Name. MaxLength 0 means no length
        // limit in WPF.
        var box = new TextBox { MaxLength=maximum }; AutomationProperties.SetName(box,name); return box;
    }
    /// <summary>
    /// Registers the element in the window's name scope so FindName can locate it, and reuses the
    /// name as the automation id. Registering a name that is already taken throws.
    /// </summary>
    protected T Named<T>(T element, string name) where T : FrameworkElement
    { element.Name=name; RegisterName(name, element); AutomationProperties.SetAutomationId(element, name); return element; }
}
