// Stand-in for Windows.Data.Pdf.PdfPage (Windows Runtime): one page of a PdfDocument, rendered to PNG
// by Debian's pdftoppm.
using System.Globalization;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

public sealed class PdfPage : IDisposable
{
    private readonly PdfDocument _document;
    private readonly uint _index;
    private readonly int _rotation;

    internal PdfPage(PdfDocument document, uint index, double widthPoints, double heightPoints, int rotation)
    {
        _document = document;
        _rotation = ((rotation % 360) + 360) % 360;
        _index = index;
        // As on Windows: the crop box as displayed (after /Rotate), in DIPs (1/96 inch).
        bool turned = _rotation is 90 or 270;
        Size = new Size(
            (turned ? heightPoints : widthPoints) * 96d / 72d,
            (turned ? widthPoints : heightPoints) * 96d / 72d);
    }

    public Size Size { get; }

    /// <summary>
    /// Writes the page as PNG into the stream, at DestinationWidth x DestinationHeight pixels when
    /// given (else at 96 DPI).
    /// </summary>
    public async Task RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
    {
        string page = (_index + 1).ToString(CultureInfo.InvariantCulture);
        // pdftoppm scales the page before turning it by /Rotate, so a turned page takes the
        // displayed width and height the other way round.
        bool turned = _rotation is 90 or 270;
        uint width = turned ? options.DestinationHeight : options.DestinationWidth;
        uint height = turned ? options.DestinationWidth : options.DestinationHeight;
        string scale = width > 0 && height > 0
            ? $"-scale-to-x {width} -scale-to-y {height}"
            : "-r 96";
        byte[] png = await Task.Run(() => _document.RunPoppler("pdftoppm", $"-f {page} -l {page} -png -singlefile {scale} {{0}}"));
        await outputStream.AsStreamForWrite().WriteAsync(png, 0, png.Length);
    }

    public void Dispose()
    {
    }
}
