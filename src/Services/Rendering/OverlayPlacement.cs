using System;
using System.Collections.Generic;
using System.Drawing;

namespace GI_Subtitles.Services.Rendering;

/// <summary>
/// The overlay's position rules, in one pure place, testable without a window.
///
/// <para><b>Vertical</b> — <c>regionTop + pad + referenceH &lt;= regionTop +
/// regionH/2</c> → the window grows upward (its bottom edge stays at the
/// reference height below the suggest line); otherwise its top edge stays on
/// the suggest line.</para>
///
/// <para><b>Horizontal</b> — the overlay stays centred on the game client when
/// it lies on the chosen monitor, else on the monitor's own centre, shifted by
/// a horizontal pad.</para>
/// </summary>
public static class OverlayPlacement
{
    /// <summary>
    /// regionTop cancels on both sides, so only pad, reference height and half the region height
    /// decide. With height 1000, pad 350 and reference 100, 450 &lt;= 500, so the window grows
    /// upward. A negative height counts as zero.
    /// </summary>
    public static bool GrowsUpward(
        double regionTop, double regionHeight, double pad, double referenceWindowHeight) =>
        regionTop + pad + referenceWindowHeight <= regionTop + Math.Max(0, regionHeight) / 2;

    /// <summary>The window's top edge for a given vertical padding over its
    /// fixed reference height: bottom-anchored when growing upward, else the
    /// top edge on the suggest line.</summary>
    public static double WindowTop(
        double regionTop, double regionHeight, double pad, double referenceWindowHeight, double windowHeight)
    {
        double suggest = regionTop + pad;
        if (!GrowsUpward(regionTop, regionHeight, pad, referenceWindowHeight))
            return suggest;
        // The bottom edge is held at suggest + reference. A 150-high window with pad 350 and
        // reference 100 gets top 300.
        return suggest + referenceWindowHeight - windowHeight;
    }

    /// <summary>
    /// The vertical pad that yields a given realised top edge — the inverse of
    /// <see cref="WindowTop"/>.
    /// </summary>
    public static int PadFor(
        double windowTop, double windowHeight, double regionTop, double regionHeight, double referenceWindowHeight)
    {
        // This assumes upward growth and recovers the pad from the bottom edge. The pad is kept
        // only if it really selects the upward branch. Top 300, height 150, reference 100 and
        // region 0/1000 give up = 350, and WindowTop maps that back to 300.
        double up = windowTop + windowHeight - referenceWindowHeight - regionTop;
        if (GrowsUpward(regionTop, regionHeight, up, referenceWindowHeight))
            return (int)Math.Round(up);
        return (int)Math.Round(windowTop - regionTop);
    }

    /// <summary>
    /// Which monitor the overlay belongs on, or <c>-1</c> when nothing holds the
    /// point: the game client's centre, falling back to the frame's own
    /// top-left when the client isn't known or its centre lies on no monitor.
    /// </summary>
    public static int MonitorFor(
        IReadOnlyList<Rectangle> monitors, Point frameTopLeft, Rectangle? gameClient)
    {
        if (monitors is null)
            return -1;
        if (gameClient is { } c)
        {
            // The centre uses integer division. Rectangle.Contains excludes the right and bottom
            // edges, and the first listed monitor holding the point wins.
            int held = IndexHolding(monitors, new Point(c.X + c.Width / 2, c.Y + c.Height / 2));
            if (held >= 0)
                return held;
        }
        return IndexHolding(monitors, frameTopLeft);
    }

    private static int IndexHolding(IReadOnlyList<Rectangle> monitors, Point p)
    {
        for (int i = 0; i < monitors.Count; i++)
            if (monitors[i].Contains(p))
                return i;
        return -1;
    }

    /// <summary>
    /// The horizontal anchor, in WPF DIPs at the region's scale: the game
    /// client's centre when it lies on this monitor, else the monitor's own
    /// centre.
    /// </summary>
    public static double CentreDip(Rectangle monitor, double scale, Rectangle? gameClient)
    {
        if (gameClient is { } c)
        {
            int centre = c.X + c.Width / 2;
            // This is a half-open range, the same rule Contains applies in MonitorFor.
            if (centre >= monitor.Left && centre < monitor.Right)
                return centre / scale;
        }
        // Left 1920, Width 2560 and scale 1.25 give 1536 + 1024 = 2560 DIPs.
        return monitor.Left / scale + monitor.Width / scale / 2d;
    }

    /// <summary>The window's left edge centred on <paramref name="centre"/>.</summary>
    public static double WindowLeft(double centre, double width, int padHorizontal) =>
        centre - width / 2 + padHorizontal;

    /// <summary>The horizontal pad that yields a realised left edge.</summary>
    public static int HorizontalPadFor(double left, double centre, double width) =>
        (int)Math.Round(left - (centre - width / 2));
}
