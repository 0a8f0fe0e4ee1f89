/*
 * Pure geometry helpers place, drag, resize and fit items on the homepage canvas, with no shared
 * state. Place and Normalize convert between pixel offsets and fractions of the free space left
 * beside an item. MoveGroup limits a drag so the selection's bounding box stays on the canvas,
 * Resize moves one corner against a fixed opposite corner, and FitSize shrinks a document size to
 * fit the viewport.
 */
using System.Linq;

namespace Lorrolix.Shell;

internal readonly record struct CanvasRect(double X, double Y, double Width, double Height);
internal readonly record struct CanvasSizeBounds(double MinWidth, double MinHeight, double MaxWidth, double MaxHeight);

internal static class HomepageCanvasLayout
{
    /// <summary>
    /// Example: viewport 1000, width 200 and X 0.5 give left 0.5 × 800 = 400.
    /// </summary>
    internal static (double Left, double Top) Place(
        CanvasPlacement p, double width, double height, double viewportWidth, double viewportHeight)
        => (p.X * Math.Max(0, viewportWidth - width), p.Y * Math.Max(0, viewportHeight - height));

    /// <summary>
    /// Inverse of Place: x 400 in that case gives 400 / 800 = 0.5. An item as wide as or wider than
    /// the viewport gets 0.
    /// </summary>
    internal static CanvasPlacement Normalize(
        string id, double x, double y, double width, double height,
        double viewportWidth, double viewportHeight)
        => new(id,
            viewportWidth > width ? Math.Clamp(x / (viewportWidth - width), 0, 1) : 0,
            viewportHeight > height ? Math.Clamp(y / (viewportHeight - height), 0, 1) : 0);

    /// <summary>Clamps a translation so a selected group remains entirely visible.</summary>
    internal static (double X, double Y) MoveGroup(
        CanvasRect[] selection, double dx, double dy, double width, double height)
    {
        if (selection.Length == 0) return (0, 0);
        double left = selection.Min(r => r.X), top = selection.Min(r => r.Y);
        double right = selection.Max(r => r.X + r.Width),
               bottom = selection.Max(r => r.Y + r.Height);
        // The upper bound is never below the lower bound, because Math.Clamp throws when min
        // exceeds max, as it would for a group wider than the canvas. Example: left 10, right 90,
        // width 100 limit dx to −10…10.
        return (Math.Clamp(dx, -left, Math.Max(-left, width - right)),
                Math.Clamp(dy, -top, Math.Max(-top, height - bottom)));
    }

    /// <summary>Resizes from one corner while keeping the opposite fixed and area inside bounds.</summary>
    internal static CanvasRect Resize(
        CanvasRect start, string corner, double dx, double dy, CanvasSizeBounds bounds,
        double viewportWidth, double viewportHeight, bool aspectLocked)
    {
        if (corner is not ("nw" or "ne" or "sw" or "se"))
            throw new ArgumentException("Choose a corner.");
        bool west = corner.Contains('w'), north = corner.Contains('n');
        // The anchor is the opposite corner, held inside the viewport.
        double anchorX = Math.Clamp(west ? start.X + start.Width : start.X, 0, Math.Max(0, viewportWidth));
        double anchorY = Math.Clamp(north ? start.Y + start.Height : start.Y, 0, Math.Max(0, viewportHeight));
        // The largest size is the distance from the anchor to the viewport edge on the dragged
        // side, capped by the bounds.
        double maxWidth = Math.Max(0, Math.Min(bounds.MaxWidth, west ? anchorX : viewportWidth - anchorX));
        double maxHeight = Math.Max(0, Math.Min(bounds.MaxHeight, north ? anchorY : viewportHeight - anchorY));
        double width = start.Width + (west ? -dx : dx), height = start.Height + (north ? -dy : dy);
        if (aspectLocked && start.Width > 0 && start.Height > 0)
        {
            double ratio = Math.Min(maxWidth / start.Width, maxHeight / start.Height);
            double minimumRatio = Math.Min(ratio, Math.Max(
                bounds.MinWidth / start.Width, bounds.MinHeight / start.Height));
            // The dragged size is projected onto the start shape to get a scale factor. Example:
            // 100×50 dragged to 140×50 gives 16500 / 12500 = 1.32, so the result is 132×66. The
            // minimum is capped at the maximum to keep Clamp valid.
            ratio = Math.Clamp((width * start.Width + height * start.Height)
                / (start.Width * start.Width + start.Height * start.Height), minimumRatio, ratio);
            width = start.Width * ratio; height = start.Height * ratio;
        }
        else
        {
            // Minimums yield to the available space so Clamp's range stays valid.
            width = Math.Clamp(width, Math.Min(bounds.MinWidth, maxWidth), maxWidth);
            height = Math.Clamp(height, Math.Min(bounds.MinHeight, maxHeight), maxHeight);
        }
        return new CanvasRect(
            west ? anchorX - width : anchorX, north ? anchorY - height : anchorY, width, height);
    }

    /// <summary>Returns a document size that fits the actual canvas when it resizes.</summary>
    internal static (double Width, double Height) FitSize(
        double width, double height, double viewportWidth, double viewportHeight, bool aspectLocked)
    {
        if (!aspectLocked) return (Math.Min(width, viewportWidth), Math.Min(height, viewportHeight));
        // Aspect-locked sizes scale uniformly and are never enlarged. Example: 1600×900 in 800×600
        // scales by 0.5 to 800×450.
        double scale = Math.Max(0, Math.Min(1, Math.Min(viewportWidth / width, viewportHeight / height)));
        return (width * scale, height * scale);
    }
}
