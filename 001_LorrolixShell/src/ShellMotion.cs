/*
 * Animates shell surfaces with short WPF transform and opacity animations. They run only when the
 * system allows client-area animation, high contrast is off, and no ancestor sets ReduceMotion.
 * Flyouts and headers get a fresh TranslateTransform that eases back to zero and then stops, so
 * they rest at their base position whether or not motion runs. The Feedback attached property
 * hooks hover events that fade a template part named HoverFeedback toward 1 or 0.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrolix.Shell;

/// <summary>Compositor-friendly shell motion; reflects Windows' client-area and high-contrast preferences.</summary>
internal static class ShellMotion
{
    /// <summary>
    /// Inherits lets one setting on a window or panel turn motion off for every descendant that
    /// EnabledFor checks.
    /// </summary>
    public static readonly DependencyProperty ReduceMotionProperty =
        DependencyProperty.RegisterAttached("ReduceMotion", typeof(bool), typeof(ShellMotion),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    /// <summary>
    /// Changing this adds or removes the hover handlers; WPF calls FeedbackChanged only when the
    /// value actually changes.
    /// </summary>
    public static readonly DependencyProperty FeedbackProperty =
        DependencyProperty.RegisterAttached("Feedback", typeof(bool), typeof(ShellMotion), new PropertyMetadata(false, FeedbackChanged));
    internal static readonly TimeSpan Control = TimeSpan.FromMilliseconds(100);
    internal static readonly TimeSpan Flyout = TimeSpan.FromMilliseconds(180);
    internal static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(120);
    internal static readonly TimeSpan Burn = TimeSpan.FromMilliseconds(820);

    internal static bool Enabled => SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;
    public static bool GetReduceMotion(DependencyObject element) => (bool)element.GetValue(ReduceMotionProperty);
    public static void SetReduceMotion(DependencyObject element, bool value) => element.SetValue(ReduceMotionProperty, value);
    private static bool EnabledFor(DependencyObject element) => Enabled && !GetReduceMotion(element);

    internal static void OpenFlyout(FrameworkElement surface, bool allowMotion = true)
    {
        if (!EnabledFor(surface) || !allowMotion)
            return;
        var transform = new TranslateTransform();
        surface.SetCurrentValue(UIElement.RenderTransformProperty, transform);
        // Starts 4 units lower and eases up to 0 over the Flyout duration; with FillBehavior.Stop,
        // Y returns to its base value of 0 when done.
        transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(4, 0, Flyout) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop }, HandoffBehavior.SnapshotAndReplace);
    }

    internal static void SettleHeader(FrameworkElement header, double offset)
    {
        // Adds any translation the current transform still holds, so the motion continues from
        // where the header is seen. For example, a header still shifted 10 by an earlier settle,
        // given a new offset of -4, starts from 6.
        offset += header.RenderTransform.Value.OffsetX;
        var transform = new TranslateTransform();
        header.SetCurrentValue(UIElement.RenderTransformProperty, transform);
        // The fresh transform is already installed, so when motion is off or the shift is under
        // half a unit the header just snaps to rest.
        if (!EnabledFor(header) || Math.Abs(offset) < .5)
            return;
        transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(offset, 0, Settle) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop }, HandoffBehavior.SnapshotAndReplace);
    }

    public static bool GetFeedback(DependencyObject element) => (bool)element.GetValue(FeedbackProperty);
    public static void SetFeedback(DependencyObject element, bool value) => element.SetValue(FeedbackProperty, value);
    private static void FeedbackChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not FrameworkElement control)
            return;
        if ((bool)args.NewValue)
        {
            control.MouseEnter += HoverChanged; control.MouseLeave += HoverChanged;
        }
        else
        {
            control.MouseEnter -= HoverChanged; control.MouseLeave -= HoverChanged;
        }
    }
    private static void HoverChanged(object sender, MouseEventArgs args)
    {
        if (sender is not Control { Template: { } template } control || template.FindName("HoverFeedback", control) is not FrameworkElement element)
            return;
        var target = control.IsMouseOver ? 1.0 : 0.0;
        // Read before the animation is cleared, so a fade reversed midway starts from the opacity
        // currently shown rather than from the base value.
        var previous = element.Opacity;
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.SetCurrentValue(UIElement.OpacityProperty, target);
        if (!EnabledFor(element))
            return;
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(previous, target, Control) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
    }
}
