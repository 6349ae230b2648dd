// Stand-in for Windows.Graphics.Imaging.ExifOrientationMode (Windows Runtime): whether EXIF orientation is applied (only IgnoreExifOrientation is used).
namespace Windows.Graphics.Imaging;

public enum ExifOrientationMode
{
    IgnoreExifOrientation = 0,
}
