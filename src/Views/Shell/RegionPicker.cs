/*
 * Lets the user drag out a screen region and returns it as an "x,y,w,h" pixel string clamped to
 * the virtual desktop, or null when the selection is cancelled or unusable.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using GI_Subtitles.Services.Validation;

namespace GI_Subtitles.Views.Shell;

public static class RegionPicker
{
    public static string? Pick(Func<Rect, bool>? overlapPredicate = null)
    {
        var area = Screenshot.Screenshot.GetRegion(overlapPredicate);
        // An empty, infinite, NaN or sub-pixel rectangle counts as no selection.
        if (area.IsEmpty || double.IsInfinity(area.Width) || double.IsNaN(area.Width) || area.Width < 1 || area.Height < 1) return null;

        var vs = SystemInformation.VirtualScreen;
        // Values are rounded to whole pixels first; when TryClamp rejects them the result is null.
        return CaptureRegionBounds.TryClamp(
            (int)Math.Round(area.X),
            (int)Math.Round(area.Y),
            (int)Math.Round(area.Width),
            (int)Math.Round(area.Height),
            vs.Left,
            vs.Top,
            vs.Width,
            vs.Height,
            out var x,
            out var y,
            out var w,
            out var h)
            ? $"{x},{y},{w},{h}"
            : null;
    }
}
