using System;
using System.Collections.Generic;
using System.Drawing;

namespace GI_Subtitles.Services.Answers
{
    /// <summary>The read lines regrouped into one row per Answer for panel-count judgement, given the
    /// same banner and panel pixels the image phase measured.</summary>
    public static class AnswerRows
    {
        /// <summary>A gap this many lines tall still joins an answer wrapped across lines.</summary>
        private const double WrapGapLines = 0.6;

        /// <summary>Glyphs and markers cleared from the start of a line's text.</summary>
        private static readonly char[] LeadingArtefacts =
        {
            '☐',
            '▸', '●', '○', '■', '□', '•', '‣', '►', '▶',
            '>', '|', '*', '#', '+', '-',
        };

        /// <summary>
        /// Returns Empty when the line height is zero or less, or when no rows remain after
        /// cleaning. Otherwise it returns one row per answer, top to bottom.
        /// </summary>
        public static AnswerRowSet Build(
            IReadOnlyList<AnswerReadBox> boxes,
            IReadOnlyList<AnswerInkBand> bands,
            Rectangle box,
            double lineHeight,
            double pillPad,
            IReadOnlyList<Rectangle> ownPanels)
        {
            // Without a line height there is no panel.
            if (lineHeight <= 0) return AnswerRowSet.Empty;

            // With a line height of 30 px, a gap under 18 px still joins two lines into one
            // answer.
            double wrapGap = WrapGapLines * lineHeight;
            var read = SameLines(boxes);
            // The column is measured from the read rows before the unread bands add rows.
            AddUnreadBands(read, bands, box);
            // The unread band rows were appended after the read rows, so they must be re-sorted by
            // top. JoinWrapped compares each line only with the row just above it.
            read.Sort((a, b) => a.Bounds.Top.CompareTo(b.Bounds.Top));
            var panel = JoinWrapped(read, wrapGap, lineHeight);
            if (panel.Count == 0) return AnswerRowSet.Empty;

            return new AnswerRowSet(panel, IsCountCertain(panel, bands, box, lineHeight, pillPad, ownPanels));
        }

        /// <summary>Strips leading whitespace and markers, and trailing whitespace, from a line's text.</summary>
        public static string CleanText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            int i = 0;
            while (i < text.Length && (char.IsWhiteSpace(text[i]) || Array.IndexOf(LeadingArtefacts, text[i]) >= 0)) i++;
            // Only the start is stripped of markers, so "▸ Yes ▸" becomes "Yes ▸". Null or blank
            // text gives "".
            return text.Substring(i).TrimEnd();
        }

        /// <summary>Merges same-line segments into one row: OCR splits a string where the game draws a
        /// gap.</summary>
        private static List<AnswerRow> SameLines(IReadOnlyList<AnswerReadBox> boxes)
        {
            var sorted = new List<AnswerReadBox>(boxes?.Count ?? 0);
            if (boxes != null)
            {
                foreach (var b in boxes)
                {
                    string text = CleanText(b.Text);
                    if (text.Length == 0 || b.Bounds.Height <= 0) continue;
                    sorted.Add(b with { Text = text });
                }
            }

            sorted.Sort((a, b) => a.Bounds.Top.CompareTo(b.Bounds.Top));

            var rows = new List<AnswerRow>(sorted.Count);
            var parts = new List<AnswerReadBox>();
            for (int i = 0; i < sorted.Count;)
            {
                parts.Clear();
                parts.Add(sorted[i]);
                Rectangle b = sorted[i].Bounds;
                int j = i + 1;
                while (j < sorted.Count)
                {
                    // Only the same line: boxes must overlap vertically by more than half the shorter height.
                    Rectangle o = sorted[j].Bounds;
                    // Integer halving applies. For heights 20 and 31, the boxes must overlap by
                    // more than 10 px to count as one line.
                    if (Math.Min(b.Bottom, o.Bottom) - Math.Max(b.Top, o.Top) <= Math.Min(b.Height, o.Height) / 2) break;
                    parts.Add(sorted[j]);
                    b = Rectangle.Union(b, o);
                    j++;
                }
                // Parts are joined left to right, so the row's text follows reading order whatever
                // order the tops gave.
                parts.Sort((a, c) => a.Bounds.Left.CompareTo(c.Bounds.Left));
                rows.Add(new AnswerRow(b, parts.Count == 1 ? parts[0].Text : string.Join(" ", parts.ConvertAll(p => p.Text))));
                i = j;
            }
            return rows;
        }

