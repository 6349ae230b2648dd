/*
 * Renders every page of a PDF into a PNG thumbnail whose long edge is at most 400 pixels, and
 * returns the page count plus each page's thumbnail path and physical size. GenerateAsync loads
 * the file through the Windows PDF API and walks the pages in order. For each page,
 * RenderPageThumbnailAsync renders at a scale aimed at the pixel limit, then
 * SavePngWithExactLongEdgeLimitAsync decodes that render, shrinks it if it is still oversized,
 * re-encodes it as PNG and writes it to disk. The optional progress callback gets (pages done,
 * total) once before the first page and again after each page.
 */
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PelsaTra.VirtualPrinter;

internal sealed class PdfThumbnailResult
{
    public int PageCount { get; init; }
    public List<PdfThumbnailPageInfo> Pages { get; init; } = new();
}

internal sealed class PdfThumbnailPageInfo
{
    public int PageIndex { get; init; }
    public string ThumbnailPath { get; init; } = string.Empty;
    public double WidthMillimeters { get; init; }
    public double HeightMillimeters { get; init; }
    /// <summary>
    /// Shows one decimal per side, so an A4 page of about 793.7x1122.5 DIP gives "210.0x297.0mm".
    /// </summary>
    public string SizeText => $"{WidthMillimeters:0.0}x{HeightMillimeters:0.0}mm";
}

internal static class PdfThumbnailGenerator
{
    private const uint ThumbnailLongEdgePixels = 400;

    public static async Task<PdfThumbnailResult> GenerateAsync(
        string pdfPath,
        string thumbnailDirectory,
        Action<int, int>? progress = null)
    {
        Directory.CreateDirectory(thumbnailDirectory);
        var file = await StorageFile.GetFileFromPathAsync(pdfPath);
        var document = await PdfDocument.LoadFromFileAsync(file);

        // The checked cast throws OverflowException instead of wrapping if the page count does not
        // fit in an int.
        var pageCount = checked((int)document.PageCount);
        var result = new PdfThumbnailResult { PageCount = pageCount };
        // Because this first call comes before the loop, a document with zero pages still gets
        // exactly one report of (0, 0).
        progress?.Invoke(0, pageCount);

        for (uint pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
        {
            using (var page = document.GetPage(pageIndex))
            {
                // Names are the zero-based page index, so a file left from an earlier run with the
                // same index is overwritten.
                var thumbnailPath = Path.Combine(thumbnailDirectory, $"{pageIndex}.png");
                await RenderPageThumbnailAsync(page, thumbnailPath);
                result.Pages.Add(new PdfThumbnailPageInfo
                {
                    PageIndex = checked((int)pageIndex),
                    ThumbnailPath = thumbnailPath,
                    WidthMillimeters = DipToMillimeters(page.Size.Width),
                    HeightMillimeters = DipToMillimeters(page.Size.Height)
                });
                progress?.Invoke(checked((int)pageIndex + 1), pageCount);
            }
        }

        return result;
    }

    private static async Task RenderPageThumbnailAsync(PdfPage page, string destinationPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        using var renderedStream = new InMemoryRandomAccessStream();

        // A zero or negative page size falls back to 1 by √2, a portrait ratio, so the scale below
        // never divides by zero.
        var pageWidth = page.Size.Width > 0 ? page.Size.Width : 1;
        var pageHeight = page.Size.Height > 0 ? page.Size.Height : 1.41421356237;
        // For example, a 793.7x1122.5 DIP page gives a scale of 400/1122.5 ≈ 0.356, which asks for
        // a 283x400 render.
        var renderScale = ThumbnailLongEdgePixels / Math.Max(pageWidth, pageHeight);
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = Math.Max(1, (uint)Math.Round(pageWidth * renderScale)),
            DestinationHeight = Math.Max(1, (uint)Math.Round(pageHeight * renderScale))
        };

        await page.RenderToStreamAsync(renderedStream, options);
        await SavePngWithExactLongEdgeLimitAsync(renderedStream, destinationPath);
    }

    private static async Task SavePngWithExactLongEdgeLimitAsync(
        IRandomAccessStream renderedStream,
        string destinationPath)
    {
        // The render leaves the stream positioned at its end, so it must be rewound before the
        // decoder reads it.
        renderedStream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(renderedStream);
        var sourceWidth = Math.Max(1U, decoder.PixelWidth);
        var sourceHeight = Math.Max(1U, decoder.PixelHeight);
        var sourceLongEdge = Math.Max(sourceWidth, sourceHeight);
        // Images are only shrunk, never enlarged; a 402x568 render gives a scale of 400/568 and
        // comes out as 283x400.
        var scale = sourceLongEdge <= ThumbnailLongEdgePixels
            ? 1.0
            : ThumbnailLongEdgePixels / (double)sourceLongEdge;
        var width = Math.Max(1U, (uint)Math.Round(sourceWidth * scale));
        var height = Math.Max(1U, (uint)Math.Round(sourceHeight * scale));

        var pixelData = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            new BitmapTransform
            {
                ScaledWidth = width,
                ScaledHeight = height,
                InterpolationMode = BitmapInterpolationMode.Fant
            },
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        var pixels = pixelData.DetachPixelData();

        using var encodedStream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, encodedStream);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            width,
            height,
            96,
            96,
            pixels);
        await encoder.FlushAsync();

        encodedStream.Seek(0);
        var bytes = await ReadAllBytesAsync(encodedStream);
        await File.WriteAllBytesAsync(destinationPath, bytes);
    }

    private static async Task<byte[]> ReadAllBytesAsync(IRandomAccessStream stream)
    {
        // DataReader.LoadAsync takes a uint and the buffer is an int-indexed array, so larger
        // streams are rejected here.
        if (stream.Size > int.MaxValue)
            throw new InvalidOperationException("Rendered thumbnail is unexpectedly large.");

        var length = checked((int)stream.Size);
        var bytes = new byte[length];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)length);
        reader.ReadBytes(bytes);
        reader.DetachStream();
        return bytes;
    }

    /// <summary>
    /// There are 96 DIP and 25.4 mm per inch, so 96 DIP becomes 25.4 mm.
    /// </summary>
    private static double DipToMillimeters(double dip) => dip / 96d * 25.4d;
}
