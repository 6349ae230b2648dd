/*
 * The page is as wide as the space offered, and AspectRatio sets its height. It paints a white
 * sheet, then either stretches Source over the whole sheet or centres StatusText in gray. Changing
 * AspectRatio re-measures the page; changing Source or the text only repaints it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// Draws one viewer page at the available width and the page's aspect ratio: a white sheet with the
/// page image stretched over it, or the status text while there is no image.
/// </summary>
internal sealed class PageSurfaceControl : FrameworkElement
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source),
        typeof(ImageSource),
        typeof(PageSurfaceControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The default 1/√2, about 0.707, is the width over height of a portrait ISO A-series sheet.
    /// </summary>
    public static readonly DependencyProperty AspectRatioProperty = DependencyProperty.Register(
        nameof(AspectRatio),
        typeof(double),
        typeof(PageSurfaceControl),
        new FrameworkPropertyMetadata(1 / Math.Sqrt(2), FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register(
        nameof(StatusText),
        typeof(string),
        typeof(PageSurfaceControl),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public double AspectRatio
    {
        get => (double)GetValue(AspectRatioProperty);
        set => SetValue(AspectRatioProperty, value);
    }

    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Same rule as the viewer's layout: ratio floored at 0.05 and height at 80.
        var width = double.IsInfinity(availableSize.Width) ? 900 : availableSize.Width;
        // Width 600 at ratio 0.707 gives height about 849; ratio 0 is floored to 0.05, giving
        // 12000; ratio 20 gives 30, raised to 80. Unbounded width uses 900.
        return new Size(width, Math.Max(80, width / Math.Max(0.05, AspectRatio)));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var bounds = new Rect(RenderSize);
        drawingContext.DrawRectangle(Brushes.White, null, bounds);
        if (Source is { } source)
        {
            // The image is stretched to the sheet's bounds whatever its own ratio.
            drawingContext.DrawImage(source, bounds);
            return;
        }

        // Laid out at the control's DPI so the text stays sharp on scaled displays.
        var text = new FormattedText(
            StatusText ?? "",
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            13,
            Brushes.Gray,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawingContext.DrawText(text, new Point((bounds.Width - text.Width) / 2, (bounds.Height - text.Height) / 2));
    }
}
