namespace GI_Subtitles.Services.Translation.Strategies;

/// <summary>NPC 名字归一化：各游戏规则不同，由 <see cref="NpcNameNormalizerFactory"/> 选择。</summary>
public interface INpcNameNormalizer
{
    string NormalizeFull(string rawName);

    string ExtractFirstName(string rawName);
}
