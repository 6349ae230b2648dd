using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal static class BitmapSourceInterop
{
    /// <summary>
    /// Copies a GDI+ bitmap into a frozen WPF bitmap, so it can be made on a worker thread and
    /// shown on the UI thread; the caller keeps ownership of the GDI+ bitmap.
    /// </summary>
    public static BitmapSource FromBitmap(Bitmap bitmap)
    {
        var data = bitmap.LockBits(
            new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // 32bpp ARGB is stored as B, G, R, A bytes, which is WPF's Bgra32.
            var source = BitmapSource.Create(
                bitmap.Width,
                bitmap.Height,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                data.Scan0,
                data.Stride * bitmap.Height,
                data.Stride);
            source.Freeze();
            return source;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
