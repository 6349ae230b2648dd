// Stand-in for Windows.Graphics.Imaging.BitmapEncoder (Windows Runtime): encodes premultiplied BGRA
// pixels as PNG with System.Drawing.
using System.Drawing;
using System.Drawing.Imaging;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public sealed class BitmapEncoder
{
    private readonly IRandomAccessStream _stream;
    private Bitmap? _bitmap;

    private BitmapEncoder(IRandomAccessStream stream)
    {
        _stream = stream;
    }

    public static Guid PngEncoderId { get; } = new("27949969-876a-41d7-9447-568f6a35a4dc");

    public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream)
        => encoderId == PngEncoderId
            ? Task.FromResult(new BitmapEncoder(stream))
            : throw new NotSupportedException("Only the PNG encoder is available.");

    /// <summary>
    /// Unlike the Windows Runtime encoder, which honours pixelFormat and alphaMode, this stub
    /// ignores both and always reads the bytes as premultiplied BGRA.
    /// </summary>
    public void SetPixelData(
        BitmapPixelFormat pixelFormat,
        BitmapAlphaMode alphaMode,
        uint width,
        uint height,
        double dpiX,
        double dpiY,
        byte[] pixels)
    {
        var bitmap = new Bitmap((int)width, (int)height, PixelFormat.Format32bppPArgb);
        bitmap.SetResolution((float)dpiX, (float)dpiY);
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, (int)width, (int)height), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (int row = 0; row < height; row++)
            {
                global::System.Runtime.InteropServices.Marshal.Copy(pixels, row * (int)width * 4, data.Scan0 + row * data.Stride, (int)width * 4);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        _bitmap?.Dispose();
        _bitmap = bitmap;
    }

    /// <summary>Writes the PNG into the stream at its current position.</summary>
    public Task FlushAsync()
        => Task.Run(() =>
        {
            _bitmap!.Save(_stream.AsStreamForWrite(), ImageFormat.Png);
            _bitmap.Dispose();
            _bitmap = null;
        });
}
