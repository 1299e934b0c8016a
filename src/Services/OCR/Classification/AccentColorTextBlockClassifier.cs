using System.Collections.Generic;
using System.Linq;
using GI_Subtitles.Models;
using OpenCvSharp;
using PaddleOCRSharp;

namespace GI_Subtitles.Services.OCR.Classification
{
    /// <summary>
    /// For games that paint the speaker's name in an accent colour over white or grey dialogue: a block
    /// whose letters are coloured is the speaker's, every other block is dialogue. A profile may also
    /// have junk blocks dropped first, and short rows at the sides of the box (buttons, page marks).
    /// Without a frame no colour is read, and every block is dialogue.
    /// </summary>
    public sealed class AccentColorTextBlockClassifier : ITextBlockClassifier
    {
        /// <summary>Pixels at least this bright (HSV value) are letters; the box behind them is dark.</summary>
        internal const int InkValue = 150;

        /// <summary>A letter pixel at least this saturated is coloured; white and grey letters stay below.</summary>
        internal const int AccentSaturation = 80;

        /// <summary>The share of a block's letter pixels that must be coloured.</summary>
        internal const double AccentShare = 0.3;

        /// <summary>A side row holds at most this many characters, each block trimmed...</summary>
        internal const int SideRowMaxChars = 12;

        /// <summary>...and lies wholly within this fraction of the frame's width from its left or right edge.</summary>
        internal const float SideFraction = 0.2f;

        /// <summary>One shared instance per pair of flags, so none is built per call.</summary>
        private static readonly AccentColorTextBlockClassifier[] Shared =
        {
            new AccentColorTextBlockClassifier(false, false), new AccentColorTextBlockClassifier(true, false),
            new AccentColorTextBlockClassifier(false, true), new AccentColorTextBlockClassifier(true, true),
        };

        private readonly bool _filterJunk;
        private readonly bool _dropsSideRows;

        private AccentColorTextBlockClassifier(bool filterJunk, bool dropsSideRows)
        {
            _filterJunk = filterJunk;
            _dropsSideRows = dropsSideRows;
        }

        public static AccentColorTextBlockClassifier For(bool filterJunk, bool dropsSideRows) =>
            Shared[(filterJunk ? 1 : 0) + (dropsSideRows ? 2 : 0)];

        public DetectedTextResult Classify(Mat colorFrame, List<TextBlock> textBlocks)
        {
            var result = new DetectedTextResult();
            var infos = OcrBlockGeometry.ToTextBlockInfos(textBlocks, _filterJunk);
            bool hasFrame = colorFrame != null && !colorFrame.Empty();
            if (infos.Count == 0) return result;

            if (_dropsSideRows && hasFrame)
                foreach (var row in GeometryTextBlockClassifier.GroupIntoRowBands(infos))
                    if (IsSideRow(row, colorFrame.Width))
                        infos.RemoveAll(row.Contains);

            using var hsv = hasFrame ? new Mat() : null;
            // The frame is taken as BGR.
            if (hsv != null) Cv2.CvtColor(colorFrame, hsv, ColorConversionCodes.BGR2HSV);
            foreach (var info in infos)
            {
                info.IsNpcText = hsv != null && IsColoredTextBlock(hsv, info.BoxPoints);
                (info.IsNpcText ? result.NpcBlocks : result.DialogueBlocks).Add(info);
            }
            return result;
        }

        /// <summary>
        /// Whether the letters inside the block's box are coloured: of the bright pixels there, at least
        /// <see cref="AccentShare"/> are saturated. <paramref name="hsv"/> is the whole frame in HSV.
        /// </summary>
        public static bool IsColoredTextBlock(Mat hsv, Point[] boxPoints)
        {
            var box = OcrBlockGeometry.Bounds(boxPoints) & new Rect(0, 0, hsv.Width, hsv.Height);
            if (box.Width <= 0 || box.Height <= 0) return false;
            using var patch = new Mat(hsv, box);
            using var ink = new Mat();
            using var accent = new Mat();
            Cv2.InRange(patch, new Scalar(0, 0, InkValue), new Scalar(180, 255, 255), ink);
            Cv2.InRange(patch, new Scalar(0, AccentSaturation, InkValue), new Scalar(180, 255, 255), accent);
            int inkPixels = Cv2.CountNonZero(ink);
            return inkPixels > 0 && Cv2.CountNonZero(accent) >= AccentShare * inkPixels;
        }

        private static bool IsSideRow(List<TextBlockInfo> row, int frameWidth)
        {
            if (row.Sum(b => b.Text.Trim().Length) > SideRowMaxChars) return false;
            return row.Max(b => b.BoundingRect.Right) <= SideFraction * frameWidth
                || row.Min(b => b.BoundingRect.Left) >= (1 - SideFraction) * frameWidth;
        }
    }
}
