// Stand-in for Windows.Graphics.Imaging.BitmapTransform (Windows Runtime): the size a decoded image is
// scaled to (0: its own size).
namespace Windows.Graphics.Imaging;

public sealed class BitmapTransform
{
    public uint ScaledWidth { get; set; }

    public uint ScaledHeight { get; set; }

    public BitmapInterpolationMode InterpolationMode { get; set; }
}
