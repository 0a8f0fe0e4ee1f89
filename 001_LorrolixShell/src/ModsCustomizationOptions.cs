/*
 * Holds the shell's user customization settings as an immutable record with defaults, plus fixed
 * lists of homepage element ids, shapes and toolbar slots. WithFolderSidebarPin and
 * ForExistingShortcuts return changed copies through `with` and leave the original untouched.
 * Validate checks a whole instance against those lists, numeric ranges, id and asset-name formats
 * and uniqueness, throwing ArgumentException at the first failing group. Clock settings and any
 * music widget layout are checked by their own Validate methods.
 */
using System.Text.Json.Serialization;

namespace Lorrolix.Shell;

public sealed record ModsCustomizationOptions
{
    /// <summary>
    /// Besides naming the allowed element ids, its count caps Elements, so each element can be
    /// styled at most once. These ids also get the wider size limits in Validate.
    /// </summary>
    internal static readonly string[] ElementIds = ["wordmark", "date", "search", "stats", "notice", "credit", "decks"];
    /// <summary>
    /// DefaultShape must be one of these. A shortcut's Shape may be one of these or empty.
    /// </summary>
    internal static readonly string[] Shapes = ["soft", "circle", "square", "rectangle", "hexagon", "star"];
    /// <summary>
    /// Toolbar icon slots. Their count caps ToolbarIcons, and "builtin:" plus a slot name forms a
    /// built-in icon name.
    /// </summary>
    internal static readonly string[] Slots =
    [
        "back", "forward", "reload", "split", "vertical", "favourites", "zoom", "shield",
        "profile", "mods", "player", "music", "logins", "dock", "extensions", "downloads",
        "settings", "menu", "reader", "logo", "reminders", "calculator", "hunting"
    ];
    /// <summary>
    /// Validate rejects any value other than 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public ClockCustomizationOptions Clock { get; init; } = new();
    public ChromeCustomizationOptions Chrome { get; init; } = new();
    public CanvasElementStyle[] Elements { get; init; } = [];
    public string WordmarkPicture { get; init; } = "";
    /// <summary>
    /// Placements with these ids survive shortcut pruning even though they are not shortcuts.
    /// </summary>
    internal static bool BuiltinPlacement(string id) => id is "clock" or "hero" or "logo" or "add" || ElementIds.Contains(id, StringComparer.Ordinal);
    public CanvasPlacement[] Positions { get; init; } = [];
    public CanvasSize[] Sizes { get; init; } = [];
    public string[] SidebarFolderIds { get; init; } = [];
    public string[] HomepageFolderIds { get; init; } = [];
    public bool FramelessShortcuts { get; init; }
    public bool SolidSearchBar { get; init; }
    public bool ShowVersionInToolbar { get; init; }
    public bool MusicWidgetAspectLocked { get; init; } = true;
    public MediaWidgetLayout? MusicWidgetLayout { get; init; }
    /// <summary>
    /// A homepage listing wins over the sidebar. An id in HomepageFolderIds returns false even when
    /// legacyPin is true.
    /// </summary>
    public bool FolderInSidebar(string id, bool legacyPin = false) => !HomepageFolderIds.Contains(id, StringComparer.Ordinal) && (legacyPin || SidebarFolderIds.Contains(id, StringComparer.Ordinal));
    public ShortcutVisual[] Shortcuts { get; init; } = [];
    public ToolbarIconAssignment[] ToolbarIcons { get; init; } = [];
    public string DefaultShape { get; init; } = "soft";
    public bool GridSnap { get; init; } = true;
    /// <summary>
    /// A false value is left out of serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool MusicWidgetHidden { get; init; }
    /// <summary>
    /// Empty image and video with a dim of .65, inside Validate's .55 to .9 range.
    /// </summary>
    public TabSkinOptions TabSkin { get; init; } = new("", "", .65);
    /// <summary>
    /// Removes the id from both lists and appends it to exactly one, so the lists stay disjoint as
    /// Validate requires. Pinning moves the folder to the end of the sidebar list; the 12-entry cap
    /// is only enforced later by Validate.
    /// </summary>
    public ModsCustomizationOptions WithFolderSidebarPin(string id, bool pinned)
    {
        if (!Id(id)) throw new ArgumentException("The folder identity is invalid.");
        return this with
        {
            SidebarFolderIds = SidebarFolderIds.Where(value => value != id).Concat(pinned ? [id] : []).ToArray(),
            HomepageFolderIds = HomepageFolderIds.Where(value => value != id).Concat(pinned ? [] : [id]).ToArray()
        };
    }
    /// <summary>
    /// Drops customizations for ids that are no longer shortcuts; folder ids are matched against
    /// the same set. Sizes keep clock, logo and element entries, but hero and add sizes are
    /// dropped, while their positions are kept.
    /// </summary>
    internal ModsCustomizationOptions ForExistingShortcuts(IEnumerable<string> shortcutIds)
    {
        var ids = shortcutIds.ToHashSet(StringComparer.Ordinal);
        return this with { Shortcuts = Shortcuts.Where(s => ids.Contains(s.Id)).ToArray(), SidebarFolderIds = SidebarFolderIds.Where(ids.Contains).ToArray(), HomepageFolderIds = HomepageFolderIds.Where(ids.Contains).ToArray(), Sizes = Sizes.Where(s => s.Id is "clock" or "logo" || ElementIds.Contains(s.Id, StringComparer.Ordinal) || ids.Contains(s.Id)).ToArray(), Positions = Positions.Where(p => BuiltinPlacement(p.Id) || ids.Contains(p.Id)).ToArray() };
    }
    /// <summary>
    /// Accepts the empty string as no asset and rejects null. Otherwise the name must be 64
    /// lowercase hex characters, a dot and one of the given extensions, e.g. a hash followed by
    /// ".png".
    /// </summary>
    internal static bool Asset(string name, params string[] extensions) => name is not null && (name.Length == 0 || extensions.Any(extension => System.Text.RegularExpressions.Regex.IsMatch(name, "^[a-f0-9]{64}\\." + extension + "$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)));
    /// <summary>
    /// 1 to 96 ASCII letters, digits or hyphens, compared case-sensitively.
    /// </summary>
    internal static bool Id(string id) => id is not null && System.Text.RegularExpressions.Regex.IsMatch(id, "^[A-Za-z0-9-]{1,96}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// "builtin:" is 8 characters, so name[8..] is the slot part: "builtin:menu" yields "menu".
    /// </summary>
    internal static bool BuiltinIcon(string name) => name is not null && name.StartsWith("builtin:", StringComparison.Ordinal) && Slots.Contains(name[8..], StringComparer.Ordinal);
    /// <summary>
    /// Later checks rely on earlier ones. The null checks for Positions, Sizes, Shortcuts,
    /// ToolbarIcons and TabSkin come before the checks that iterate or read them.
    /// </summary>
    internal static void Validate(ModsCustomizationOptions o)
    {
        ArgumentNullException.ThrowIfNull(o);
        ClockCustomizationOptions.Validate(o.Clock);
        if (!Asset(o.WordmarkPicture, "png", "jpg", "jpeg", "gif")) throw new ArgumentException("Choose a local picture for the LORROLIX letters.");
        // Each chrome color may be empty or must pass ClockCustomizationOptions.Color. All numeric
        // ranges are inclusive and must be finite.
        if (o.Chrome is null || o.Chrome.Font is not ("modern" or "mono" or "serif") || o.Chrome.Density is not ("compact" or "normal" or "roomy") || !new[] { o.Chrome.Background, o.Chrome.Input, o.Chrome.Text, o.Chrome.Hover, o.Chrome.Menu, o.Chrome.Divider, o.Chrome.SelectedTab }.All(c => c is not null && (c.Length == 0 || ClockCustomizationOptions.Color(c))) || !double.IsFinite(o.Chrome.IconSize) || o.Chrome.IconSize is < 12 or > 22 || !double.IsFinite(o.Chrome.TextSize) || o.Chrome.TextSize is < 11 or > 15 || !double.IsFinite(o.Chrome.ButtonRadius) || o.Chrome.ButtonRadius is < 0 or > 12 || !double.IsFinite(o.Chrome.AddressRadius) || o.Chrome.AddressRadius is < 0 or > 16) throw new ArgumentException("Shell colors, font or corner sizes are invalid.");
        // Comparing the distinct id count with the length catches duplicates. Element colors get
        // no empty-string exemption in this check.
        if (o.Elements is null || o.Elements.Length > ElementIds.Length || o.Elements.Select(e => e?.Id).Distinct(StringComparer.Ordinal).Count() != o.Elements.Length || o.Elements.Any(e => e is null || !ElementIds.Contains(e.Id, StringComparer.Ordinal) || !ClockCustomizationOptions.Color(e.Color) || !ClockCustomizationOptions.Color(e.Background) || !double.IsFinite(e.FontSize) || e.FontSize is < 10 or > 96 || !double.IsFinite(e.Opacity) || e.Opacity is < .25 or > 1 || !double.IsFinite(e.BackgroundOpacity) || e.BackgroundOpacity is < 0 or > 1 || !double.IsFinite(e.Radius) || e.Radius is < 0 or > 48 || e.Font is not ("inherit" or "modern" or "mono" or "serif"))) throw new ArgumentException("Homepage element styling exceeds its supported limits.");
        // Sidebar folders are limited to 12 unique valid ids; positions, sizes and shortcuts to 64
        // each.
        if (o.SchemaVersion != 1 || o.SidebarFolderIds is null || o.SidebarFolderIds.Length > 12 || o.SidebarFolderIds.Any(id => !Id(id)) || o.SidebarFolderIds.Distinct(StringComparer.Ordinal).Count() != o.SidebarFolderIds.Length || o.Positions is null || o.Sizes is null || o.Shortcuts is null || o.ToolbarIcons is null || o.TabSkin is null || o.Positions.Length > 64 || o.Sizes.Length > 64 ||
            o.Shortcuts.Length > 64 || o.ToolbarIcons.Length > Slots.Length || !Shapes.Contains(o.DefaultShape, StringComparer.Ordinal)) throw new ArgumentException("The canvas configuration exceeds its supported limits.");
        // The intersection check keeps each folder on a single surface.
        if (o.HomepageFolderIds is null || o.HomepageFolderIds.Length > 12 || o.HomepageFolderIds.Any(id => !Id(id)) || o.HomepageFolderIds.Distinct(StringComparer.Ordinal).Count() != o.HomepageFolderIds.Length || o.HomepageFolderIds.Intersect(o.SidebarFolderIds, StringComparer.Ordinal).Any()) throw new ArgumentException("Folder placement must be unique and belong to one surface.");
        if (o.MusicWidgetLayout is not null) MediaWidgetLayout.Validate(o.MusicWidgetLayout);
        // X and Y are fractions of the homepage, from 0 to 1 inclusive.
        if (o.Positions.Any(p => p is null || !Id(p.Id) || !double.IsFinite(p.X) || p.X is < 0 or > 1 || !double.IsFinite(p.Y) || p.Y is < 0 or > 1) || o.Positions.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != o.Positions.Length) throw new ArgumentException("Positions must be unique, finite and inside the homepage.");
        // hero and add may never have a size. Logo allows 60 to 320 on both sides; clock allows
        // width 96 to 960 and height 40 to 360, and both must be aspect-locked. Element ids allow
        // 48 to 1200 by 24 to 400; any other id allows 48 to 360 by 48 to 240. Only clock may set
        // FontSize, 32 to 160. A locked clock at 200x80 with font 48 passes; width 1000 fails.
        if (o.Sizes.Any(s => s is null || !Id(s.Id) ||
            !(s.Id is not "hero" and not "add" && double.IsFinite(s.Width) && double.IsFinite(s.Height) &&
                !((s.Id == "logo"
                    ? s.Width is < 60 or > 320 || s.Height is < 60 or > 320 || !s.AspectLocked
                    : s.Id == "clock"
                        ? s.Width is < 96 or > 960 || s.Height is < 40 or > 360 || !s.AspectLocked
                        : ElementIds.Contains(s.Id, StringComparer.Ordinal)
                            ? s.Width is < 48 or > 1200 || s.Height is < 24 or > 400
                            : s.Width is < 48 or > 360 || s.Height is < 48 or > 240) ||
                        (s.FontSize is { } size && (s.Id != "clock" || !double.IsFinite(size) || size is < 32 or > 160))))) || o.Sizes.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != o.Sizes.Length) throw new ArgumentException("Sizes must be unique, finite and within the selected element's limits. Clock and logo keep their aspect ratio.");
        // Focal points must lie in 0 to 1 and zoom in 1 to 3 when set. Kinds inherit and icon must
        // carry no AssetId. Image and animation need a 64-character lowercase hex id with no
        // extension.
        if (o.Shortcuts.Any(s => s is null || !Id(s.Id) || (s.Shape != "" && !Shapes.Contains(s.Shape, StringComparer.Ordinal)) ||
            (s.FocalX is { } focalX && (!double.IsFinite(focalX) || focalX is < 0 or > 1)) ||
            (s.FocalY is { } focalY && (!double.IsFinite(focalY) || focalY is < 0 or > 1)) ||
            (s.Zoom is { } zoom && (!double.IsFinite(zoom) || zoom is < 1 or > 3)) || s.Kind is not ("inherit" or "icon" or "image" or "animation") || (s.Kind is "inherit" or "icon" ? s.AssetId is not null : s.AssetId is null || !System.Text.RegularExpressions.Regex.IsMatch(s.AssetId, "^[a-f0-9]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))) || o.Shortcuts.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != o.Shortcuts.Length) throw new ArgumentException("Shortcut artwork or shape is invalid.");
        // Each slot appears once and needs a non-empty png hash or built-in name. The logo slot
        // accepts only "builtin:logo" among built-ins.
        if (o.ToolbarIcons.Any(i => i is null || !Slots.Contains(i.Slot, StringComparer.Ordinal) || !(Asset(i.Asset, "png") || BuiltinIcon(i.Asset)) || i.Asset.Length == 0 || (i.Slot == "logo" && BuiltinIcon(i.Asset) && i.Asset != "builtin:logo")) || o.ToolbarIcons.Select(i => i.Slot).Distinct(StringComparer.Ordinal).Count() != o.ToolbarIcons.Length) throw new ArgumentException("Choose supported local icon artwork for each toolbar control.");
        // The image must be png and the video mp4, both optional. A video is rejected without an
        // image, and the dim must stay within .55 to .9.
        if (!Asset(o.TabSkin.Image, "png") || !Asset(o.TabSkin.Video, "mp4") || !double.IsFinite(o.TabSkin.Dim) || o.TabSkin.Dim is < .55 or > .9 || (o.TabSkin.Video.Length > 0 && o.TabSkin.Image.Length == 0)) throw new ArgumentException("Tab backgrounds require a valid poster and a readable dark overlay.");
    }
}
