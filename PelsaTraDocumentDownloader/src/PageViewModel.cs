using System.Windows.Media;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// One page of the viewer: its current image (a preview first, then the sharp render) and the
/// status shown while there is none.
/// </summary>
internal sealed class PageViewModel : NotifyBase
{
    private ImageSource? _source;
    private string _statusText;

    public PageViewModel(int index, DocumentPageProperty page)
    {
        Index = index;
        // Width over height of the page as shown, after its rotation.
        var size = page.OutputSizeMm;
        AspectRatio = size.Width / size.Height;
        _statusText = LocalizedText.Format("DocumentViewerView_E19078E7EA", index + 1);
    }

    public int Index { get; }

    public double AspectRatio { get; }

    public ImageSource? Source
    {
        get => _source;
        set => Set(ref _source, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => Set(ref _statusText, value);
    }

    /// <summary>True once the sharp render replaced the preview.</summary>
    public bool HasFinal { get; set; }

    public int RenderedPixelWidth { get; set; }
}
