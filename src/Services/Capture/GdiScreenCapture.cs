using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GI_Subtitles.Services.Capture;

/// <summary>
/// Reads the screen through GDI. Every read copies the pixels from the desktop anew, so it holds no
/// frame of its own and the in-game helper asks it sparingly.
/// </summary>
public sealed class GdiScreenCapture : IScreenCapture, IDisposable
{
    private const int SrcCopy = 0x00CC0020;

    /// <summary>The screen's device context, kept for the capture's life so each read only copies.</summary>
    private IntPtr _screen = GetDC(IntPtr.Zero);

    public bool HoldsFrame => false;

    /// <summary>The screen's pixels under the region, or null when GDI could not copy them.</summary>
    public Bitmap? CaptureRegion(int x, int y, int width, int height)
    {
        var shot = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(shot))
        {
            IntPtr target = graphics.GetHdc();
            try
            {
                if (BitBlt(target, 0, 0, width, height, _screen, x, y, SrcCopy)) return shot;
            }
            finally
            {
                graphics.ReleaseHdc(target);
            }
        }
        shot.Dispose();
        return null;
    }

    /// <summary>
    /// Copies each region fresh from the screen, back to back as BGRA rows. A region not wholly on the
    /// desktop is outside the output.
    /// </summary>
    public FrameCopy TryCopyFromLastFrame(ReadOnlySpan<Rectangle> regions, byte[] destination)
    {
        var desktop = System.Windows.Forms.SystemInformation.VirtualScreen;
        foreach (var region in regions)
            if (!desktop.Contains(region)) return FrameCopy.OutsideOutput;

        int offset = 0;
        foreach (var region in regions)
        {
            using var shot = CaptureRegion(region.X, region.Y, region.Width, region.Height);
            if (shot == null) return FrameCopy.Failed;
            var data = shot.LockBits(new Rectangle(0, 0, region.Width, region.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int rowBytes = region.Width * FrameRegions.BytesPerPixel;
                for (int row = 0; row < region.Height; row++, offset += rowBytes)
                    Marshal.Copy(data.Scan0 + row * data.Stride, destination, offset, rowBytes);
            }
            finally
            {
                shot.UnlockBits(data);
            }
        }
        return FrameCopy.Copied;
    }

    public void Dispose()
    {
        if (_screen == IntPtr.Zero) return;
        ReleaseDC(IntPtr.Zero, _screen);
        _screen = IntPtr.Zero;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr target, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int operation);
}