        /// <summary>Joins greedily top-down: a line closer than the wrap gap below the previous row, and
        /// starting near its left edge, continues that row. A joined run that holds an unread band row
        /// has no text.</summary>
        private static List<AnswerRow> JoinWrapped(List<AnswerRow> lines, double wrapGap, double lineHeight)
        {
            var panel = new List<AnswerRow>(lines.Count);
            foreach (var line in lines)
            {
                if (panel.Count > 0)
                {
                    AnswerRow prev = panel[panel.Count - 1];
                    if (line.Bounds.Top - prev.Bounds.Bottom < wrapGap &&
                        (prev.IsUnread || line.IsUnread || Math.Abs(line.Bounds.Left - prev.Bounds.Left) <= lineHeight))
                    {
                        // Once any part is unread, the whole joined row has null text and stays
                        // unread.
                        string joined = prev.IsUnread || line.IsUnread ? null : prev.Text + " " + line.Text;
                        panel[panel.Count - 1] = new AnswerRow(Rectangle.Union(prev.Bounds, line.Bounds), joined);
                        continue;
                    }
                }
                panel.Add(line);
            }
            return panel;
        }

        /// <summary>
        /// A band becomes a text-less row spanning the read column unless a read row covers it.
        /// Only the rows present on entry are checked, so added bands never hide one another.
        /// </summary>
        private static void AddUnreadBands(List<AnswerRow> lines, IReadOnlyList<AnswerInkBand> bands, Rectangle box)
        {
            if (bands == null || bands.Count == 0) return;

            var (left, right) = Column(lines, box);
            int initial = lines.Count;
            foreach (var band in bands)
            {
                if (band.Bottom > band.Top && !Covered(band, lines, initial))
                {
                    lines.Add(new AnswerRow(Rectangle.FromLTRB(left, band.Top, right, band.Bottom), null));
                }
            }
        }

        private static bool Covered(AnswerInkBand band, List<AnswerRow> lines, int count)
        {
            for (int i = 0; i < count; i++)
            {
                int top = Math.Max(lines[i].Bounds.Top, band.Top);
                int bottom = Math.Min(lines[i].Bounds.Bottom, band.Bottom);
                // Covered means the overlap is at least half the band's height: a 20 px band needs
                // 10 px. Disjoint rows give a negative overlap and never count.
                if ((bottom - top) * 2 >= band.Bottom - band.Top) return true;
            }
            return false;
        }

        private static (int left, int right) Column(IReadOnlyList<AnswerRow> read, Rectangle box)
        {
            int left = int.MaxValue, right = int.MinValue;
            foreach (var row in read)
            {
                if (row.IsUnread) continue;
                left = Math.Min(left, row.Bounds.Left);
                right = Math.Max(right, row.Bounds.Right);
            }
            // Without any read row, the column falls back to the full width of the box.
            return left > right ? (box.Left, box.Right) : (left, right);
        }

        /// <summary>Whether the panel's count may stand alone: the first row (or band) must sit well below
        /// the box's top, no gap between rows may exceed two line heights plus the pill padding, and none
        /// of the own panels may overlap the column from just above the first row to the box's bottom.</summary>
        private static bool IsCountCertain(List<AnswerRow> rows, IReadOnlyList<AnswerInkBand> bands, Rectangle box, double lineHeight, double pillPad, IReadOnlyList<Rectangle> ownPanels)
        {
            // With a line height of 30 and pill padding of 8, rows may be at most 68 px apart.
            double gap = 2 * lineHeight + pillPad;

            int firstTop = rows[0].Bounds.Top;
            if (bands != null)
            {
                foreach (var band in bands)
                {
                    // Every non-empty band is counted here, including covered ones, so ink above
                    // the first read row raises the top.
                    if (band.Bottom > band.Top) firstTop = Math.Min(firstTop, band.Top);
                }
            }
            if (firstTop - box.Top <= gap) return false;
            for (int i = 1; i < rows.Count; i++)
            {
                if (rows[i].Bounds.Top - rows[i - 1].Bounds.Bottom > gap) return false;
            }

            if (ownPanels != null && ownPanels.Count > 0)
            {
                var (left, right) = Column(rows, box);
                // The zone starts one whole gap, rounded up, above the first top.
                var zone = Rectangle.FromLTRB(left, firstTop - (int)Math.Ceiling(gap), right, box.Bottom);
                foreach (var panel in ownPanels)
                {
                    if (panel.IntersectsWith(zone)) return false;
                }
            }
            return true;
        }
    }
}
