using System.Collections.Generic;
using GI_Subtitles.Models;
using OpenCvSharp;
using PaddleOCRSharp;

namespace GI_Subtitles.Services.OCR.Classification
{
    /// <summary>
    /// Sorts the blocks OCR found in a frame into the speaker's and the dialogue's; one per kind of game,
    /// as <see cref="TextBlockClassifierFactory"/> picks it.
    /// </summary>
    public interface ITextBlockClassifier
    {
        DetectedTextResult Classify(Mat colorFrame, List<TextBlock> textBlocks);
    }
}
