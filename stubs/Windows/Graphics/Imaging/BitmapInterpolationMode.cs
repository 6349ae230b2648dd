// Stand-in for Windows.Graphics.Imaging.BitmapInterpolationMode (Windows Runtime): the scaling filter (only Fant is used; System.Drawing's high-quality bicubic stands in for it).
namespace Windows.Graphics.Imaging;

public enum BitmapInterpolationMode
{
    Fant = 3,
}
