using OpenCvSharp;
using PaddleOCRSharp;

namespace GI_Subtitles.Services.Assist;

/// <summary>The text reader the assist's readers are handed: the OCR engine the subtitles read with.</summary>
public static class AssistLineReaders
{
    /// <summary>How long a line waits for the subtitles' own read of the engine before it counts as busy.</summary>
    public static readonly TimeSpan BusyAfter = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Reads a line with the engine: its blocks left to right, the weakest block's score. The engine is
    /// locked while it reads; the live loop locks it for its frames, so one waits for the other.
    /// </summary>
    public static AssistLineReader For(PaddleOCREngine engine) => (Mat line, out string text, out float score) =>
    {
        text = "";
        score = 0f;
        if (!Monitor.TryEnter(engine, BusyAfter)) return false;
        try
        {
            var blocks = engine.DetectTextFromMat(line, CancellationToken.None).TextBlocks
                .OrderBy(b => b.BoxPoints.Length > 0 ? b.BoxPoints.Min(p => p.X) : 0).ToList();
            text = string.Join(" ", blocks.Select(b => b.Text.Trim()));
            score = blocks.Count > 0 ? blocks.Min(b => b.Score) : 0f;
            return true;
        }
        finally
        {
            Monitor.Exit(engine);
        }
    };
}
