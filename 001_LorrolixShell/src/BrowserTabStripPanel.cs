/*
 * Lays out a row of tab headers and works out each header's width. Tab groups get a width from
 * their name length, pinned tabs get the minimum width, and the remaining tabs share what is left
 * of the viewport within the minimum and maximum bounds. A finite AnimatedWidth on a child
 * replaces that computed width. Measure uses the widths to set the read-only IsCompact and
 * ShowInactiveDivider flags on each child, and arrange records every header's left edge so that
 * after a reorder each moved header's offset can be passed to ShellMotion. Both passes report the
 * summed width to the nearest TabStripHostPanel ancestor, which places its button from it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>Allocates browser tabs compactly, then gives spare width to visible tabs.</summary>
public sealed class BrowserTabStripPanel : Panel
{
    /// <summary>
    /// Zero, negative, NaN or infinite values fail IsPositiveFinite, so WPF rejects the assignment
    /// with an exception before the value reaches the width math.
    /// </summary>
    public static readonly DependencyProperty MinimumTabWidthProperty =
        DependencyProperty.Register(nameof(MinimumTabWidth), typeof(double), typeof(BrowserTabStripPanel),
            new FrameworkPropertyMetadata(36d, FrameworkPropertyMetadataOptions.AffectsMeasure), IsPositiveFinite);

    public static readonly DependencyProperty MaximumTabWidthProperty =
        DependencyProperty.Register(nameof(MaximumTabWidth), typeof(double), typeof(BrowserTabStripPanel),
            new FrameworkPropertyMetadata(200d, FrameworkPropertyMetadataOptions.AffectsMeasure), IsPositiveFinite);

    public static readonly DependencyProperty CompactTabWidthProperty =
        DependencyProperty.Register(nameof(CompactTabWidth), typeof(double), typeof(BrowserTabStripPanel),
            new FrameworkPropertyMetadata(72d, FrameworkPropertyMetadataOptions.AffectsMeasure), IsPositiveFinite);

    /// <summary>
    /// NaN is the unset state, and GetTabWidths then falls back to the width offered by the layout
    /// pass; zero and other finite non-negative values are accepted.
    /// </summary>
    public static readonly DependencyProperty ViewportWidthProperty =
        DependencyProperty.Register(nameof(ViewportWidth), typeof(double), typeof(BrowserTabStripPanel),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure),
            static value => value is double width && (double.IsNaN(width) || (double.IsFinite(width) && width >= 0)));


    /// <summary>
    /// Attached to each header: NaN means the computed width is used, and a finite value replaces
    /// it. Changing it on a child re-runs this panel's measure and arrange through the
    /// parent-affecting flags.
    /// </summary>
    public static readonly DependencyProperty AnimatedWidthProperty =
        DependencyProperty.RegisterAttached("AnimatedWidth", typeof(double), typeof(BrowserTabStripPanel),
            new FrameworkPropertyMetadata(double.NaN,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange),
            static value => value is double width && (double.IsNaN(width) || (double.IsFinite(width) && width >= 0)));

    /// <summary>
    /// Read-only so only this panel sets it, during measure; Inherits lets elements inside a
    /// header's template read it without walking up to the header.
    /// </summary>
    private static readonly DependencyPropertyKey IsCompactPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly("IsCompact", typeof(bool), typeof(BrowserTabStripPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty IsCompactProperty = IsCompactPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey ShowInactiveDividerPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly("ShowInactiveDivider", typeof(bool), typeof(BrowserTabStripPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty ShowInactiveDividerProperty = ShowInactiveDividerPropertyKey.DependencyProperty;

    /// <summary>
    /// These flags feed IsInactiveHeader, and because they affect the parent's measure, toggling
    /// one on a header recomputes the divider flags of its neighbors.
    /// </summary>
    public static readonly DependencyProperty IsSelectedHeaderProperty = RegisterHeaderFlag("IsSelectedHeader");
    public static readonly DependencyProperty IsBurningHeaderProperty = RegisterHeaderFlag("IsBurningHeader");
    public static readonly DependencyProperty IsTransferringHeaderProperty = RegisterHeaderFlag("IsTransferringHeader");

    public static bool GetShowInactiveDivider(DependencyObject element) => (bool)element.GetValue(ShowInactiveDividerProperty);
    public static bool GetIsSelectedHeader(DependencyObject element) => (bool)element.GetValue(IsSelectedHeaderProperty);
    public static void SetIsSelectedHeader(DependencyObject element, bool value) => element.SetValue(IsSelectedHeaderProperty, value);
    public static bool GetIsBurningHeader(DependencyObject element) => (bool)element.GetValue(IsBurningHeaderProperty);
    public static void SetIsBurningHeader(DependencyObject element, bool value) => element.SetValue(IsBurningHeaderProperty, value);
    public static bool GetIsTransferringHeader(DependencyObject element) => (bool)element.GetValue(IsTransferringHeaderProperty);
    public static void SetIsTransferringHeader(DependencyObject element, bool value) => element.SetValue(IsTransferringHeaderProperty, value);
    private static DependencyProperty RegisterHeaderFlag(string name) => DependencyProperty.RegisterAttached(name,
        typeof(bool), typeof(BrowserTabStripPanel), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));
    // A divider shows only between two adjacent visible tabs that are both inactive.
    private static bool IsInactiveHeader(UIElement child) => child is ContentPresenter { Content: BrowserTab } && !GetIsSelectedHeader(child)
        && !GetIsBurningHeader(child) && !GetIsTransferringHeader(child);

    public double MinimumTabWidth { get => (double)GetValue(MinimumTabWidthProperty); set => SetValue(MinimumTabWidthProperty, value); }
    public double MaximumTabWidth { get => (double)GetValue(MaximumTabWidthProperty); set => SetValue(MaximumTabWidthProperty, value); }
    public double CompactTabWidth { get => (double)GetValue(CompactTabWidthProperty); set => SetValue(CompactTabWidthProperty, value); }
    public double ViewportWidth { get => (double)GetValue(ViewportWidthProperty); set => SetValue(ViewportWidthProperty, value); }
    public static bool GetIsCompact(DependencyObject element) => (bool)element.GetValue(IsCompactProperty);
    public static double GetAnimatedWidth(DependencyObject element) => (double)element.GetValue(AnimatedWidthProperty);
    public static void SetAnimatedWidth(DependencyObject element, double value) => element.SetValue(AnimatedWidthProperty, value);

    protected override Size MeasureOverride(Size availableSize)
    {
        // The host is still told the extent is zero here, so its button's left edge drops to 0.
        if (InternalChildren.Count == 0)
        {
            ReportTabExtent(0);
            return default;
        }

        // Arrange computes the widths again with the final width; the two results differ only when
        // ViewportWidth is NaN and the offered widths differ.
        double[] widths = GetTabWidths(availableSize.Width);
        double desiredHeight = 0;
        int index = 0;
        foreach (UIElement child in InternalChildren)
        {
            double width = widths[index];
            // A zero-width neighbor counts as absent, so collapsed headers never produce a
            // divider: widths [120, 0, 120] give no divider at index 1 or 2, even if all three are
            // inactive tabs.
            child.SetValue(ShowInactiveDividerPropertyKey,
                index > 0 && width > 0 && widths[index - 1] > 0 && IsInactiveHeader(child) && IsInactiveHeader(InternalChildren[index - 1]));
            index++;
            // With the default CompactTabWidth of 72, a header at 71.9 is compact and one at 72 is
            // not.
            child.SetValue(IsCompactPropertyKey, width < CompactTabWidth);
            child.Measure(new Size(width, availableSize.Height));
            desiredHeight = Math.Max(desiredHeight, child.DesiredSize.Height);
        }

        // The desired width is the full sum of the headers even when it exceeds
        // availableSize.Width; the host decides how much of it is shown.
        double extent = widths.Sum();
        ReportTabExtent(extent);
        return new Size(extent, desiredHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Positions are matched by item rather than by container; a presenter whose content is
        // null is keyed by itself.
        static object Key(UIElement child) => child is ContentPresenter { Content: { } content } ? content : child;

        int n = InternalChildren.Count;
        if (n == 0)
        {
            ReportTabExtent(0);
            return finalSize;
        }

        double[] widths = GetTabWidths(finalSize.Width);
        double x = 0;
        int index = 0;
        object[] order = InternalChildren.Cast<UIElement>().Select(Key).ToArray();
        // Offsets are passed only when the option is on, a previous arrange recorded positions,
        // the item order changed since then, and no header has a finite AnimatedWidth. A resize
        // alone leaves the order unchanged and does not trigger it.
        bool fade = UiOptions.TabSlide && lastLeft.Count > 0 && !order.SequenceEqual(lastOrder)
            && !InternalChildren.Cast<UIElement>().Any(child => double.IsFinite(GetAnimatedWidth(child)));
        var left = new Dictionary<object, double>(n);
        foreach (UIElement child in InternalChildren)
        {
            var width = widths[index++];
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
            // Items new since the last arrange have no old left edge and are skipped, as are
            // headers that moved 0.5 pixel or less. The offset is old minus new, so a header
            // moving from 300 to 100 passes 200.
            if (fade && child is FrameworkElement header && lastLeft.TryGetValue(Key(child), out var oldLeft) && Math.Abs(oldLeft - x) > 0.5)
                ShellMotion.SettleHeader(header, oldLeft - x);
            left[Key(child)] = x;
            x += width;
        }
        // Replacing both records each pass drops the keys of items that are no longer present.
        lastLeft = left;
        lastOrder = order;
        ReportTabExtent(x);
        return finalSize;
    }

    // Left edge of each header at the last arrange; keys are the items, stable across reorder animations.
    private Dictionary<object, double> lastLeft = new();
    private object[] lastOrder = [];

    // The panel owns arrangement; the tab extent is its published output, forwarded to the nearest host.
    private void ReportTabExtent(double width)
    {
        // Only the nearest TabStripHostPanel ancestor is notified; with none in the visual tree
        // the call does nothing.
        for (var parent = VisualTreeHelper.GetParent(this); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is TabStripHostPanel host) { host.UpdateTabExtent(width); return; }
    }

    private double[] GetTabWidths(double availableWidth)
    {
        // Built in child order so every array lines up with the index used in the final selection.
        var pinned = InternalChildren.Cast<UIElement>().Select(child => child is ContentPresenter { Content: BrowserTab tab } && tab.IsPinned).ToArray();
        int pinnedCount = pinned.Count(value => value);
        // Width grows by 6 per name character from a base of 52 and is clamped to 72..132: a
        // 4-character name gives 76, an empty name 72, a 14-character name 132.
        double[] groups = InternalChildren.Cast<UIElement>().Select(child => child is ContentPresenter { Content: TabGroup group }
            ? Math.Clamp(52 + group.Name.Length * 6, 72, 132) : 0d).ToArray();
        // Groups and pinned tabs take fixed widths, so only the other children share the viewport;
        // the floor of 1 avoids dividing by zero when none remain.
        int remainingCount = Math.Max(1, pinned.Length - pinnedCount - groups.Count(width => width > 0));
        // Keeps Math.Clamp from throwing when MaximumTabWidth is set below MinimumTabWidth.
        double maximum = Math.Max(MinimumTabWidth, MaximumTabWidth);
        double viewport = double.IsFinite(ViewportWidth) ? ViewportWidth : availableWidth;
        // Example: viewport 800 and 8 children, 2 of them pinned at the default 36 and one group
        // of 76, gives (800 - 72 - 76) / 5 = 130.4, inside 36..200. An infinite offered width with
        // no ViewportWidth gives every shared tab the maximum.
        double remainingWidth = double.IsFinite(viewport)
            ? Math.Clamp(Math.Max(0, viewport - pinnedCount * MinimumTabWidth - groups.Sum()) / remainingCount, MinimumTabWidth, maximum)
            : maximum;
        return InternalChildren.Cast<UIElement>().Select((child, index) =>
        {
            double width = GetAnimatedWidth(child);
            // Precedence is AnimatedWidth, then group width, then the pinned minimum, then the
            // shared width.
            return double.IsFinite(width) ? width : groups[index] > 0 ? groups[index] : pinned[index] ? MinimumTabWidth : remainingWidth;
        }).ToArray();
    }

    private static bool IsPositiveFinite(object value) => value is double width && double.IsFinite(width) && width > 0;
}
