using GI_Subtitles.Models;
using OpenCvSharp;
using PaddleOCRSharp;

namespace GI_Subtitles.Services.OCR.Classification
{
    /// <summary>
    /// Puts the left-aligned speaker row in the overlay strip into
    /// <see cref="DetectedTextResult.NpcBlocks"/> and the other rows of that
    /// column into <see cref="DetectedTextResult.DialogueBlocks"/>. Shared by
    /// every game whose named speaker is an overlay layer rather than an
    /// accent of the dialogue.
    /// <para>
    /// <b>The rule.</b> Only rows whose left edge lies before
    /// <see cref="SideRowStartFraction"/> of the frame's width form the
    /// column; the rest are dropped. The column's first row is the speaker's
    /// when it holds at most 40 trimmed characters and either stands
    /// <see cref="TallerNameRatio"/> taller than the median of the rows below
    /// it, or &mdash; when there is nothing to compare with, or it is not
    /// taller &mdash; is painted in an accent colour.
    /// </para>
    /// </summary>
    public sealed class SpeakerRowTextBlockClassifier : ITextBlockClassifier
    {
        /// <summary>
        /// Where the side column starts, as a fraction of the screen width.
        /// </summary>
        internal const float SideRowStartFraction = 0.62f;

        /// <summary>
        /// The first row must be at least 15% taller than the median of the rows below it; a 20 px
        /// median needs a 23 px row.
        /// </summary>
        internal const float TallerNameRatio = 1.15f;

        private readonly bool _filterJunk;

        /// <summary>
        /// Private, so only the two shared instances below ever exist.
        /// </summary>
        private SpeakerRowTextBlockClassifier(bool filterJunk) => _filterJunk = filterJunk;

        public static readonly SpeakerRowTextBlockClassifier Instance = new SpeakerRowTextBlockClassifier(filterJunk: false);
        public static readonly SpeakerRowTextBlockClassifier WithJunkFilter = new SpeakerRowTextBlockClassifier(filterJunk: true);

        public DetectedTextResult Classify(Mat colorFrame, List<TextBlock> textBlocks)
        {
            var result = new DetectedTextResult();
            if (textBlocks == null || textBlocks.Count == 0)
                return result;

            var infos = new List<TextBlockInfo>(textBlocks.Count);
            foreach (var block in textBlocks)
            {
                if (block == null || string.IsNullOrWhiteSpace(block.Text)
                    || block.BoxPoints == null || block.BoxPoints.Length < 4)
                    continue;
                // Junk is dropped before any geometry, so it never forms a row or affects the
                // median height.
                if (_filterJunk && OcrTextJunkFilter.IsJunk(block.Text)) continue;

                var info = OcrBlockGeometry.ToTextBlockInfo(block);
                // Zero-size boxes are dropped because they would distort the left edges and row
                // heights.
                if (info.BoundingRect.Width <= 0 || info.BoundingRect.Height <= 0) continue;
                infos.Add(info);
            }
            if (infos.Count == 0)
                return result;

            bool hasFrame = colorFrame != null && !colorFrame.Empty();
            // On a 1920 px wide frame the cut is at 1190.4 px.
            float sideRowStartX = hasFrame
                ? SideRowStartFraction * colorFrame.Width
                : float.MaxValue; // no frame: fall back to "every row is a candidate"
            var column = new List<List<TextBlockInfo>>();
            foreach (var row in GeometryTextBlockClassifier.GroupIntoRowBands(infos))
            {
                // A row's left edge is its leftmost block, so a row stays whole if any block
                // starts before the cut.
                if (LeftEdge(row) >= sideRowStartX) continue; // not the side column
                column.Add(row);
            }
            if (column.Count == 0)
            {
                return result;
            }

            // Only the first band, in the order GroupIntoRowBands returns them, can be the
            // speaker's row.
            var candidate = column[0];
            bool candidateIsNpc = false;
            if (TrimmedLength(candidate) <= 40)
            {
                // With only one row there is nothing to compare, and a row that is not tall enough
                // also falls through to the colour test. Without a frame neither test runs, so the
                // row stays dialogue.
                if (column.Count > 1
                    && RowHeight(candidate) >= TallerNameRatio * MedianRowHeight(column))
                    candidateIsNpc = true;
                else if (hasFrame)
                    candidateIsNpc = IsAccentRow(colorFrame, candidate);
            }

            // Iterating infos rather than the column keeps the OCR order. Blocks outside the
            // column go into neither list.
            foreach (var info in infos)
            {
                if (!InColumn(column, info)) continue;
                // When the candidate wins, every block in that row is marked as the speaker's.
                bool isNpc = candidateIsNpc && candidate.Contains(info);
                info.IsNpcText = isNpc;
                if (isNpc) result.NpcBlocks.Add(info);
                else result.DialogueBlocks.Add(info);
            }
            return result;
        }

        private static bool IsAccentRow(Mat colorFrame, List<TextBlockInfo> row)
        {
            using var hsv = new Mat();
            // Converts the whole frame, but only when the height test did not decide. The frame is
            // taken as BGR.
            Cv2.CvtColor(colorFrame, hsv, ColorConversionCodes.BGR2HSV);
            foreach (var block in row)
                if (AccentColorTextBlockClassifier.IsColoredTextBlock(hsv, block.BoxPoints))
                    return true;
            return false;
        }

        private static bool InColumn(List<List<TextBlockInfo>> column, TextBlockInfo info)
        {
            foreach (var row in column)
                if (row.Contains(info)) return true;
            return false;
        }

        /// <summary>
        /// The median height of the column's rows below the first one.
        /// </summary>
        private static float MedianRowHeight(List<List<TextBlockInfo>> column)
        {
            // Only called when the column has more than one row, so the list is never empty.
            var heights = new List<float>(column.Count - 1);
            for (int i = 1; i < column.Count; i++) heights.Add(RowHeight(column[i]));
            heights.Sort();
            int mid = heights.Count / 2;
            return heights.Count % 2 == 1 ? heights[mid] : (heights[mid - 1] + heights[mid]) / 2f;
        }

        private static float RowHeight(List<TextBlockInfo> row)
        {
            float h = 0f;
            foreach (var block in row)
                h = Math.Max(h, block.BoundingRect.Height);
            return h;
        }

        private static float LeftEdge(List<TextBlockInfo> row)
        {
            // An empty row yields float.MaxValue, which is at or past any cut, so it is dropped.
            float edge = float.MaxValue;
            foreach (var block in row)
                edge = Math.Min(edge, block.BoundingRect.Left);
            return edge;
        }

        /// <summary>
        /// The row's character count, each block trimmed; a speaker name tag
        /// is a short word, so a long row is a body line.
        /// </summary>
        private static int TrimmedLength(List<TextBlockInfo> row)
        {
            int n = 0;
            foreach (var block in row)
                n += block.Text.Trim().Length;
            return n;
        }
    }
}
