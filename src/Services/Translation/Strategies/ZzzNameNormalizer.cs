/*
 * Normalizes speaker names by removing decoration with SpeakerNameDecoration.Strip and then
 * lower-casing. The first name is the first piece left after splitting on space, comma or period.
 */
using System;
using System.Linq;
using GI_Subtitles.Services.OCR.Classification;

namespace GI_Subtitles.Services.Translation.Strategies;

/// <summary>ZZZ 名字归一化：剥装饰 → lowercase。</summary>
public sealed class ZzzNameNormalizer : INpcNameNormalizer
{
    /// <summary>名字分隔符：空格 / 逗号 / 句号。</summary>
    private static readonly char[] Separators = { ' ', ',', '.' };

    public string NormalizeFull(string rawName)
    {
        if (string.IsNullOrEmpty(rawName)) return string.Empty;
        // Unlike the trim-only normalizer, no Trim is applied here, so any surrounding whitespace
        // that Strip leaves stays in the key.
        var stripped = SpeakerNameDecoration.Strip(rawName);
        return stripped.ToLowerInvariant();
    }

    public string ExtractFirstName(string rawName)
    {
        if (string.IsNullOrEmpty(rawName)) return string.Empty;
        var stripped = SpeakerNameDecoration.Strip(rawName);
        if (stripped.Length == 0) return string.Empty;
        var firstSegment = stripped.Split(Separators, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return (firstSegment ?? string.Empty).ToLowerInvariant();
    }
}
