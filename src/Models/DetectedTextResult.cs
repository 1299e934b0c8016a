using System.Collections.Generic;

namespace GI_Subtitles.Models
{
    /// <summary>The blocks of one frame, sorted by a classifier into the speaker's name and the dialogue.</summary>
    public class DetectedTextResult
    {
        public List<TextBlockInfo> NpcBlocks { get; } = new();
        public List<TextBlockInfo> DialogueBlocks { get; } = new();
    }
}
