using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace BravaNix
{
  /* The logo. Eight letters, each drawn as vector text and filled with its own
     part of one shared photograph. */
  internal static class WordmarkLetters
  {
    /* Every letter is vector text. With the picture it is filled with the
       photograph, without it with a buff clay colour, and either way it is
       outlined with a light ink line. In high contrast the letters use the
       plain window-text colour and no outline. */
    internal static void Build( Panel into, double size )
    {
      into.Children.Clear();
      // The letters are separate shapes, so the panel carries the one accessible name for the
      // whole wordmark.
      AutomationProperties.SetName(into, "Lorrolix");
      var typeface = new Typeface( new FontFamily("Segoe UI Variable Display, Segoe UI"),
                                    FontStyles.Normal, FontWeights.Black, FontStretches.Normal );
      var letters = new List<FormattedText>();
      // Span is the full wordmark width without a trailing gap: at size 100 tracking is 10, and
      // eight letters 60 wide give -10 + 8 × 70 = 550.
      double tracking = size * 0.10, span = -tracking;
      foreach ( char ch in "LORROLIX" )
      {
        var formatted = new FormattedText( ch.ToString(), CultureInfo.InvariantCulture,
          FlowDirection.LeftToRight, typeface, size, Brushes.White, 1.0 );
        letters.Add(formatted);
        span += formatted.WidthIncludingTrailingWhitespace + tracking;
      }
      BitmapSource picture = SystemParameters.HighContrast ? null : Picture();
      double offset = 0;
      foreach ( FormattedText ft in letters )
      {
        double width = ft.WidthIncludingTrailingWhitespace;
        var geometry = ft.BuildGeometry(new Point(0, 0));
        geometry.Freeze();
        Brush brush;
        if ( SystemParameters.HighContrast ) brush = SystemColors.WindowTextBrush;
        else if ( picture == null ) brush = new SolidColorBrush(Color.FromRgb(0xC9, 0xA0, 0x74));
        /* Views are relative to the whole wordmark, not to one letter: each
           glyph covers its own run of the same photograph, so the picture
           continues from one letter to the next. */
        else brush = new ImageBrush(picture)
        { Stretch = Stretch.UniformToFill, ViewportUnits = BrushMappingMode.Absolute,
          Viewport = new Rect(-offset, 0, span, ft.Height) };
        brush.Freeze();
        var path = new System.Windows.Shapes.Path { Data = geometry, Fill = brush,
          Width = width, Height = ft.Height, Stretch = Stretch.None };
        if ( !SystemParameters.HighContrast )
        {
          path.Stroke = new SolidColorBrush(Color.FromArgb(0xE6, 0xF3, 0xEE, 0xE4)); /* cave ink */
          // At least one unit thick; size 96 gives 2.
          path.StrokeThickness = System.Math.Max(1.0, size / 48.0);
          path.StrokeLineJoin = PenLineJoin.Round;
        }
        // Children.Count equals this letter's index only because the panel was cleared first; the
        // last letter gets no trailing gap, matching span.
        path.Margin = new Thickness(0, 0, into.Children.Count == letters.Count - 1 ? 0 : tracking, 0);
        /* Letters start hidden and lowered, ready for a staged reveal. */
        path.Opacity = 0;
        path.RenderTransform = new System.Windows.Media.TranslateTransform(0, 12);
        into.Children.Add(path);
        // Must advance exactly as the layout does, or each letter's run of the picture drifts away
        // from where the letter sits.
        offset += width + tracking;
      }
    }

    /* The photograph behind the letters, or null when it cannot be read. */
    private static BitmapSource Picture()
    {
      /* The picture is the application's own resource. */
      try
      {
        var source = new BitmapImage();
        source.BeginInit();
        source.UriSource = new System.Uri("pack://application:,,,/cave-horse.jpg");
        // OnLoad decodes during EndInit, so read errors surface inside the try.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.DecodePixelWidth = 640; /* downscaled at decode: far less memory */
        source.EndInit();
        source.Freeze();
        return source;
      }
      catch ( IOException ) { return null; }
    }
  }
}
