/*
 * Normalizes speaker names by trimming and lower-casing without stripping anything.
 */
using System;
using System.Linq;

namespace GI_Subtitles.Services.Translation.Strategies;

/// <summary>HSR 名字归一化：trim + lowercase；不剥装饰 / 不剥头衔。</summary>
public sealed class TrimNameNormalizer : INpcNameNormalizer
{
    /// <summary>名字分隔符（与 Zzz 相同）。</summary>
    private static readonly char[] Separators = { ' ', ',', '.' };

    public string NormalizeFull(string rawName)
    {
        if (string.IsNullOrEmpty(rawName)) return string.Empty;
        return rawName.Trim().ToLowerInvariant();
    }

    public string ExtractFirstName(string rawName)
    {
        if (string.IsNullOrEmpty(rawName)) return string.Empty;
        // The first name is the first piece after splitting on space, comma or period, with empty
        // pieces dropped, so "  Old Tom, Miller" gives "old". Whitespace-only input yields empty.
        var firstSegment = rawName.Trim().Split(Separators, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return (firstSegment ?? string.Empty).ToLowerInvariant();
    }
}
