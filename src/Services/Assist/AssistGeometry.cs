using System;
using System.Drawing;
using System.Globalization;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Assist
{
    /// <summary>
    /// What a game's declared display is worth in placing and checking boxes, kept apart from the readers so no game's numbers are written into this class.
    /// </summary>
    /// <remarks>
    /// <para>A game declares only the coordinates of the page it designed (its <c>canvas</c>, its <c>box</c>es and its <c>check.aspects</c>); this class maps those onto the capture's client area.</para>
    /// </remarks>
    public static class AssistGeometry
    {
        /// <summary>How far, as a fraction, the capture's width-to-height ratio may be from a checked aspect and still count as that aspect.</summary>
        public const double AspectTolerance = 0.03;

        /// <summary>How many client pixels one canvas unit is, by the canvas's scale mode, or 0 where it cannot be told.</summary>
        public static double Scale(GameAssistCanvas? canvas, Size client)
        {
            // A missing canvas or an empty client area returns 0 rather than dividing by zero.
            if (canvas is not { Width: > 0, Height: > 0 } || client.Width <= 0 || client.Height <= 0) return 0;
            // Example: a 1920x1080 client on a 1280x720 canvas gives 1.5 on both axes.
            var x = client.Width / (double)canvas.Width;
            var y = client.Height / (double)canvas.Height;
            // An unknown scale mode returns 0, which callers treat as a box that cannot be placed.
            return canvas.Scale switch
            {
                "min" => Math.Min(x, y),
                "height" => y,
                "width" => x,
                _ => 0,
            };
        }

        /// <summary>
        /// The point of a named edge, corner or centre of an area of the given size; false for a name it does not know.
        /// </summary>
        public static bool TryEdgePoint(string? edge, double width, double height, out double x, out double y)
        {
            x = y = 0;
            switch (edge)
            {
                case "topLeft": return true;
                case "top": x = width / 2; return true;
                case "topRight": x = width; return true;
                case "left": y = height / 2; return true;
                case "center": x = width / 2; y = height / 2; return true;
                case "right": x = width; y = height / 2; return true;
                case "bottomLeft": y = height; return true;
                case "bottom": x = width / 2; y = height; return true;
                case "bottomRight": x = width; y = height; return true;
                default: return false;
            }
        }

        /// <summary>Whether a declared box lies wholly inside its canvas.</summary>
        public static bool FitsCanvas(GameAssistBox? box, GameAssistCanvas? canvas)
        {
            if (box is not { W: > 0, H: > 0 } || canvas == null) return false;
            // Offsets are measured from the named anchor of the canvas, so an unknown anchor fails
            // the box.
            if (!TryEdgePoint(box.Edge, canvas.Width, canvas.Height, out var x, out var y)) return false;
            var left = x + box.X;
            var top = y + box.Y;
            return left >= 0 && top >= 0 && left + box.W <= canvas.Width && top + box.H <= canvas.Height;
        }

        /// <summary>
        /// The rectangle of client pixels that should be searched for the box, or <see cref="Rectangle.Empty"/> where it cannot safely be chosen.
        /// </summary>
        /// <remarks>
        /// The box is grown by <paramref name="slack"/> canvas units on every side of where it was declared to sit and scaled to client pixels; the result is refused unless it lies wholly inside
        /// the client rectangle.
        /// </remarks>
        public static bool TryPlace(GameAssistBox? box, GameAssistCanvas? canvas, Rectangle client, int slack, out Rectangle placed)
        {
            placed = Rectangle.Empty;
            var scale = Scale(canvas, client.Size);
            if (scale <= 0 || box is not { W: > 0, H: > 0 }) return false;
            // The anchor is taken on the client size while offsets are scaled, so anchored boxes
            // follow edges as the window changes aspect.
            if (!TryEdgePoint(box.Edge, client.Width, client.Height, out var x, out var y)) return false;

            // Rounded rather than floored or ceiled.
            var left = client.Left + (int)Math.Round(x + (box.X - slack) * scale);
            var top = client.Top + (int)Math.Round(y + (box.Y - slack) * scale);
            // At least one pixel either way so a tiny scale never gives an empty rectangle.
            var width = Math.Max(1, (int)Math.Round((box.W + slack * 2) * scale));
            var height = Math.Max(1, (int)Math.Round((box.H + slack * 2) * scale));

            var area = new Rectangle(left, top, width, height);
            // A box that crosses the client edge is refused rather than clipped.
            if (!client.Contains(area)) return false;
            placed = area;
            return true;
        }

        /// <summary>The width-to-height ratio an aspect name such as "16:9" declares, or 0 where it does not name one.</summary>
        public static double AspectValue(string? name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            var colon = name.IndexOf(':');
            // A colon first or last, as in ":9" or "16:", names no aspect.
            if (colon <= 0 || colon == name.Length - 1) return 0;
            // NumberStyles.None rejects signs, spaces and separators, so only plain digits parse.
            if (!int.TryParse(name.AsSpan(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out var width)
                || !int.TryParse(name.AsSpan(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var height)
                || width <= 0 || height <= 0)
                return 0;
            return width / (double)height;
        }

        /// <summary>Whether the capture's ratio is within tolerance of one of the aspects the game's check declared.</summary>
        public static bool IsChecked(GameAssistChecked? measured, Size client)
        {
            if (measured?.Aspects == null || client.Width <= 0 || client.Height <= 0) return false;
            var ratio = client.Width / (double)client.Height;
            foreach (var name in measured.Aspects)
            {
                var value = AspectValue(name);
                // The tolerance is relative to the aspect: for 16:9, about 1.778, a ratio within
                // about 0.053 counts.
                if (value > 0 && Math.Abs(ratio - value) <= value * AspectTolerance) return true;
            }
            return false;
        }
    }
}
