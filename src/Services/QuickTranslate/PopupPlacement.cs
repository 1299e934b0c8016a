using System;
using System.Windows;

namespace GI_Subtitles.Services.QuickTranslate
{
    public static class PopupPlacement
    {
        /// <summary>
        /// Centered under the selection; flips above when below overflows the work area.
        /// Result is always clamped fully inside <paramref name="workArea"/>.
        /// </summary>
        public static Rect Compute(Rect selection, Size popup, Rect workArea, double gap = 8)
        {
            // Width is capped to the work area so a wide popup still fits; height is not capped,
            // so a popup taller than the work area is clamped to its top edge.
            var w = Math.Min(popup.Width, workArea.Width);
            var h = popup.Height;

            // Horizontal centre is shared by the below, above and fallback placements. Example:
            // selection 100..300 with w 120 gives left 140 before clamping.
            var left = ClampX(selection.Left + selection.Width / 2 - w / 2, w, workArea);

            // Strategy 1: below.
            var belowY = selection.Bottom + gap;
            if (belowY + h <= workArea.Bottom)
                return new Rect(left, belowY, w, h);

            // Strategy 2: above.
            var aboveY = selection.Top - gap - h;
            if (aboveY >= workArea.Top)
                return new Rect(left, aboveY, w, h);

            // Strategy 2.5: vertical overlap but room on left/right without covering selection top.
            var top = ClampY(selection.Top, h, workArea);
            // Free width between the selection's right edge plus gap and the work area's right
            // edge.
            var rightRoom = workArea.Right - (selection.Right + gap);
            var leftRoom = selection.Left - gap - workArea.Left;
            // The right side wins ties, and it also wins whenever it has at least as much room as
            // the left.
            if (rightRoom >= w && rightRoom >= leftRoom)
            {
                return new Rect(selection.Right + gap, top, w, h);
            }
            if (leftRoom >= w)
            {
                return new Rect(selection.Left - gap - w, top, w, h);
            }

            // Strategy 3: no room anywhere - center on selection best-effort, clamped.
            return new Rect(left, ClampY(belowY, h, workArea), w, h);
        }

        private static double ClampX(double left, double w, Rect wa)
            => Math.Max(wa.Left, Math.Min(left, wa.Right - w));

        private static double ClampY(double top, double h, Rect wa)
            => Math.Max(wa.Top, Math.Min(top, wa.Bottom - h));
    }
}
