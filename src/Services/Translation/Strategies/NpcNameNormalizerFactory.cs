/*
 * Chooses the speaker-name normalizer from the game's region profile: one that strips name
 * decoration, or one that only trims and lower-cases.
 */
using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Services.Translation.Strategies;

/// <summary>按游戏创建 <see cref="INpcNameNormalizer"/>；ZZZ 剥装饰，HSR 保留。</summary>
public static class NpcNameNormalizerFactory
{
    public static INpcNameNormalizer Create(string game)
    {
        var profile = GameRegionProfile.Get(game);
        return profile.StripsSpeakerNameDecoration
            ? new ZzzNameNormalizer()
            : new TrimNameNormalizer();
    }
}
