// Stand-in for Windows.Graphics.Imaging.BitmapPixelFormat (Windows Runtime): the pixel formats (only Bgra8, blue-green-red-alpha bytes, is used).
namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat
{
    Bgra8 = 87,
}
