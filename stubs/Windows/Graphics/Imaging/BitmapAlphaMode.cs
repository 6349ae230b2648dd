// Stand-in for Windows.Graphics.Imaging.BitmapAlphaMode (Windows Runtime): how alpha is stored (only Premultiplied is used).
namespace Windows.Graphics.Imaging;

public enum BitmapAlphaMode
{
    Premultiplied = 0,
}
