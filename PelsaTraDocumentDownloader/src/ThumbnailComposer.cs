/*
 * Produces a thumbnail bitmap from encoded page-image bytes. The content image is decoded, scaled
 * down to fit maxLongEdge and drawn onto white. If handwriting bytes are given, that layer is
 * decoded, stretched to the same size and merged via BitmapBlend. BitmapRotation then returns a
 * new rotated bitmap, so the working bitmap can be disposed here; the caller owns the result.
 */
using System;
using System.Drawing;
using System.IO;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// Renders a thumbnail from a page image, optionally blending a handwriting layer over it,
/// scaling it to a maximum long edge and rotating it.
/// </summary>
internal static class ThumbnailComposer
{
    public static Bitmap Compose(byte[] contentBytes, byte[] handwriteBytes, string blendMode, int rotation, int maxLongEdge = 0)
    {
        using var contentStream = new MemoryStream(contentBytes, writable: false);
        using var contentImage = Image.FromStream(contentStream, useEmbeddedColorManagement: true, validateImageData: true);

        // Scaling never enlarges. For example, a 2000x1000 page with maxLongEdge 500 gives scale
        // 0.25 and a 500x250 result, while a value of 0 or less keeps the original size.
        var scale = maxLongEdge > 0 ? Math.Min(1.0, (double)maxLongEdge / Math.Max(contentImage.Width, contentImage.Height)) : 1.0;
        // Math.Max keeps each side at least one pixel even when rounding reaches zero.
        var width = Math.Max(1, (int)Math.Round(contentImage.Width * scale));
        var height = Math.Max(1, (int)Math.Round(contentImage.Height * scale));

        using var composed = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(composed))
        {
            // Clearing to white makes transparent parts of the page show as white instead of black
            // or empty.
            graphics.Clear(Color.White);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.DrawImage(contentImage, new Rectangle(0, 0, composed.Width, composed.Height));
        }

        if (handwriteBytes is { Length: > 0 })
        {
            using var handwriteStream = new MemoryStream(handwriteBytes, writable: false);
            using var handwriteImage = Image.FromStream(handwriteStream, useEmbeddedColorManagement: true, validateImageData: true);
            // The handwriting layer is stretched to exactly the composed size whatever its own
            // aspect ratio. This is required because CompositeInPlace throws when the sizes
            // differ.
            using var handwriteBitmap = new Bitmap(composed.Width, composed.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(handwriteBitmap))
            {
                // A transparent background leaves pixels without ink at alpha 0, so blending skips
                // them.
                graphics.Clear(Color.Transparent);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.DrawImage(handwriteImage, new Rectangle(0, 0, handwriteBitmap.Width, handwriteBitmap.Height));
            }

            BitmapBlend.CompositeInPlace(composed, handwriteBitmap, blendMode);
        }

        return BitmapRotation.Rotate(composed, rotation);
    }
}

internal static class BitmapRotation
{
    public static Bitmap Rotate(Bitmap source, int rotation)
    {
        // Any integer angle is normalized into 0..359; for example, -90 becomes 270 and 450
        // becomes 90.
        var normalized = ((rotation % 360) + 360) % 360;
        if (normalized is not (90 or 180 or 270))
        {
            // Angles that are not a quarter turn, including 0, give an unrotated copy, so the
            // caller always receives a new bitmap.
            return new Bitmap(source);
        }

        var rotated = new Bitmap(source);
        var flipType = normalized switch
        {
            90 => RotateFlipType.Rotate90FlipNone,
            180 => RotateFlipType.Rotate180FlipNone,
            270 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone,
        };
        rotated.RotateFlip(flipType);
        return rotated;
    }
}

internal static class BitmapBlend
{
    public static unsafe void CompositeInPlace(Bitmap destination, Bitmap source, string blendMode)
    {
        if (destination.Width != source.Width || destination.Height != source.Height)
        {
            throw new ArgumentException(LocalizedText.Get("DocumentServerService_4567F6B491"));
        }

        // Any mode other than "multiply" (case-insensitive) falls back to ordinary alpha-over
        // drawing of the layer.
        if (!blendMode.Equals("multiply", StringComparison.OrdinalIgnoreCase))
        {
            using var graphics = Graphics.FromImage(destination);
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.DrawImageUnscaled(source, 0, 0);
            return;
        }

        var rect = new Rectangle(0, 0, destination.Width, destination.Height);
        // Both bitmaps are locked as 32bpp ARGB, which GDI+ stores in B, G, R, A byte order. That
        // makes each pixel 4 bytes, with alpha at offset 3.
        var destinationData = destination.LockBits(
            rect,
            System.Drawing.Imaging.ImageLockMode.ReadWrite,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var sourceData = source.LockBits(
            rect,
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < destination.Height; y++)
            {
                // Row starts come from Stride rather than width*4, because rows can be padded.
                var dst = (byte*)destinationData.Scan0 + y * destinationData.Stride;
                var src = (byte*)sourceData.Scan0 + y * sourceData.Stride;
                for (var x = 0; x < destination.Width; x++)
                {
                    var index = x * 4;
                    var sourceAlpha = src[index + 3] / 255f;
                    // Fully transparent ink pixels leave the destination untouched.
                    if (sourceAlpha <= 0f)
                    {
                        continue;
                    }

                    for (var channel = 0; channel < 3; channel++)
                    {
                        var backdrop = dst[index + channel] / 255f;
                        var ink = src[index + channel] / 255f;
                        var multiplied = backdrop * ink;
                        // Multiply darkens the backdrop by the ink colour, then mixes by ink
                        // alpha. For example, backdrop 1.0, ink 0.2 and alpha 0.5 give 0.5 + 0.1 =
                        // 0.6, which stores 153.
                        var blended = backdrop * (1f - sourceAlpha) + multiplied * sourceAlpha;
                        dst[index + channel] = (byte)Math.Clamp((int)Math.Round(blended * 255f), 0, 255);
                    }

                    // Every pixel that received ink is made fully opaque.
                    dst[index + 3] = 255;
                }
            }
        }
        finally
        {
            // Unlocking in finally releases both bitmaps even if the pixel loop throws.
            destination.UnlockBits(destinationData);
            source.UnlockBits(sourceData);
        }
    }
}
