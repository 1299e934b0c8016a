using OpenCvSharp;

namespace GI_Subtitles.Models
{
    /// <summary>
    /// One OCR block with its geometry, for the classifiers to sort into speaker and dialogue.
    /// </summary>
    public class TextBlockInfo
    {
        public string Text { get; set; }
        /// <summary>The block's corners as OCR gave them.</summary>
        public Point[] BoxPoints { get; set; }
        public Rect BoundingRect { get; set; }
        /// <summary>Whether a classifier put the block in the speaker's name.</summary>
        public bool IsNpcText { get; set; }
    }
}
