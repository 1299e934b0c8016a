/*
 * Checks that UidReader.Parse ignores OCR blocks scored exactly at MinScore and still reads the
 * digits after a misread label with a full-width colon.
 */
using GI_Subtitles.Services.Cards;
using PaddleOCRSharp;

namespace Kaption.Tests;

public class UidReaderTests
{
    [Fact]
    public void Parse_skips_blocks_at_the_score_floor_and_reads_a_misread_label()
    {
        // Only the third block may give the result; the second, though scored 0.9, must also be
        // passed over.
        var blocks = new[]
        {
            new TextBlock { Text = "UID: 812345678", Score = UidReader.MinScore },
            new TextBlock { Text = "UID: 012345678", Score = 0.9f },
            new TextBlock { Text = "VlD：912345678", Score = 0.9f },
        };

        Assert.Equal("912345678", UidReader.Parse(blocks));
    }
}
