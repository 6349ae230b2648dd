// Stand-in for Windows.Data.Pdf.PdfPageRenderOptions (Windows Runtime): the pixel size a page is
// rendered at (0: the page's own size at 96 DPI).
namespace Windows.Data.Pdf;

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }

    public uint DestinationHeight { get; set; }
}
