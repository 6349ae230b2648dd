// Stand-in for Windows.Graphics.Imaging.BitmapDecoder (Windows Runtime): decodes an image (PNG, ...)
// with System.Drawing and hands out its pixels, scaled as asked, as premultiplied BGRA bytes.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public sealed class BitmapDecoder
{
    private readonly Bitmap _bitmap;

    private BitmapDecoder(Bitmap bitmap)
    {
        _bitmap = bitmap;
    }

    public uint PixelWidth => (uint)_bitmap.Width;

    public uint PixelHeight => (uint)_bitmap.Height;

    /// <summary>Reads the stream from its current position to the end.</summary>
    public static async Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
    {
        var copy = new MemoryStream();
        await stream.AsStreamForRead().CopyToAsync(copy);
        copy.Position = 0;
        // System.Drawing keeps reading from the stream while the bitmap lives, so it stays open.
        return new BitmapDecoder(new Bitmap(copy));
    }

    public Task<PixelDataProvider> GetPixelDataAsync(
        BitmapPixelFormat pixelFormat,
        BitmapAlphaMode alphaMode,
        BitmapTransform transform,
        ExifOrientationMode exifOrientationMode,
        ColorManagementMode colorManagementMode)
        => Task.Run(() =>
        {
            int width = transform.ScaledWidth > 0 ? (int)transform.ScaledWidth : _bitmap.Width;
            int height = transform.ScaledHeight > 0 ? (int)transform.ScaledHeight : _bitmap.Height;
            using var scaled = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using (var graphics = global::System.Drawing.Graphics.FromImage(scaled))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(_bitmap, new Rectangle(0, 0, width, height));
            }

            // 32bppPArgb lies in memory as B, G, R, A bytes: Bgra8, premultiplied.
            byte[] pixels = new byte[width * height * 4];
            BitmapData data = scaled.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                for (int row = 0; row < height; row++)
                {
                    global::System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * width * 4, width * 4);
                }
            }
            finally
            {
                scaled.UnlockBits(data);
            }

            return new PixelDataProvider(pixels);
        });
}
