using System.Collections.Generic;
using GI_Subtitles.Models;
using OpenCvSharp;
using PaddleOCRSharp;

namespace GI_Subtitles.Services.OCR
{
    /// <summary>
    /// Turns the engine's blocks into the geometry the classifiers sort by.
    /// </summary>
    public static class OcrBlockGeometry
    {
        /// <summary>The block's text and corners, with the upright rectangle around the corners.</summary>
        public static TextBlockInfo ToTextBlockInfo(TextBlock block) => new TextBlockInfo
        {
            Text = block.Text,
            BoxPoints = block.BoxPoints,
            BoundingRect = Bounds(block.BoxPoints),
        };

        /// <summary>
        /// The blocks a classifier can place: with text and four corners, not junk when
        /// <paramref name="filterJunk"/> is set, and with a box of some size; in the engine's order.
        /// </summary>
        internal static List<TextBlockInfo> ToTextBlockInfos(List<TextBlock> blocks, bool filterJunk)
        {
            var infos = new List<TextBlockInfo>();
            if (blocks == null) return infos;
            foreach (var block in blocks)
            {
                if (block == null || string.IsNullOrWhiteSpace(block.Text)
                    || block.BoxPoints == null || block.BoxPoints.Length < 4)
                    continue;
                if (filterJunk && OcrTextJunkFilter.IsJunk(block.Text)) continue;
                var info = ToTextBlockInfo(block);
                if (info.BoundingRect.Width > 0 && info.BoundingRect.Height > 0) infos.Add(info);
            }
            return infos;
        }

        /// <summary>The smallest upright rectangle holding every corner.</summary>
        internal static Rect Bounds(Point[] points)
        {
            int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
            foreach (var p in points)
            {
                left = Math.Min(left, p.X);
                top = Math.Min(top, p.Y);
                right = Math.Max(right, p.X);
                bottom = Math.Max(bottom, p.Y);
            }
            return new Rect(left, top, right - left, bottom - top);
        }
    }
}
