/*
 * Runs the real PaddleOCR engine on frames drawn here with OpenCV. A dialogue strip is split by
 * the game's classifier into speaker and dialogue, and a corner line is read back as a UID. Both
 * tests share one CPU engine, created on first use.
 */
using GI_Subtitles.Services.Cards;
using GI_Subtitles.Services.OCR.Classification;
using OpenCvSharp;
using PaddleOCRSharp;

namespace Kaption.Tests;

/// <summary>Reads pictures drawn here with the real engine; one class, so the one engine serves them in turn.</summary>
public class OcrEngineTests
{
    /// <summary>
    /// Lazy, so the engine is loaded only when a test first asks for it.
    /// </summary>
    private static readonly Lazy<PaddleOCREngine> Engine = new(() => new PaddleOCREngine(useGpu: false));

    /// <summary>
    /// OpenCV scalars are in blue, green, red order; this colour marks the speaker's name.
    /// </summary>
    private static readonly Scalar Gold = new(75, 184, 242);

    /// <summary>
    /// Mat takes rows before columns, so height comes first; the background is dark grey.
    /// </summary>
    private static Mat Strip(int width, int height) => new(height, width, MatType.CV_8UC3, new Scalar(30, 30, 30));

    /// <summary>
    /// PutText places the text by its bottom-left corner, so the y passed here is the baseline.
    /// </summary>
    private static void Draw(Mat frame, string text, int x, int baseline, Scalar colour, double scale = 1.2) =>
        Cv2.PutText(frame, text, new Point(x, baseline), HersheyFonts.HersheySimplex, scale, colour, 2, LineTypes.AntiAlias);

    [X64Fact]
    public void A_dialogue_strip_splits_into_speaker_and_dialogue_by_the_games_classifier()
    {
        using var frame = Strip(960, 200);
        Draw(frame, "Paimon", 380, 60, Gold);
        Draw(frame, "Where are we going next?", 200, 140, Scalar.White);

        var blocks = Engine.Value.DetectTextFromMat(frame, CancellationToken.None).TextBlocks;
        // The classifier is chosen by the game's name and sorts the engine's blocks using the
        // frame's pixels.
        var result = TextBlockClassifierFactory.Create("Genshin").Classify(frame, blocks);

        Assert.Equal("Paimon", Assert.Single(result.NpcBlocks).Text);
        Assert.Equal("Where are we going next?", Assert.Single(result.DialogueBlocks).Text);
    }

    [X64Fact]
    public void UidReader_finds_the_uid_in_a_read_corner()
    {
        using var frame = Strip(460, 76);
        Draw(frame, "UID: 812345678", 40, 50, Scalar.White, 1);

        var blocks = Engine.Value.DetectTextFromMat(frame, CancellationToken.None).TextBlocks;

        // Parse returns only the digits, without the label in front of them.
        Assert.Equal("812345678", UidReader.Parse(blocks));
    }
}
