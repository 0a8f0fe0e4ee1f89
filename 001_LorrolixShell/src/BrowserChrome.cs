/*
 * Turns short path strings into small stroked icons for the browser's menus. A fixed table maps
 * icon names to path markup. SvgIcon looks a name up after dropping a "page:" prefix and returns
 * null for an unknown name, while Icons.Pack always returns a shape, empty when the name is
 * unknown. Draw builds every icon the same way, so all share one size, stroke width, rounded caps
 * and joins, and a stroke colour taken from a theme resource.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lorrolix.Shell;

/// <summary>Line icons of the browser's menus, drawn on a 16 × 16 grid in the secondary text colour.</summary>
internal static class BrowserChrome
{
    /// <summary>
    /// Keys compare ordinally, so case must match exactly and "Back" finds nothing; each value is
    /// path markup on a 16 by 16 grid, parsed afresh every time Draw is called.
    /// </summary>
    private static readonly Dictionary<string, string> Paths = new(StringComparer.Ordinal)
    {
        ["back"] = "M10,3 L5,8 L10,13", ["forward"] = "M6,3 L11,8 L6,13", ["reload"] = "M13,8 A5,5 0 1 1 11.5,4.5 M12,1.5 V5 H8.5",
        ["stop"] = "M4,4 L12,12 M12,4 L4,12", ["undo"] = "M5,3 L2,6 L5,9 M2,6 H10 A4,4 0 0 1 10,14 H7", ["redo"] = "M11,3 L14,6 L11,9 M14,6 H6 A4,4 0 0 0 6,14 H9",
        ["cut"] = "M5,11 A2,2 0 1 0 5,15 A2,2 0 1 0 5,11 M11,11 A2,2 0 1 0 11,15 A2,2 0 1 0 11,11 M6,11 L12,1 M10,11 L4,1",
        ["copy"] = "M5,5 H14 V14 H5 Z M2,11 V2 H11", ["paste"] = "M4,3 H2 V15 H14 V3 H12 M5,1 H11 V5 H5 Z", ["delete"] = "M2,4 H14 M6,4 V2 H10 V4 M4,4 L5,15 H11 L12,4",
        ["selectall"] = "M2,2 H14 V14 H2 Z M5,8 L7,10 L11,6", ["search"] = "M7,2 A5,5 0 1 0 7,12 A5,5 0 1 0 7,2 M10.5,10.5 L14,14", ["print"] = "M4,6 V1 H12 V6 M4,12 H2 V6 H14 V12 H12 M4,10 H12 V15 H4 Z",
        ["source"] = "M5,4 L1,8 L5,12 M11,4 L15,8 L11,12", ["clean"] = "M6,10 L10,6 M4,12 A3,3 0 0 1 4,8 L6,6 M12,4 A3,3 0 0 1 12,8 L10,10", ["inspect"] = "M2,2 H14 V10 H2 Z M8,10 L10,15 L11,12 L14,12 Z",
        ["screenshot"] = "M1,4 V1 H4 M12,1 H15 V4 M15,12 V15 H12 M4,15 H1 V12 M6,8 A2,2 0 1 0 10,8 A2,2 0 1 0 6,8", ["panel"] = "M2,2 H14 V14 H2 Z M10,2 V14", ["phone"] = "M5,1 H11 V15 H5 Z M7,12 H9",
        ["note"] = "M3,1 H10 L13,4 V15 H3 Z M6,7 H10 M6,10 H10", ["watch"] = "M1,8 Q8,1 15,8 Q8,15 1,8 Z M8,6 A2,2 0 1 0 8,10 A2,2 0 1 0 8,6", ["fact"] = "M2,8 L6,12 L14,4",
        ["player"] = "M5,3 L13,8 L5,13 Z", ["rescue"] = "M8,1 A7,7 0 1 0 8,15 A7,7 0 1 0 8,1 M8,5 A3,3 0 1 0 8,11 A3,3 0 1 0 8,5", ["brush"] = "M13,2 L7,9 M6,10 Q3,10 3,14 Q7,14 7,11",
        ["translate"] = "M1,3 H9 M5,1 V3 M3,3 Q4,9 8,10 M7,3 Q6,8 2,10 M9,15 L12,7 L15,15 M10,12 H14", ["newtab"] = "M8,3 V13 M3,8 H13", ["window"] = "M1,2 H15 V14 H1 Z M1,5 H15",
        ["image"] = "M1,2 H15 V14 H1 Z M1,11 L5,7 L9,11 L11,9 L15,13", ["save"] = "M8,1 V10 M4,6 L8,10 L12,6 M2,14 H14", ["link"] = "M7,9 L9,7 M5,8 L3,10 A2.5,2.5 0 0 0 6,13 L8,11 M11,8 L13,6 A2.5,2.5 0 0 0 10,3 L8,5",
        ["dot"] = "M7,8 A1,1 0 1 0 9,8 A1,1 0 1 0 7,8", ["private"] = "M1,8 Q8,2 15,8 M4,10 A2,2 0 1 0 4,14 A2,2 0 1 0 4,10 M12,10 A2,2 0 1 0 12,14 A2,2 0 1 0 12,10 M6,12 H10",
        ["reopen"] = "M3,8 A5,5 0 1 0 5,4 M2,2 V6 H6", ["close"] = "M4,4 L12,12 M12,4 L4,12", ["sleep"] = "M10,2 A6,6 0 1 0 14,10 A5,5 0 0 1 10,2 Z",
        ["notes"] = "M3,1 H13 V15 H3 Z M6,5 H10 M6,8 H10 M6,11 H9", ["update"] = "M8,2 V11 M4,7 L8,11 L12,7 M2,14 H14", ["study"] = "M1,5 L8,2 L15,5 L8,8 Z M4,7 V11 Q8,14 12,11 V7",
        ["tabs"] = "M1,5 H15 V14 H1 Z M1,5 V2 H7 V5",
    };

    /// <summary>The icon for a "page:name" menu entry, or null when there is none for that name.</summary>
    internal static FrameworkElement? SvgIcon(string name) =>
        Paths.TryGetValue(name.StartsWith("page:", StringComparison.Ordinal) ? name[5..] : name, out var data) ? Draw(data) : null;

    /// <summary>
    /// Null data gives an empty geometry, so a caller always gets a Path of the same 16 by 16 size
    /// to lay out.
    /// </summary>
    internal static Path Draw(string? data)
    {
        // Stretch.Uniform scales the path's own bounds to fill the 16 by 16 box while keeping its
        // proportions.
        var path = new Path
        {
            Data = data is null ? Geometry.Empty : Geometry.Parse(data), Width = 16, Height = 16, Stretch = Stretch.Uniform, StrokeThickness = 1.4,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
        };
        // A resource reference rather than a fixed brush, so the stroke follows
        // ChromeSecondaryText if that resource is replaced while the icon is shown.
        path.SetResourceReference(Shape.StrokeProperty, "ChromeSecondaryText");
        return path;
    }

    /// <summary>
    /// Gives null for an unknown name, which Draw turns into an empty icon; unlike SvgIcon, it
    /// removes no "page:" prefix.
    /// </summary>
    internal static string? PathData(string name) => Paths.GetValueOrDefault(name);
}

/// <summary>The tab menu's icon pack.</summary>
internal static class Icons
{
    /// <summary>A named icon of the pack; an unknown name gives an empty one of the same size.</summary>
    internal static Path Pack(string name) => BrowserChrome.Draw(BrowserChrome.PathData(name));
}
