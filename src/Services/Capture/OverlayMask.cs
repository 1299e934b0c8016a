using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GI_Subtitles.Services.Capture;

/// <summary>
/// Paints overlay areas black on a captured frame before it is read.
/// </summary>
public static class OverlayMask
{
    /// <summary>
    /// The areas to paint over, in frame-local coordinates: every area clipped to the
    /// capture rectangle.
    /// </summary>
    public static List<Rectangle> Plan(Rectangle capture,
        IReadOnlyList<Rectangle> now, IReadOnlyList<Rectangle> before = null)
    {
        var fills = new List<Rectangle>();
        Add(fills, capture, now);
        Add(fills, capture, before);
        return fills;
    }

    private static void Add(List<Rectangle> fills, Rectangle capture, IReadOnlyList<Rectangle> areas)
    {
        if (areas == null) return;
        for (var i = 0; i < areas.Count; i++)
        {
            var clipped = Rectangle.Intersect(capture, areas[i]);
            // Areas outside the capture intersect to empty and are skipped.
            if (clipped.Width <= 0 || clipped.Height <= 0) continue;
            // Clipped areas move to frame-local coordinates: capture at (100, 200) and area (150,
            // 220, 40, 10) give (50, 20, 40, 10).
            clipped.Offset(-capture.X, -capture.Y);
            // Duplicates are compared after clipping, so distinct areas with the same visible part
            // paint once.
            if (!fills.Contains(clipped)) fills.Add(clipped);
        }
    }

    /// <summary>
    /// Paints the plan over <paramref name="frame"/> in opaque black;
    /// <see cref="CompositingMode.SourceCopy"/> keeps the alpha channel from showing
    /// through. Returns the number of areas painted.
    /// </summary>
    public static int Apply(Bitmap frame, Rectangle capture,
        IReadOnlyList<Rectangle> now, IReadOnlyList<Rectangle> before = null)
    {
        if (frame == null) return 0;
        var fills = Plan(capture, now, before);
        // Skips creating Graphics when nothing overlaps the capture.
        if (fills.Count == 0) return 0;
        using var graphics = Graphics.FromImage(frame);
        graphics.CompositingMode = CompositingMode.SourceCopy;
        foreach (var area in fills)
            graphics.FillRectangle(Brushes.Black, area);
        return fills.Count;
    }
}
