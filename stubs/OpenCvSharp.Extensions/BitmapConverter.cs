// Stands in for OpenCvSharp.Extensions.BitmapConverter (package OpenCvSharp4.Extensions, which is not
// served here): only ToMat, the call the program makes.
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions;

/// <summary>Turns GDI+ bitmaps into OpenCV images.</summary>
public static class BitmapConverter
{
    /// <summary>A BGR copy of the bitmap, whatever its pixel format; alpha is dropped, as OpenCV's readers expect colour frames.</summary>
    public static Mat ToMat(this Bitmap src)
    {
        var data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            // The locked rows are padded to four bytes, so the copy goes through a Mat with that stride.
            using var locked = Mat.FromPixelData(src.Height, src.Width, MatType.CV_8UC3, data.Scan0, data.Stride);
            return locked.Clone();
        }
        finally
        {
            src.UnlockBits(data);
        }
    }
}
