using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// Renders one viewer page at a pixel width: the page of the content PDF (through Windows.Data.Pdf,
/// as the bridge renders its thumbnails) or the content image on a white sheet, then its
/// handwriting (the vector strokes, or the raster ink when the vector file is missing or invalid)
/// blended as the page says, then the page's rotation.
/// </summary>
internal sealed class ViewerPageRasterizer : IDisposable
{
    /// <summary>
    /// Each content PDF is loaded once and shared by the renders of its pages.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<PdfDocument>> _pdfDocuments = new(StringComparer.OrdinalIgnoreCase);

    public async Task<Bitmap> RenderAsync(
        DownloadedDocument document,
        DocumentPageProperty page,
        int width,
        int displayDpi,
        CancellationToken cancellationToken)
    {
        // The width is that of the page as shown; a page turned by 90 or 270 degrees is drawn
        // unrotated at the shown height first.
        var outputSize = page.OutputSizeMm;
        var outputHeight = Math.Max(1, (int)Math.Round(width * outputSize.Height / outputSize.Width));
        var turned = page.NormalizedRotation is 90 or 270;
        var pageWidth = turned ? outputHeight : Math.Max(1, width);
        var pageHeight = turned ? Math.Max(1, width) : outputHeight;

        byte[]? pdfPagePng = null;
        if (!string.IsNullOrWhiteSpace(page.ContentPath) &&
            Path.GetExtension(page.ContentPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            pdfPagePng = await RenderPdfPageAsync(
                document.ResolvePath(page.ContentPath),
                page.LocationInContent,
                pageWidth,
                pageHeight).ConfigureAwait(false);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return await Task.Run(
            () => Compose(document, page, pdfPagePng, pageWidth, pageHeight, displayDpi),
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<byte[]> RenderPdfPageAsync(string path, int pageIndex, int pageWidth, int pageHeight)
    {
        var pdf = await _pdfDocuments.GetOrAdd(path, LoadPdfAsync).ConfigureAwait(false);
        using var pdfPage = pdf.GetPage(checked((uint)pageIndex));
        using var stream = new InMemoryRandomAccessStream();
        await pdfPage.RenderToStreamAsync(stream, new PdfPageRenderOptions
        {
            DestinationWidth = (uint)pageWidth,
            DestinationHeight = (uint)pageHeight,
        });

        var bytes = new byte[checked((int)stream.Size)];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)bytes.Length);
        reader.ReadBytes(bytes);
        reader.DetachStream();
        return bytes;
    }

    private static async Task<PdfDocument> LoadPdfAsync(string path)
    {
        var file = await StorageFile.GetFileFromPathAsync(path);
        return await PdfDocument.LoadFromFileAsync(file);
    }

    private static Bitmap Compose(
        DownloadedDocument document,
        DocumentPageProperty page,
        byte[]? pdfPagePng,
        int pageWidth,
        int pageHeight,
        int displayDpi)
    {
        using var canvas = new Bitmap(pageWidth, pageHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(canvas))
        {
            graphics.Clear(Color.White);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (pdfPagePng is not null)
            {
                using var rendered = Image.FromStream(new MemoryStream(pdfPagePng));
                graphics.DrawImage(rendered, new Rectangle(0, 0, pageWidth, pageHeight));
            }
            else if (!string.IsNullOrWhiteSpace(page.ContentPath))
            {
                // An image page keeps its aspect ratio and is centred, as in the PDF export.
                using var image = Image.FromFile(document.ResolvePath(page.ContentPath));
                var scale = Math.Min(pageWidth / (double)image.Width, pageHeight / (double)image.Height);
                var drawWidth = image.Width * scale;
                var drawHeight = image.Height * scale;
                graphics.DrawImage(image, (float)((pageWidth - drawWidth) / 2), (float)((pageHeight - drawHeight) / 2), (float)drawWidth, (float)drawHeight);
            }
        }

        using (var ink = DrawHandwrite(document, page, pageWidth, pageHeight, displayDpi))
        {
            if (ink is not null)
                BitmapBlend.CompositeInPlace(canvas, ink, page.HandwriteBlendMode);
        }

        return BitmapRotation.Rotate(canvas, page.NormalizedRotation);
    }

    /// <summary>
    /// Returns the page's ink on a transparent layer of the page's size, or null when it has none.
    /// </summary>
    private static Bitmap? DrawHandwrite(DownloadedDocument document, DocumentPageProperty page, int pageWidth, int pageHeight, int displayDpi)
    {
        var handwrite = string.IsNullOrWhiteSpace(page.HandwritePath)
            ? new HandwriteVectorFileResult(HandwriteVectorFileStatus.MissingOrInvalid, null)
            : HandwriteVectorFile.Load(document.ResolvePath(page.HandwritePath));
        string? rasterPath = null;
        if (handwrite.Status == HandwriteVectorFileStatus.MissingOrInvalid && !string.IsNullOrWhiteSpace(page.HandwriteRasterPath))
        {
            rasterPath = document.ResolvePath(page.HandwriteRasterPath!);
            if (!File.Exists(rasterPath))
                rasterPath = null;
        }

        if (!handwrite.HasVectorStrokes && rasterPath is null)
            return null;

        var layer = new Bitmap(pageWidth, pageHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(layer);
        graphics.Clear(Color.Transparent);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (rasterPath is not null)
        {
            // Raster ink covers the whole page, stretched as in the PDF export.
            using var raster = Image.FromFile(rasterPath);
            graphics.DrawImage(raster, new Rectangle(0, 0, pageWidth, pageHeight));
            return layer;
        }

        var data = handwrite.Data!;
        // The strokes are mapped as the PDF export maps them, on the page in points, then scaled
        // to pixels by the page's width in points.
        var pointScale = pageWidth / Math.Max(1, page.UnrotatedSizeMm.Width / 25.4 * 72.0);
        var widthPt = pageWidth / pointScale;
        var heightPt = pageHeight / pointScale;
        // A stroke is never thinner than one device pixel at the display's DPI.
        var minimumWidth = displayDpi / 96f;
        foreach (var stroke in data.Strokes.Where(static stroke => stroke.Points.Count > 0))
        {
            var points = stroke.Points
                .Select(point => VectorPdfWriter.MapPoint(data, point, widthPt, heightPt))
                .Select(point => new PointF((float)(point.X * pointScale), (float)(point.Y * pointScale)))
                .ToArray();
            var radius = VectorPdfWriter.MapRadius(data, stroke.Radius, widthPt, heightPt) * pointScale;
            using var pen = new Pen(Color.FromArgb(unchecked((int)stroke.Argb)), Math.Max(minimumWidth, (float)(radius * 2)))
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round,
            };
            if (points.Length == 1)
                graphics.DrawLine(pen, points[0], new PointF(points[0].X + 0.01f, points[0].Y));
            else
                graphics.DrawLines(pen, points);
        }

        return layer;
    }

    public void Dispose()
    {
        _pdfDocuments.Clear();
    }
}
