/*
 * Builds a markup window around one bitmap passed in at construction, layering a transparent
 * drawing canvas and a dashed crop frame over the picture inside a zoomable grid sized to the
 * bitmap's pixel dimensions, so canvas coordinates equal source pixels. Mouse down, move and up on
 * the canvas create, grow and then commit one mark, depending on the selected tool. Committed
 * marks and crop choices share one undo list, which Undo pops and Clear empties. Copy and Save
 * both call Render, which flattens the picture and canvas into a new bitmap and cuts it to the
 * crop when one is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Path = System.Windows.Shapes.Path;

namespace Lorrolix.Shell;

/// <summary>
///     A window for marking up a screenshot of the current page. It opens with the picture.
///     You can mark the problem with a pen, highlighter, box, arrow, or a pixelated blur,
///     and crop to what matters. The marked-up image can then go on the clipboard or be
///     saved as one PNG.
///
///     The picture is handed over once when the window opens. Drawing happens on a canvas
///     above it. Undo backs up one mark or crop at a time. Clear puts back the original.
///     Blurring hides private details such as names and email addresses before the image
///     is shared.
///
///     Copy and Save include the annotations. When a crop is chosen, they use only that area.
/// </summary>
internal sealed class ScreenshotWindow : EverydayToolWindow
{
    internal enum Tool { Pen, Highlighter, Box, Arrow, Blur, Crop }

    private readonly BitmapSource source;
    private readonly Grid surface;
    /// <summary>
    /// The transparent background makes empty parts of the canvas take mouse input, so strokes can
    /// begin anywhere over the picture. ClipToBounds keeps marks from drawing outside it.
    /// </summary>
    private readonly Canvas ink = new() { Background = Brushes.Transparent, ClipToBounds = true };
    private readonly Rectangle cropFrame;
    private readonly ScaleTransform zoom;
    private readonly TextBlock status;
    /// <summary>
    /// Holds committed marks as UI elements and crop changes as CropStep records, newest last.
    /// </summary>
    private readonly List<object> undo = new();
    private readonly Dictionary<Tool, ToggleButtonLike> toolButtons = new();
    private readonly List<(Color Color, ToggleButtonLike Button)> swatches = new();
    private readonly string suggestedName;
    private Tool tool;
    /// <summary>
    /// Matches the Red swatch, so MarkInk can show Red as selected when the window opens.
    /// </summary>
    private Color color = Color.FromRgb(229, 57, 53);
    private Point start;
    /// <summary>
    /// The mark being dragged. It is null between strokes and during a crop drag.
    /// </summary>
    private UIElement? drawing;
    /// <summary>
    /// Null means Copy and Save use the whole picture.
    /// </summary>
    private Rect? crop;

    internal ScreenshotWindow(Window owner, BitmapSource image, string pageTitle)
        : base(owner, "Screenshot", width: 1100, height: 820)
    {
        source = image;
        // Used only as the default file name in the Save dialog.
        suggestedName = "Lorrolix screenshot " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
        Title = "Screenshot — " + (string.IsNullOrWhiteSpace(pageTitle) ? "Lorrolix" : pageTitle) + " — Lorrolix";

        // The instruments.
        StackPanel instruments = new();
        DockPanel.SetDock(instruments, Dock.Top);
        WrapPanel marks = new() { Margin = new Thickness(0, 0, 0, 6) };
        (Tool Kind, string Label, string Tip)[] tools =
        {
            (Tool.Pen, "Pen", "Draw freehand (P)"),
            (Tool.Highlighter, "Highlighter", "Highlight text (H)"),
            (Tool.Box, "Box", "Draw a box (B)"),
            (Tool.Arrow, "Arrow", "Draw an arrow (A)"),
            (Tool.Blur, "Blur", "Hide private details (U)"),
            (Tool.Crop, "Crop", "Choose the area to keep (C)")
        };
        foreach ((Tool kind, string label, string tip) in tools)
        {
            Button toolButton = ActionButton(label, () => SelectTool(kind));
            toolButton.ToolTip = tip;
            toolButtons[kind] = new ToggleButtonLike(toolButton);
            marks.Children.Add(toolButton);
        }
        marks.Children.Add(new Border { Width = 14 });
        (string Name, Color Value)[] colors =
        {
            ("Red", Color.FromRgb(229, 57, 53)),
            ("Yellow", Color.FromRgb(255, 214, 0)),
            ("White", Colors.White),
            ("Black", Colors.Black),
            ("Blue", Color.FromRgb(41, 121, 255))
        };
        foreach ((string name, Color value) in colors)
        {
            Button swatch = new()
            {
                Width = 34,
                MinHeight = 34,
                Padding = new Thickness(0),
                ToolTip = name + " ink",
                Content = new Border
                {
                    Width = 16,
                    Height = 16,
                    CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(value),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1)
                }
            };
            AutomationProperties.SetName(swatch, name + " ink");
            // Only the ink colour changes. Marks already drawn keep the colour they were made
            // with.
            swatch.Click += (_, _) => { color = value; MarkInk(); status.Text = name + " ink."; };
            swatches.Add((value, new ToggleButtonLike(swatch)));
            marks.Children.Add(swatch);
        }
        MarkInk();
        instruments.Children.Add(marks);

        WrapPanel actions = new() { Margin = new Thickness(0, 0, 0, 8) };
        Button undoButton = ActionButton("Undo", Undo);
        undoButton.ToolTip = "Undo (Ctrl+Z)";
        actions.Children.Add(undoButton);
        actions.Children.Add(ActionButton("Clear", ClearAll));
        actions.Children.Add(ActionButton("Fit", () => FitToWindow()));
        actions.Children.Add(ActionButton("100%", () => SetZoom(1)));
        actions.Children.Add(new Border { Width = 14 });
        Button copyButton = ActionButton("Copy", Copy);
        copyButton.ToolTip = "Copy to clipboard (Ctrl+C)";
        actions.Children.Add(copyButton);
        Button saveButton = ActionButton("Save PNG…", Save);
        saveButton.ToolTip = "Save as a PNG file (Ctrl+S)";
        actions.Children.Add(saveButton);
        instruments.Children.Add(actions);
        // The status line is reused for every later message from tools, undo, copy and save.
        status = Label($"{image.PixelWidth} × {image.PixelHeight} px. Nothing is saved until you copy or save it.", false);
        instruments.Children.Add(status);
        Body.Children.Add(instruments);

        // The picture and the ink.
        Image shot = new() { Source = source, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(shot, BitmapScalingMode.HighQuality);
        // Sizing the grid in pixels means a point on the canvas is a pixel of the source, whatever
        // DPI the bitmap carries, because the image stretches to fill the grid.
        surface = new Grid { Width = source.PixelWidth, Height = source.PixelHeight };
        surface.Children.Add(shot);
        surface.Children.Add(ink);
        // The frame sits above the canvas, so it must ignore hit testing or it would take the
        // mouse events that end or adjust a crop. It is outside the canvas, so Render never draws
        // it.
        cropFrame = new Rectangle { Stroke = Brushes.White, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 4, 3 }, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        surface.Children.Add(cropFrame);
        zoom = new ScaleTransform(1, 1);
        // A layout transform, unlike a render transform, changes the grid's layout size, so the
        // scroll viewer's scroll bars follow the zoom.
        surface.LayoutTransform = zoom;
        ScrollViewer scroll = new()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = surface,
            Background = new SolidColorBrush(Color.FromRgb(10, 10, 10)),
            Focusable = false
        };
        Body.Children.Add(scroll);
        ink.MouseLeftButtonDown += BeginStroke;
        ink.MouseMove += ContinueStroke;
        ink.MouseLeftButtonUp += EndStroke;
        ink.Cursor = Cursors.Cross;
        // The preview event reaches the window before focused buttons handle the keys.
        PreviewKeyDown += ShortcutKeys;
        // Fitting waits for Loaded so that the scroll viewer has a real ActualWidth to measure.
        Loaded += (_, _) => { SelectTool(Tool.Pen); FitToWindow(scroll); };
    }

    private void MarkInk()
    {
        foreach ((Color value, ToggleButtonLike button) in swatches)
            button.Set(value == color);
    }

    /// <summary>
    /// Relies on the scroll viewer being the second child of Body, added after the instrument
    /// panel.
    /// </summary>
    private ScrollViewer? Scroller => Body.Children.Count > 1 ? Body.Children[1] as ScrollViewer : null;

    private void FitToWindow(ScrollViewer? scroll = null)
    {
        ScrollViewer? viewer = scroll ?? Scroller;
        // Leaves 20 units for the scroll bar and never drops below 200. If there is no viewer, it
        // uses the window width minus 60. Example: a viewer 1020 wide gives 1000; a
        // 2000-pixel-wide shot then zooms to 0.5, while an 800-pixel shot stays at 1 because
        // fitting never enlarges.
        double available = Math.Max(200, (viewer?.ActualWidth ?? Width - 60) - 20);
        SetZoom(Math.Min(1, available / Math.Max(1, source.PixelWidth)));
    }

    private void SetZoom(double value)
    {
        // Every zoom path comes through here, so the scale always stays between 10% and 400%.
        zoom.ScaleX = zoom.ScaleY = Math.Clamp(value, 0.1, 4);
    }

    private void SelectTool(Tool kind)
    {
        tool = kind;
        foreach ((Tool candidate, ToggleButtonLike button) in toolButtons)
            button.Set(candidate == kind);
        status.Text = kind switch
        {
            Tool.Pen => "Pen: drag to draw.",
            Tool.Highlighter => "Highlighter: drag over text.",
            Tool.Box => "Box: drag to draw a frame.",
            Tool.Arrow => "Arrow: drag from the tail to the point.",
            Tool.Blur => "Blur: drag over anything private, such as names or emails.",
            _ => "Crop: drag the area to keep. Copy and Save use only that area."
        };
    }

    private void ShortcutKeys(object sender, KeyEventArgs e)
    {
        bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Control combinations are tested first, so Ctrl+C copies rather than picking Crop.
        if (control && e.Key == Key.Z) { Undo(); e.Handled = true; return; }
        if (control && e.Key == Key.C) { Copy(); e.Handled = true; return; }
        if (control && e.Key == Key.S) { Save(); e.Handled = true; return; }
        // Single-letter tool keys count only with no modifier at all, so Shift or Alt combinations
        // pass through.
        if (!control && Keyboard.Modifiers == ModifierKeys.None)
        {
            Tool? chosen = e.Key switch
            {
                Key.P => Tool.Pen,
                Key.H => Tool.Highlighter,
                Key.B => Tool.Box,
                Key.A => Tool.Arrow,
                Key.U => Tool.Blur,
                Key.C => Tool.Crop,
                _ => null
            };
            if (chosen is { } tool) { SelectTool(tool); e.Handled = true; }
        }
    }

    private void BeginStroke(object sender, MouseButtonEventArgs e)
    {
        // Clamping keeps the starting point within the picture's pixels even if the press lands on
        // the canvas edge.
        start = Clamp(e.GetPosition(ink));
        // Capturing the mouse keeps move and up events coming when the pointer leaves the canvas,
        // and ContinueStroke and EndStroke treat the capture as the sign of an active stroke.
        ink.CaptureMouse();
        SolidColorBrush brush = new(color);
        brush.Freeze();
        switch (tool)
        {
            case Tool.Pen:
            case Tool.Highlighter:
                Polyline line = new()
                {
                    Stroke = tool == Tool.Highlighter
                        ? new SolidColorBrush(Color.FromArgb(110, color.R, color.G, color.B))
                        : brush,
                    StrokeThickness = tool == Tool.Highlighter ? 18 : 4,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                line.Points.Add(start);
                drawing = line;
                ink.Children.Add(line);
                break;
            case Tool.Box:
                // Box and blur frames start as zero-size rectangles at the press point and grow in
                // ContinueStroke.
                drawing = Place(new Rectangle { Stroke = brush, StrokeThickness = 4, RadiusX = 3, RadiusY = 3 }, new Rect(start, start));
                break;
            case Tool.Arrow:
                Path arrow = new() { Stroke = brush, StrokeThickness = 4, Fill = brush, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round };
                drawing = arrow;
                ink.Children.Add(arrow);
                break;
            case Tool.Blur:
                drawing = Place(new Rectangle { Stroke = Brushes.White, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 3 } }, new Rect(start, start));
                break;
            default:
                // Crop does not set drawing. It moves the single shared frame instead of adding a
                // new element.
                cropFrame.Visibility = Visibility.Visible;
                Position(cropFrame, new Rect(start, start));
                break;
        }
    }

    private void ContinueStroke(object sender, MouseEventArgs e)
    {
        if (!ink.IsMouseCaptured) return;
        Point point = Clamp(e.GetPosition(ink));
        switch (drawing)
        {
            case Polyline line:
                line.Points.Add(point);
                break;
            case Path path:
                // The arrow is rebuilt from the fixed start to the current point on every move.
                path.Data = Arrow(start, point);
                break;
            case Rectangle frame:
                // Rect from two points normalises the corners, so dragging up or left still gives
                // a positive size.
                Position(frame, new Rect(start, point));
                break;
            default:
                // Reached during a crop drag, when drawing is null.
                if (tool == Tool.Crop) Position(cropFrame, new Rect(start, point));
                break;
        }
    }

    private void EndStroke(object sender, MouseButtonEventArgs e)
    {
        if (!ink.IsMouseCaptured) return;
        ink.ReleaseMouseCapture();
        Rect area = new(start, Clamp(e.GetPosition(ink)));
        if (tool == Tool.Crop)
        {
            // The previous crop is recorded before the new one is checked. Even a drag that clears
            // the crop can then be undone.
            undo.Add(new CropStep(crop));
            // A drag under 8 pixels in either direction counts as a click and removes the crop.
            if (area.Width < 8 || area.Height < 8) { crop = null; cropFrame.Visibility = Visibility.Collapsed; status.Text = "Crop cleared. Copy and Save use the whole picture."; return; }
            crop = area;
            status.Text = $"Crop: {(int)area.Width} × {(int)area.Height} px kept.";
            return;
        }
        if (drawing is null) return;
        // A blur is only useful once it becomes pixels. Rather than blur the live picture and
        // risk feedback, replace the frame with a pixelated copy of that patch.
        if (tool == Tool.Blur)
        {
            ink.Children.Remove(drawing);
            drawing = null;
            // The dashed frame is always removed. A blur under 4 pixels in either direction leaves
            // nothing behind.
            if (area.Width < 4 || area.Height < 4) return;
            Image? patch = Pixelate(area);
            if (patch is null) return;
            drawing = patch;
            ink.Children.Add(patch);
        }
        else if (drawing is Rectangle or Path && area.Width < 3 && area.Height < 3)
        {
            ink.Children.Remove(drawing);
            drawing = null;
            return;
        }
        // Only committed marks enter the undo list, so Undo and Clear never see a discarded frame.
        undo.Add(drawing);
        drawing = null;
    }

    private Point Clamp(Point point) => new(Math.Clamp(point.X, 0, source.PixelWidth), Math.Clamp(point.Y, 0, source.PixelHeight));

    private Rectangle Place(Rectangle rectangle, Rect area)
    {
        ink.Children.Add(rectangle);
        Position(rectangle, area);
        return rectangle;
    }

    private static void Position(FrameworkElement element, Rect area)
    {
        Canvas.SetLeft(element, area.X);
        Canvas.SetTop(element, area.Y);
        element.Width = area.Width;
        element.Height = area.Height;
    }

    private static System.Windows.Media.Geometry Arrow(Point from, Point to)
    {
        Vector direction = to - from;
        double length = direction.Length;
        GeometryGroup geometry = new();
        geometry.Children.Add(new LineGeometry(from, to));
        // An arrow under one unit long has no direction to point the head along, so it is drawn as
        // the line alone.
        if (length < 1) return geometry;
        direction /= length;
        // The head is a quarter of the length, kept between 10 and 22. A 40-long arrow gets a head
        // of 10; a 200-long arrow reaches the cap of 22.
        double head = Math.Min(22, Math.Max(10, length / 4));
        // The perpendicular unit vector. The two back corners sit 0.55 head-lengths to each side
        // of the shaft, at one head-length behind the tip.
        Vector side = new(-direction.Y, direction.X);
        StreamGeometry arrowhead = new();
        using (StreamGeometryContext context = arrowhead.Open())
        {
            context.BeginFigure(to, isFilled: true, isClosed: true);
            context.LineTo(to - direction * head + side * head * 0.55, true, true);
            context.LineTo(to - direction * head - side * head * 0.55, true, true);
        }
        geometry.Children.Add(arrowhead);
        return geometry;
    }

    /// <summary>Return the area scaled down and back up, the way screenshot tools hide text.</summary>
    private Image? Pixelate(Rect area)
    {
        // Whole pixels are taken from the clamped drag area, with at least one pixel on each side.
        // The next two lines trim anything that runs past the right or bottom edge.
        Int32Rect rectangle = new((int)area.X, (int)area.Y, Math.Max(1, (int)area.Width), Math.Max(1, (int)area.Height));
        if (rectangle.X + rectangle.Width > source.PixelWidth) rectangle.Width = source.PixelWidth - rectangle.X;
        if (rectangle.Y + rectangle.Height > source.PixelHeight) rectangle.Height = source.PixelHeight - rectangle.Y;
        if (rectangle.Width < 1 || rectangle.Height < 1) return null;
        CroppedBitmap piece = new(source, rectangle);
        // The scale shrinks the patch so that each block is at most 12 pixels, but the short side
        // never drops below one pixel. Example: a 120 × 40 area uses 1/12, giving about 10 × 3
        // pixels; an 8 × 8 area uses 1/8 and becomes a single colour.
        double scale = Math.Max(1.0 / Math.Min(rectangle.Width, rectangle.Height), 1.0 / 12);
        WriteableBitmap small = new(new TransformedBitmap(piece, new ScaleTransform(scale, scale)));
        small.Freeze();
        // Stretching the small bitmap back to the patch size with nearest-neighbour scaling turns
        // each sample into a solid block instead of a smooth blur.
        Image patch = new() { Source = small, Stretch = Stretch.Fill, Width = rectangle.Width, Height = rectangle.Height };
        RenderOptions.SetBitmapScalingMode(patch, BitmapScalingMode.NearestNeighbor);
        Canvas.SetLeft(patch, rectangle.X);
        Canvas.SetTop(patch, rectangle.Y);
        return patch;
    }

    /// <summary>The step recorded when a crop is chosen, so Undo can put the previous area back.</summary>
    private sealed record CropStep(Rect? Previous);

    private void Undo()
    {
        if (undo.Count == 0) { status.Text = "Nothing to undo."; return; }
        // The newest entry is undone first, whether it is a mark or a crop change.
        object last = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        if (last is CropStep step)
        {
            // The crop goes back to whatever it was before the last crop drag, which may be none.
            crop = step.Previous;
            if (crop is { } previous)
            {
                cropFrame.Visibility = Visibility.Visible;
                Position(cropFrame, previous);
                status.Text = $"Crop: {(int)previous.Width} × {(int)previous.Height} px kept.";
            }
            else
            {
                cropFrame.Visibility = Visibility.Collapsed;
                status.Text = "Crop undone. Copy and Save use the whole picture.";
            }
            return;
        }
        // Only marks that are still on the canvas need removing. Removing one is the whole undo
        // for a drawing.
        if (last is UIElement mark) ink.Children.Remove(mark);
    }

    private void ClearAll()
    {
        // Only marks recorded in the undo list are removed, and they are all the committed marks
        // on the canvas.
        foreach (UIElement mark in undo.OfType<UIElement>()) ink.Children.Remove(mark);
        undo.Clear();
        crop = null;
        cropFrame.Visibility = Visibility.Collapsed;
        status.Text = "Cleared. The original screenshot is back.";
    }

    /// <summary>The marked-up image, cropped to the chosen area if there is one.</summary>
    internal BitmapSource Render()
    {
        Rect whole = new(0, 0, source.PixelWidth, source.PixelHeight);
        // The target is created at 96 DPI, so one device-independent unit is one pixel and the
        // output has exactly the source's pixel size.
        RenderTargetBitmap target = new(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        DrawingVisual visual = new();
        using (DrawingContext drawing = visual.RenderOpen())
        {
            drawing.DrawImage(source, whole);
            // The absolute viewbox maps the canvas onto the picture one to one, independent of the
            // on-screen zoom or scroll position.
            drawing.DrawRectangle(new VisualBrush(ink) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = whole }, null, whole);
        }
        target.Render(visual);
        BitmapSource result = target;
        if (crop is { } area)
        {
            int x = (int)area.X, y = (int)area.Y;
            // The crop is clipped to the bitmap's right and bottom edges. Its origin already lies
            // inside them because drag points are clamped.
            Int32Rect rectangle = new(x, y, Math.Min((int)area.Width, source.PixelWidth - x), Math.Min((int)area.Height, source.PixelHeight - y));
            if (rectangle.Width > 0 && rectangle.Height > 0) result = new CroppedBitmap(target, rectangle);
        }
        // A frozen bitmap can no longer be changed, so the clipboard and the encoder get a fixed
        // image.
        result.Freeze();
        return result;
    }

    private void Copy()
    {
        try
        {
            // Clipboard.SetImage throws an ExternalException when another process holds the
            // clipboard. That case becomes a status message rather than an error.
            System.Windows.Clipboard.SetImage(Render());
            status.Text = "Copied. Paste it anywhere with Ctrl+V.";
        }
        catch (ExternalException)
        {
            status.Text = "The clipboard is busy. Try Copy again.";
        }
    }

    private void Save()
    {
        SaveFileDialog dialog = new()
        {
            Title = "Save screenshot",
            Filter = "PNG image (*.png)|*.png",
            DefaultExt = ".png",
            AddExtension = true,
            FileName = suggestedName + ".png",
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };
        // A cancelled or closed dialog saves nothing.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(Render()));
            using FileStream stream = new(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            encoder.Save(stream);
            status.Text = "Saved to " + dialog.FileName;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            status.Text = "Could not save: " + exception.Message;
        }
    }

    /// <summary>The small square with which a mark is switched on or off.</summary>
    private sealed class ToggleButtonLike
    {
        public ToggleButtonLike(Button button) => Button = button;
        internal Button Button { get; }
        internal void Set(bool on)
        {
            // Buttons that are off are dimmed and set in normal weight, so the selected tool and
            // ink stand out.
            Button.Opacity = on ? 1.0 : 0.55;
            Button.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }
}
