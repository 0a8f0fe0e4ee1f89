/*
 * Splits its width between two children: the first is the tab strip, given a viewport no wider
 * than its tabs could need, and the second is a button that is measured first and kept beside the
 * strip. The viewport width comes from the bound counts and MaximumTabWidth, not from the strip's
 * own measure. The strip reports its actual summed width back through UpdateTabExtent. Arrange
 * then places the button right after the last tab when the tabs end before the viewport edge.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>Crops compact tabs before sizing the separate new-tab button.</summary>
public sealed class TabStripHostPanel : Panel
{
    public static readonly DependencyProperty PinnedTabCountProperty =
        DependencyProperty.Register(nameof(PinnedTabCount), typeof(int), typeof(TabStripHostPanel),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty TabCountProperty =
        DependencyProperty.Register(nameof(TabCount), typeof(int), typeof(TabStripHostPanel),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure),
            static value => value is int count && count >= 0);
    public static readonly DependencyProperty MaximumTabWidthProperty =
        BrowserTabStripPanel.MaximumTabWidthProperty.AddOwner(typeof(TabStripHostPanel),
            new FrameworkPropertyMetadata(200d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public int PinnedTabCount { get => (int)GetValue(PinnedTabCountProperty); set => SetValue(PinnedTabCountProperty, value); }
    /// <summary>
    /// The strip's desired width can exceed the space it is given, so anything drawn outside this
    /// panel is clipped.
    /// </summary>
    public TabStripHostPanel() => ClipToBounds = true;
    /// <summary>
    /// NaN until the strip first reports; until then arrange puts the button at the viewport edge.
    /// </summary>
    private double tabExtentWidth = double.NaN;
    public int TabCount { get => (int)GetValue(TabCountProperty); set => SetValue(TabCountProperty, value); }
    public double MaximumTabWidth { get => (double)GetValue(MaximumTabWidthProperty); set => SetValue(MaximumTabWidthProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (InternalChildren.Count == 0) return default;
        double buttonWidth = 0, desiredHeight = 0;
        if (InternalChildren.Count > 1)
        {
            // The button is measured first with the full available size so its width can be taken
            // off the viewport.
            UIElement button = InternalChildren[1];
            button.Measure(availableSize);
            buttonWidth = button.DesiredSize.Width;
            desiredHeight = button.DesiredSize.Height;
        }

        var viewportWidth = GetViewportWidth(availableSize.Width, buttonWidth);
        InternalChildren[0].Measure(new(viewportWidth, availableSize.Height));
        desiredHeight = Math.Max(desiredHeight, InternalChildren[0].DesiredSize.Height);
        return new Size(viewportWidth + buttonWidth, desiredHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count == 0) return finalSize;
        double buttonWidth = InternalChildren.Count > 1 ? InternalChildren[1].DesiredSize.Width : 0;
        buttonWidth = Math.Min(buttonWidth, finalSize.Width);
        double viewportWidth = GetViewportWidth(finalSize.Width, buttonWidth);
        InternalChildren[0].Arrange(new(0, 0, viewportWidth, finalSize.Height));
        if (InternalChildren.Count > 1)
        {
            // Example: a viewport of 560 with tabs summing to 300 puts the button at 300; tabs
            // summing to 900 leave it at 560.
            double buttonLeft = double.IsFinite(tabExtentWidth) ? Math.Min(viewportWidth, tabExtentWidth) : viewportWidth;
            InternalChildren[1].Arrange(new(buttonLeft, 0, buttonWidth, finalSize.Height));
        }
        return finalSize;
    }

    internal void UpdateTabExtent(double width)
    {
        // Skipping unchanged values stops the strip's report during arrange from invalidating
        // arrange again on every pass.
        if (tabExtentWidth == width) return;
        tabExtentWidth = width;
        InvalidateArrange();
    }

    private double GetViewportWidth(double availableWidth, double buttonWidth)
    {
        // Pinned web tabs are square favicon buttons; only unpinned tabs participate in horizontal overflow.
        double desiredTabWidth = Math.Max(0, TabCount - PinnedTabCount) * MaximumTabWidth + PinnedTabCount * 36;
        // Example: 5 tabs with 1 pinned and a maximum of 200 want 4 × 200 + 36 = 836; with 600
        // available and a 40-wide button the viewport is 560. Unbounded space returns the full
        // 836, and 36 matches the strip's default MinimumTabWidth.
        return double.IsFinite(availableWidth)
            ? Math.Min(desiredTabWidth, Math.Max(0, availableWidth - buttonWidth))
            : desiredTabWidth;
    }
}
