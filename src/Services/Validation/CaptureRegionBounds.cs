using System;

namespace GI_Subtitles.Services.Validation;

/// <summary>
/// Pure helpers for region clamping: geometry only. Window handles, monitor queries and
/// message boxes sit in the callers, so the rules are unit-testable.
/// </summary>
public static class CaptureRegionBounds
{
    /// <summary>The smallest width and height a region may have after clamping.</summary>
    public const int MinDimension = 8;

    /// <summary>
    /// Clamps the rect (x, y, width, height) to the desktop (desktopLeft, desktopTop,
    /// desktopWidth, desktopHeight - the virtual screen). Returns false when either input
    /// dimension is <= 0 (the "nothing selected" sentinel), the desktop is empty, or the
    /// overlap would fall under the 8px minimum -- the caller then keeps the region unset.
    /// </summary>
    public static bool TryClamp(
        int x, int y, int width, int height,
        int desktopLeft, int desktopTop, int desktopWidth, int desktopHeight,
        out int clampedX, out int clampedY, out int clampedWidth, out int clampedHeight)
    {
        // On false, the outputs echo the input unchanged.
        clampedX = x;
        clampedY = y;
        clampedWidth = width;
        clampedHeight = height;
        // Input sentinel: nothing selected.
        if (width <= 0 || height <= 0)
            return false;
        // Degenerate desktop (no enumerable monitors).
        if (desktopWidth <= 0 || desktopHeight <= 0)
            return false;
        // The desktop origin can be negative when a monitor sits left of or above the primary one.
        var maxX = desktopLeft + desktopWidth;
        var maxY = desktopTop + desktopHeight;
        // Intersection of the rect with the desktop; the far edges are computed in long so
        // large coordinates cannot overflow.
        long left = Math.Max(x, desktopLeft);
        long top = Math.Max(y, desktopTop);
        long right = Math.Min((long)x + width, maxX);
        long bottom = Math.Min((long)y + height, maxY);
        // Example: x=-100, y=50, 300x200 on a 0,0,1920x1080 desktop gives left 0 and right 200, so
        // the result is (0, 50, 200, 200).
        if (right - left < MinDimension)
            return false;
        if (bottom - top < MinDimension)
            return false;
        // The casts fit because both edges lie within the desktop here.
        clampedX = (int)left;
        clampedY = (int)top;
        clampedWidth = (int)(right - left);
        clampedHeight = (int)(bottom - top);
        return true;
    }

    /// <summary>Whether <see cref="TryClamp"/> had to move or resize the input.</summary>
    public static bool WasClamped(int x, int y, int width, int height,
        int clampedX, int clampedY, int clampedWidth, int clampedHeight) =>
        x != clampedX || y != clampedY || width != clampedWidth || height != clampedHeight;
}
