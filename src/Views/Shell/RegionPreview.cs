using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Rendering;
using Screenshot;

namespace GI_Subtitles.Views.Shell;

/// <summary>
/// Drawmode guidance: captures the game monitor with the window excluded from capture —
/// so Kaption's own tray toast or Settings window is never the picture — and composites
/// the rectangle onto it. The owner is excluded from capture for the length of one capture.
/// </summary>
public static class RegionPreview
{
    private const uint WDA_NONE = 0x00000000;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

    public sealed class Shot
    {
        /// <summary>The game monitor, owner window excluded; null when the shot could not be taken.</summary>
        public ImageSource? Image { get; init; }
        public int MonitorNumber { get; init; }
        public int MonitorWidth { get; init; }
        public int MonitorHeight { get; init; }
    }

    /// <summary>Resolves the game monitor for a region — the part of the live card that needs no capture.</summary>
    public static Shot? Monitor(string region)
    {
        // Unparsable text and a zero or negative size both give null, so callers handle them the
        // same way.
        if (!CaptureRegionValidator.TryParse(region, out var left, out var top, out var width, out var height)
            || width <= 0 || height <= 0) return null;

        // The monitor is picked from the region's centre. For example, left 100 and width 400 give
        // x 300. A region spanning two monitors belongs to the one holding its centre.
        var screen = System.Windows.Forms.Screen.FromPoint(
            new System.Drawing.Point(left + width / 2, top + height / 2));
        // The digits of the device name give the monitor number. A name without digits counts as
        // monitor 1.
        var digits = new string((screen.DeviceName ?? "").Where(char.IsDigit).ToArray());
        return new Shot
        {
            MonitorNumber = int.TryParse(digits, out var n) ? n : 1,
            MonitorWidth = screen.Bounds.Width,
            MonitorHeight = screen.Bounds.Height,
        };
    }

    /// <summary>
    /// Captures the preview area around the region on its monitor and composites the
    /// rectangle onto it; falls back to the monitor-only shot when the capture fails.
    /// </summary>
    public static async Task<Shot?> CaptureAsync(Window? owner, string region, Brush accent)
    {
        if (Monitor(region) is not { } shot) return null;

        // Monitor has already parsed this region successfully, so the result is not checked again.
        CaptureRegionValidator.TryParse(region, out var left, out var top, out var width, out var height);
        var screen = System.Windows.Forms.Screen.FromPoint(
            new System.Drawing.Point(left + width / 2, top + height / 2));
        var previewArea = SettingsWindow.PreviewArea(
            new System.Drawing.Rectangle(left, top, width, height), screen.Bounds);
        // An empty preview area returns the monitor-only shot, whose Image is null.
        if (previewArea.Width <= 0 || previewArea.Height <= 0) return shot;

        var hwnd = owner is not null ? new System.Windows.Interop.WindowInteropHelper(owner).Handle : IntPtr.Zero;
        try
        {
            // Affinity is changed only when the owner has a handle. An owner with no handle yet is
            // captured as is.
            if (hwnd != IntPtr.Zero)
                SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
            // The short wait gives the affinity change time to reach the screen before capture.
            // Resuming on the captured context keeps the rest of the method on the thread that
            // owns the window.
            await Task.Delay(80).ConfigureAwait(true);

            if (Screenshot.Screenshot.CaptureRegion(new Rect(previewArea.X, previewArea.Y, previewArea.Width, previewArea.Height)) is not { } bitmap)
                return shot;

            // The rectangle is passed relative to the captured area's origin, not to the screen.
            return new Shot
            {
                Image = SettingsWindow.ComposeRegionPreview(
                    bitmap, new Rect(left - previewArea.X, top - previewArea.Y, width, height), accent ?? Brushes.White),
                MonitorNumber = shot.MonitorNumber,
                MonitorWidth = shot.MonitorWidth,
                MonitorHeight = shot.MonitorHeight,
            };
        }
        catch (Exception exception)
        {
            // A failed capture is logged at info level and falls back to the monitor-only shot.
            Log.Info($"Region preview skipped: {exception.Message}");
            return shot;
        }
        finally
        {
            // The affinity is always reset, including after an early return or an exception, so
            // the owner does not stay excluded from capture.
            if (hwnd != IntPtr.Zero)
                SetWindowDisplayAffinity(hwnd, WDA_NONE);
        }
    }
}
