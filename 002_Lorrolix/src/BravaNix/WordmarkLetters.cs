/*
 * Builds the wordmark as one vector path per letter, laid out left to right in the given panel. A
 * first pass measures every glyph to get the width of the whole word. A second pass gives each
 * letter a brush that maps one shared photograph across that full width, shifted by the letter's
 * own position. With high contrast on, the photograph is never loaded and letters use the system
 * text colour with no outline. Each letter is added invisible and pushed down, so the caller must
 * animate opacity and translation for anything to appear.
 */
#pragma warning disable CA1416 // Windows-only stack; this application targets windows.

namespace BravaNix;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

/// <summary>
/// The Bravanix. Each letter is an independent glyph path; the
/// photograph runs behind the whole wordmark, fixed, and each letter shows
/// the part of it passing behind it.
/// Letters start hidden and offset, ready for an arrival animation run by
/// the consumer.
/// </summary>
internal static class WordmarkLetters
{
    internal static void Build(Panel into, double size)
    {
        // Clearing first means the child count later equals the index of the letter being added.
        into.Children.Clear();
        AutomationProperties.SetName(into, "Lorrolix");
        var typeface = new Typeface(
            new FontFamily("Segoe UI Variable Display, Segoe UI"),
            FontStyles.Normal, FontWeights.Black, FontStretches.Normal);
        var glyphs = new List<FormattedText>();
        var gap = size * 0.1;
        // Starting at minus one gap leaves exactly seven gaps between eight letters: with size 100
        // (gap 10) and each glyph 50 wide, the span is -10 + 8 × 60 = 470.
        var spanWidth = -gap;
        foreach (var ch in "LORROLIX")
        {
            var glyph = new FormattedText(
                ch.ToString(), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, size, Brushes.White, 1.0);
            glyphs.Add(glyph);
            spanWidth += glyph.WidthIncludingTrailingWhitespace + gap;
        }
        // In high contrast the picture is not even loaded, since the brush is never an image
        // there.
        var picture = SystemParameters.HighContrast ? null : Picture();
        var offset = 0.0;
        foreach (var glyph in glyphs)
        {
            var width = glyph.WidthIncludingTrailingWhitespace;
            // Geometry is built at the origin; the panel and the margin place each letter, not the
            // geometry.
            var geometry = glyph.BuildGeometry(new Point(0, 0));
            geometry.Freeze();
            Brush fill;
            // The image brush's viewport is the full span shifted left by this letter's offset, so
            // the second letter above (offset 60) sees the picture starting at x = -60.
            if (SystemParameters.HighContrast) fill = SystemColors.WindowTextBrush;
            else if (picture == null)
                fill = new SolidColorBrush(Color.FromRgb(0xC9, 0xA0, 0x74));
            else
                fill = new ImageBrush
                {
                    ImageSource = picture,
                    Stretch = Stretch.UniformToFill,
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewport = new Rect(-offset, 0, spanWidth, glyph.Height)
                };
            // Freezing makes the brush read-only, so it cannot be changed after assignment.
            fill.Freeze();
            var letter = new System.Windows.Shapes.Path
            {
                Data = geometry,
                Fill = fill,
                Width = width,
                Height = glyph.Height,
                Stretch = Stretch.None
            };
            if (!SystemParameters.HighContrast)
            {
                letter.Stroke = new SolidColorBrush(Color.FromArgb(0xE6, 0xF3, 0xEE, 0xE4));
                letter.StrokeThickness = System.Math.Max(1.0, size / 48);
                letter.StrokeLineJoin = PenLineJoin.Round;
            }
            // Every letter but the last gets the gap as a right margin, matching the gaps counted
            // in the span.
            letter.Margin = new Thickness(0, 0,
                into.Children.Count == glyphs.Count - 1 ? 0 : gap, 0);
            letter.Opacity = 0;
            // The 12-unit downward offset and zero opacity are the start state for the caller's
            // arrival animation.
            letter.RenderTransform = new TranslateTransform(0, 12);
            into.Children.Add(letter);
            // Offset advances by width plus gap, the same step used to measure the span.
            offset += width + gap;
        }
    }

    /// <summary>
    /// The photograph behind all letters, or null where it cannot be
    /// loaded; letters fall back to a solid gold.
    /// </summary>
    private static BitmapSource Picture()
    {
        try
        {
            // OnLoad caching reads the whole file during EndInit, so a read failure surfaces
            // inside this try.
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new System.Uri(
                "pack://application:,,,/cave-horse.jpg");
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding at 640 pixels wide caps memory; UniformToFill then scales it over the span.
            image.DecodePixelWidth = 640;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (IOException)
        {
            // Only IOException is caught here; other failures propagate to the caller.
            return null;
        }
    }
}
