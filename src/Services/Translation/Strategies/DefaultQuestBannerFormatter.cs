/*
 * Builds a quest banner from the graph accessor, returning null unless the quest is known and its
 * title text is non-empty.
 */
namespace GI_Subtitles.Services.Translation.Strategies;

/// <summary>任务横幅格式化：返回 (Title, Description)。游戏差异通过 IDialogueGraphAccessor 注入。</summary>
public sealed class DefaultQuestBannerFormatter : IQuestBannerFormatter
{
    public (string Title, string Description)? Format(long questId, IDialogueGraphAccessor graph)
    {
        if (graph == null || questId == 0) return null;
        if (!graph.TryGetQuestInfo(questId, out var info)) return null;

        // 通过标题的 TextMap 哈希查文本。
        if (!graph.TryGetTextMapValue(info.Item1.ToString(), out var title) || string.IsNullOrEmpty(title))
            return null;

        // A missing description becomes an empty string rather than failing the banner.
        return (title, info.Item2 ?? string.Empty);
    }
}
