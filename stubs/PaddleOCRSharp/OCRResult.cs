// Stands in for PaddleOCRSharp's OCRResult and TextBlock (the OCR engine library's result types): only
// the members the program reads.
using OpenCvSharp;

namespace PaddleOCRSharp;

/// <summary>What one read of a frame found, a block per text line.</summary>
public sealed class OCRResult
{
    public List<TextBlock> TextBlocks { get; set; } = new();
}

/// <summary>One text line: its text, the engine's confidence (0..1) and its box's four corners in frame pixels.</summary>
public sealed class TextBlock
{
    public string Text { get; set; } = string.Empty;
    public float Score { get; set; }
    public Point[] BoxPoints { get; set; } = Array.Empty<Point>();
}
