namespace GI_Subtitles.Services.Translation.Strategies;

/// <summary>对话图只读访问：策略通过它查节点、任务、TextMap 与 NPC 名，不依赖具体游戏数据。</summary>
public interface IDialogueGraphAccessor
{
    /// <summary>当前对话节点 id；0 表示无。</summary>
    long ActiveDialogId { get; }

    bool TryGetNode(long dialogId, out (long[] NextDialogIds, string RoleId) node);

    /// <summary>任务信息：(标题 TextMap 哈希, 描述)。</summary>
    bool TryGetQuestInfo(long questId, out (long, string) info);

    bool TryGetTextMapValue(string hash, out string value);

    bool TryGetNpcName(string roleId, out string name);
}
