using System;
using System.Drawing;

namespace GI_Subtitles.Services.Capture;

/// <summary>
/// The byte sizes of regions copied out of a captured frame.
/// </summary>
public static class FrameRegions
{
    /// <summary>Four bytes per pixel.</summary>
    public const int BytesPerPixel = 4;

    /// <summary>The bytes a copy of this region holds.</summary>
    public static int BytesFor(Rectangle region) => checked(region.Width * region.Height * BytesPerPixel);

    /// <summary>The bytes a copy of these regions holds as one contiguous run.</summary>
    public static int BytesFor(ReadOnlySpan<Rectangle> regions)
    {
        var total = 0;
        foreach (var region in regions)
        {
            // Empty rectangles throw here, though the single-region overload accepts them.
            if (region.Width <= 0 || region.Height <= 0)
                throw new ArgumentException("A rectangle to copy must not be empty.", nameof(regions));
            // A 100 by 50 region adds 20000 bytes; a total past int.MaxValue throws
            // OverflowException instead of wrapping.
            total = checked(total + BytesFor(region));
        }
        return total;
    }
}
