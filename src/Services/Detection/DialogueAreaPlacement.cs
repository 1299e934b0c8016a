using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using GI_Subtitles.Services.Validation;

namespace GI_Subtitles.Services.Detection
{
    /// <summary>
    /// Where the profile's region really lands on the game's client. The game's
    /// picture is 16:9, and a client of another aspect letterboxes or
    /// pillarboxes that picture in the middle of it.
    /// </summary>
    public static class DialogueAreaPlacement
    {
        /// <summary>Below this the profile's arithmetic degenerates rather than failing.</summary>
        public const int MinClientWidth = 640, MinClientHeight = 360;

        /// <summary>
        /// Place checks this first, so Band never gets a zero height from it. 640x360 passes; 639
        /// wide fails.
        /// </summary>
        public static bool IsUsable(Rectangle client) =>
            client.Width >= MinClientWidth && client.Height >= MinClientHeight;

        /// <summary>
        /// The picture's own 16:9 rectangle inside the client area, in the
        /// client's pixels. A client wider than 16:9 has its pillarbox cut off,
        /// a taller one its letterbox; the profile's fractions are fractions of
        /// this rectangle.
        ///
        /// <para>The tests are written with a small tolerance, so a client
        /// within 0.01 of 16:9 is returned unchanged.</para>
        /// </summary>
        public static Rectangle Band(Rectangle client)
        {
            // Example: a 2560x1080 client has ratio 2.37, giving band width 1920 and dx 320. A
            // 1280x1024 client gives height 720 and dy 152.
            double ratio = (double)client.Width / client.Height;
            const double eps = 0.01;
            const double target = 16.0 / 9.0;
            int dx = 0, dy = 0, w = client.Width, h = client.Height;

            if (ratio > target + eps)
            {
                // Truncation can leave the band a pixel short, and halving an odd remainder puts
                // the extra pixel on the far side.
                w = (int)(client.Height * target);
                dx = (client.Width - w) / 2;
            }
            else if (ratio < target - eps)
            {
                h = (int)(client.Width / target);
                dy = (client.Height - h) / 2;
            }
            // The offsets are added to the client's origin, so the band stays in the client's
            // coordinate space.
            return new Rectangle(client.X + dx, client.Y + dy, w, h);
        }

        /// <summary>
        /// Each edge is truncated on its own. Example: x 0.25 and w 0.5 of a 1920-wide band at X
        /// 320 give X 800 and width 960.
        /// </summary>
        private static Rectangle Apply(double x, double y, double w, double h, Rectangle band) =>
            new(band.X + (int)(x * band.Width), band.Y + (int)(y * band.Height),
                (int)(w * band.Width), (int)(h * band.Height));

        /// <summary>The bounds of every monitor.</summary>
        public static Rectangle[] MonitorBounds()
        {
            var screens = System.Windows.Forms.Screen.AllScreens;
            var bounds = new Rectangle[screens.Length];
            for (int i = 0; i < screens.Length; i++)
                bounds[i] = screens[i].Bounds;
            return bounds;
        }

        public static PlacementResult Place(GameRegionProfile profile, Rectangle client, Rectangle desktop, IReadOnlyList<Rectangle>? monitors = null)
        {
            if (profile is null || !IsUsable(client))
                return new PlacementResult(PlacementStatus.Unusable, default, default);

            // The profile's fractions are fractions of the picture, so every
            // box below is taken from the band.
            var band = Band(client);
            var target = Apply(profile.DialogueXPct, profile.DialogueYPct,
                profile.DialogueWPct, profile.DialogueHPct, band);
            // The text rectangle, when the profile has one, comes out of the
            // same band; otherwise it is the block itself.
            var text = profile.DialogueText is { } t
                ? Apply(t.X, t.Y, t.W, t.H, band)
                : target;

            if (!CaptureRegionBounds.TryClamp(target.X, target.Y, target.Width, target.Height,
                                        desktop.Left, desktop.Top, desktop.Width, desktop.Height,
                                        out int cx, out int cy, out int cw, out int ch))
                return new PlacementResult(PlacementStatus.OffScreen, default, text);

            // The text is tested against the clamped box, not the unclamped block.
            var placed = new Rectangle(cx, cy, cw, ch);
            // The text has to lie inside the clamped area and on the monitors.
            if (!placed.Contains(text) || !OnMonitors(text, monitors))
                return new PlacementResult(PlacementStatus.OffScreen, default, text);

            return new PlacementResult(PlacementStatus.Placed, placed, text);
        }

        /// <summary>
        /// Whether the monitors together cover the rectangle wholly. <c>null</c>
        /// or an empty list skips the check.
        /// </summary>
        private static bool OnMonitors(Rectangle r, IReadOnlyList<Rectangle>? monitors)
        {
            if (monitors is null || monitors.Count == 0) return true;
            // Parts of r not yet covered. Each monitor cuts every piece into at most four
            // non-overlapping strips: top and bottom at full width, left and right only across the
            // cut's rows.
            var rest = new List<Rectangle> { r };
            foreach (var m in monitors)
            {
                var next = new List<Rectangle>();
                foreach (var piece in rest)
                {
                    // Rectangles that only touch give a zero-size cut rather than an empty one,
                    // and the strips then rebuild the piece whole.
                    var cut = Rectangle.Intersect(piece, m);
                    if (cut.IsEmpty) { next.Add(piece); continue; }
                    if (cut.Top > piece.Top)
                        next.Add(Rectangle.FromLTRB(piece.Left, piece.Top, piece.Right, cut.Top));
                    if (cut.Bottom < piece.Bottom)
                        next.Add(Rectangle.FromLTRB(piece.Left, cut.Bottom, piece.Right, piece.Bottom));
                    if (cut.Left > piece.Left)
                        next.Add(Rectangle.FromLTRB(piece.Left, cut.Top, cut.Left, cut.Bottom));
                    if (cut.Right < piece.Right)
                        next.Add(Rectangle.FromLTRB(cut.Right, cut.Top, piece.Right, cut.Bottom));
                }
                rest = next;
                if (rest.Count == 0) return true;
            }
            // Anything left over lies in a gap between monitors or beyond them.
            return rest.Count == 0;
        }
    }
}
