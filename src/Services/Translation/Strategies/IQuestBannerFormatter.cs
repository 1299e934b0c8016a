namespace GI_Subtitles.Services.Translation.Strategies;

/// <summary>任务横幅格式化：按游戏替换实现。</summary>
public interface IQuestBannerFormatter
{
    (string Title, string Description)? Format(long questId, IDialogueGraphAccessor graph);
}
