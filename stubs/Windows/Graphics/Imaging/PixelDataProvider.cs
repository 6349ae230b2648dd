// Stand-in for Windows.Graphics.Imaging.PixelDataProvider (Windows Runtime): decoded pixels.
namespace Windows.Graphics.Imaging;

public sealed class PixelDataProvider
{
    private readonly byte[] _pixels;

    internal PixelDataProvider(byte[] pixels)
    {
        _pixels = pixels;
    }

    public byte[] DetachPixelData() => _pixels;
}
