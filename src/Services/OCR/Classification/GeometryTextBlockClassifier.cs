using System.Collections.Generic;
using System.Linq;
using GI_Subtitles.Models;
using OpenCvSharp;
using PaddleOCRSharp;

namespace GI_Subtitles.Services.OCR.Classification
{
    /// <summary>
    /// Sorts by layout alone, reading no colour. The blocks fall into rows; the top row is the speaker's
    /// name when another row lies below it and it is at most <see cref="NameWidthRatio"/> as wide as the
    /// widest row below, since a name tag is a word or two over a line of speech. Every other block is
    /// dialogue.
    /// </summary>
    public sealed class GeometryTextBlockClassifier : ITextBlockClassifier
    {
        internal const float NameWidthRatio = 0.5f;

        public static readonly GeometryTextBlockClassifier Instance = new GeometryTextBlockClassifier();

        private GeometryTextBlockClassifier() { }

        public DetectedTextResult Classify(Mat colorFrame, List<TextBlock> textBlocks)
        {
            var result = new DetectedTextResult();
            var infos = OcrBlockGeometry.ToTextBlockInfos(textBlocks, filterJunk: false);
            var rows = GroupIntoRowBands(infos);
            var name = rows.Count > 1 && RowWidth(rows[0]) <= NameWidthRatio * rows.Skip(1).Max(RowWidth)
                ? rows[0]
                : null;
            foreach (var info in infos)
            {
                info.IsNpcText = name != null && name.Contains(info);
                (info.IsNpcText ? result.NpcBlocks : result.DialogueBlocks).Add(info);
            }
            return result;
        }

        /// <summary>
        /// The blocks as rows, top to bottom, each left to right. A block joins the row above when its
        /// vertical centre lies within that row, so the pieces the engine split one line into stay one row.
        /// </summary>
        public static List<List<TextBlockInfo>> GroupIntoRowBands(List<TextBlockInfo> blocks)
        {
            var rows = new List<List<TextBlockInfo>>();
            int rowBottom = 0;
            // Sorted by centre, each centre is at or below every earlier block's, so only the row's
            // bottom needs checking.
            foreach (var block in blocks.OrderBy(CentreY))
            {
                if (rows.Count > 0 && CentreY(block) <= rowBottom)
                {
                    rows[^1].Add(block);
                    rowBottom = Math.Max(rowBottom, block.BoundingRect.Bottom);
                }
                else
                {
                    rows.Add(new List<TextBlockInfo> { block });
                    rowBottom = block.BoundingRect.Bottom;
                }
            }
            foreach (var row in rows)
                row.Sort((a, b) => a.BoundingRect.Left.CompareTo(b.BoundingRect.Left));
            return rows;
        }

        private static float CentreY(TextBlockInfo block) => block.BoundingRect.Top + block.BoundingRect.Height / 2f;

        private static int RowWidth(List<TextBlockInfo> row) =>
            row.Max(b => b.BoundingRect.Right) - row.Min(b => b.BoundingRect.Left);
    }
}
