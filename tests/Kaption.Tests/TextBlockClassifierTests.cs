/*
 * Feeds hand-placed text blocks to three classifiers and checks which become the speaker and which
 * the dialogue. Block builds a four-corner box clockwise from a top-left corner, a width and a
 * height.
 */
using GI_Subtitles.Models;
using GI_Subtitles.Services.OCR.Classification;
using OpenCvSharp;
using PaddleOCRSharp;

namespace Kaption.Tests;

/// <summary>Each classifier's rules, on blocks laid out here as the engine would return them.</summary>
public class TextBlockClassifierTests
{
    /// <summary>
    /// Every block gets a fixed score of 0.99, so only placement, size and pixels tell the blocks
    /// apart.
    /// </summary>
    private static TextBlock Block(string text, int x, int y, int width, int height) => new()
    {
        Text = text,
        Score = 0.99f,
        BoxPoints = new[] { new Point(x, y), new Point(x + width, y), new Point(x + width, y + height), new Point(x, y + height) },
    };

    private static string[] Texts(List<TextBlockInfo> blocks) => blocks.Select(b => b.Text).ToArray();

    [X64Fact]
    public void Speaker_row_takes_a_taller_first_row_drops_the_right_side_and_junk_only_when_asked()
    {
        using var frame = new Mat(200, 1000, MatType.CV_8UC3, new Scalar(30, 30, 30));
        // The first row is 40 tall against 30 for the dialogue; Skip sits at the far right; the
        // ellipsis is the only junk.
        var blocks = new List<TextBlock>
        {
            Block("Chixia", 100, 20, 120, 40),
            Block("Skip", 850, 0, 100, 20),
            Block("The train is leaving,", 100, 80, 500, 30),
            Block("hurry up!", 100, 120, 200, 30),
            Block("…", 100, 160, 30, 30),
        };

        // Without the junk filter the ellipsis stays in the dialogue; with it, the ellipsis is
        // dropped. Skip is dropped from both.
        var plain = SpeakerRowTextBlockClassifier.Instance.Classify(frame, blocks);
        var filtered = SpeakerRowTextBlockClassifier.WithJunkFilter.Classify(frame, blocks);

        Assert.Equal(new[] { "Chixia" }, Texts(plain.NpcBlocks));
        Assert.Equal(new[] { "The train is leaving,", "hurry up!", "…" }, Texts(plain.DialogueBlocks));
        Assert.Equal(new[] { "Chixia" }, Texts(filtered.NpcBlocks));
        Assert.Equal(new[] { "The train is leaving,", "hurry up!" }, Texts(filtered.DialogueBlocks));
    }

    [Fact]
    public void Geometry_takes_a_narrow_top_row_over_a_wider_one_and_nothing_from_a_single_row()
    {
        // The frame is null, so this classifier works from the boxes alone.
        var named = GeometryTextBlockClassifier.Instance.Classify(null!, new List<TextBlock>
        {
            Block("Yangyang", 400, 10, 160, 30),
            Block("The wind carries", 200, 60, 300, 30),
            Block("a song.", 510, 62, 140, 30),
        });
        // A single row gives no speaker, and its text goes to the dialogue.
        var single = GeometryTextBlockClassifier.Instance.Classify(null!, new List<TextBlock>
        {
            Block("Yangyang", 400, 10, 160, 30),
        });

        // The 160-wide top row wins over the wider row below it, and the box at 62 joins the row
        // at 60.
        Assert.Equal(new[] { "Yangyang" }, Texts(named.NpcBlocks));
        Assert.Equal(new[] { "The wind carries", "a song." }, Texts(named.DialogueBlocks));
        Assert.Empty(single.NpcBlocks);
        Assert.Equal(new[] { "Yangyang" }, Texts(single.DialogueBlocks));
    }

    [X64Fact]
    public void Accent_colour_takes_coloured_letters_and_drops_junk_and_side_rows_as_the_flags_say()
    {
        using var frame = new Mat(200, 1000, MatType.CV_8UC3, new Scalar(30, 30, 30));
        // A filled accent patch lies behind the speaker's box and a white one behind the dialogue.
        frame.Rectangle(new Rect(420, 20, 160, 40), new Scalar(75, 184, 242), -1);
        frame.Rectangle(new Rect(250, 90, 500, 30), Scalar.White, -1);
        var blocks = new List<TextBlock>
        {
            Block("Paimon", 400, 10, 200, 60),
            Block("Let's go!", 240, 85, 520, 40),
            Block("12", 480, 150, 40, 30),
            Block("Auto", 900, 150, 80, 30),
        };

        // Plain keeps the number and the right-side Auto as dialogue; with both flags on, both are
        // dropped.
        var plain = AccentColorTextBlockClassifier.For(filterJunk: false, dropsSideRows: false).Classify(frame, blocks);
        var strict = AccentColorTextBlockClassifier.For(filterJunk: true, dropsSideRows: true).Classify(frame, blocks);

        Assert.Equal(new[] { "Paimon" }, Texts(plain.NpcBlocks));
        Assert.Equal(new[] { "Let's go!", "12", "Auto" }, Texts(plain.DialogueBlocks));
        Assert.Equal(new[] { "Paimon" }, Texts(strict.NpcBlocks));
        Assert.Equal(new[] { "Let's go!" }, Texts(strict.DialogueBlocks));
    }
}
