using System;
using System.Drawing;

namespace GI_Subtitles.Services.Detection
{
    /// <summary>The action and the reason, so the caller decides how much of the reason to say.</summary>
    public readonly record struct AreaDecision(AreaAction Action, Rectangle Area, AreaVerdict Verdict);

    /// <summary>
    /// Whether what the player chose still fits the game's dialogue band, and
    /// what to do when it no longer does.
    /// </summary>
    public static class DialogueAreaReconcile
    {
        /// <summary>An area holding the block and bigger than it by this factor is too big.</summary>
        public const double TooBigBlockFactor = 2.5;

        /// <summary>So is one covering more than this share of the client.</summary>
        public const double TooBigClientShare = 0.6;

        /// <summary>
        /// Decides what to do with the saved area against the game's client,
        /// its dialogue block and the block's text. Without a saved area the
        /// block is placed once the client is known; an exact area is always
        /// kept.
        /// </summary>
        public static AreaDecision Decide(Rectangle? saved, DialogueAreaMode mode, Rectangle? client, Rectangle block, Rectangle text)
        {
            // With no saved area, a known client gets the block; otherwise the result waits with
            // an empty area.
            if (saved is not Rectangle area)
                return client is not null
                    ? new AreaDecision(AreaAction.Place, block, AreaVerdict.None)
                    : new AreaDecision(AreaAction.Wait, default, AreaVerdict.NoWindow);

            // This is checked before the client, so an exact area is kept even with no game
            // window.
            if (mode == DialogueAreaMode.Exact)
                return new AreaDecision(AreaAction.Keep, area, AreaVerdict.Exact);

            if (client is not Rectangle c)
                return new AreaDecision(AreaAction.Wait, area, AreaVerdict.NoWindow);

            // A zoned area follows the block exactly, and any difference, however small, moves it.
            if (mode == DialogueAreaMode.Auto)
                if (area != block)
                    return new AreaDecision(AreaAction.Place, block, AreaVerdict.Moved);
                else
                    return new AreaDecision(AreaAction.Keep, area, AreaVerdict.Fits);

            if (area.Contains(text))
            {
                // The area reads the text; it is only flagged when it is far
                // bigger than the block it holds or than most of the client.
                long a = (long)area.Width * area.Height;
                bool tooBig = (area.Contains(block) && a > TooBigBlockFactor * block.Width * block.Height)
                    || a > TooBigClientShare * c.Width * (long)c.Height;
                return new AreaDecision(AreaAction.Keep, area,
                    tooBig ? AreaVerdict.TooBig : AreaVerdict.Fits);
            }

            // An area whose centre lies inside the block widens to the union of area and text, so
            // the whole text is read.
            return block.Contains(Centre(area))
                ? new AreaDecision(AreaAction.Widen, Rectangle.Union(area, text), AreaVerdict.CutsText)
                // An area away from the block is kept; the verdict says whether
                // it is still on the game's client at all.
                : new AreaDecision(AreaAction.Keep, area,
                    area.IntersectsWith(c) ? AreaVerdict.Elsewhere : AreaVerdict.OutsideGame);
        }

        /// <summary>
        /// Integer halves round down.
        /// </summary>
        private static Point Centre(Rectangle r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);
    }
}
