using System;
using System.Collections.Generic;
using System.Windows;

namespace GI_Subtitles.Services.Today;

/// Where the farm card box is placed - a pure function of the working area,
/// the card's size and the boxes it must not cover. Candidate points are
/// tried in order and the first whose card stays off every avoided box wins;
/// if none does, the card goes to the top-right corner.
public static class FarmCardPlacement
{
    public const double Margin = 24;

    /// <summary>
    /// Candidate order sets preference: corner, below top-area boxes, other corner, a quarter down,
    /// above boxes, bottom corner.
    /// </summary>
    public static Point Compute(Rect workArea, Size card, IReadOnlyList<Rect> avoid)
    {
        double x = workArea.Right - card.Width - Margin;
        double left = workArea.Left + Margin;
        double top = workArea.Top + Margin;
        double bottom = workArea.Bottom - card.Height - Margin;

        List<Point> candidates =
        [
            new(x, top),                               // the corner
        ];
        foreach (Rect a in avoid ?? Array.Empty<Rect>())
        {
            // Only boxes starting in the top quarter of the work area offer a spot below them.
            if (!a.IsEmpty && a.Top < workArea.Top + workArea.Height * 0.25)
            {
                candidates.Add(new Point(x, a.Bottom + Margin)); // below a top-of-screen box
            }
        }
        candidates.Add(new Point(left, top));          // the other top corner
        // Max keeps this point from rising above the top margin.
        candidates.Add(new Point(x, Math.Max(top, workArea.Top + workArea.Height * 0.25))); // a quarter down the right edge
        // Above each box.
        foreach (Rect a in avoid ?? Array.Empty<Rect>())
        {
            if (!a.IsEmpty)
            {
                // The point never goes above the work area's top, even when the box sits near it.
                candidates.Add(new Point(x, Math.Max(workArea.Top, a.Top - card.Height - Margin)));
            }
        }
        candidates.Add(new Point(x, bottom));          // the bottom corner

        foreach (Point candidate in candidates)
        {
            // Each candidate is clamped inside the work area before the overlap test, so the
            // card's position stays within the work area.
            Rect box = new(Clamp(candidate.X, workArea.Left, workArea.Right - card.Width),
                           Clamp(candidate.Y, workArea.Top, workArea.Bottom - card.Height),
                           card.Width, card.Height);
            if (!Overlaps(box, avoid))
            {
                return box.TopLeft;
            }
        }
        // The fallback may overlap a window; it is only kept inside the work area.
        return new Point(Clamp(x, workArea.Left, workArea.Right - card.Width),
                         Clamp(top, workArea.Top, workArea.Bottom - card.Height));
    }

    /// True only for a shared area of more than half a point - a card merely
    /// edge-adjacent to a window does not count as over it.
    private static bool Overlaps(Rect box, IReadOnlyList<Rect> avoid)
    {
        foreach (Rect a in avoid ?? Array.Empty<Rect>())
        {
            if (!a.IsEmpty && box.IntersectsWith(a))
            {
                Rect shared = Rect.Intersect(box, a);
                // A shared strip of half a point or less, such as from rounding, is not counted as
                // an overlap.
                if (shared.Width > 0.5 && shared.Height > 0.5) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// When the card is larger than the range, max falls below min and the card is pinned to the
    /// min edge.
    /// </summary>
    private static double Clamp(double v, double min, double max) => max < min ? min : Math.Min(Math.Max(v, min), max);
}
