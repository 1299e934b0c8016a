/*
 * Contract for finding the dialogue node ids that follow a given node.
 */
namespace GI_Subtitles.Services.Translation.Strategies;

/// <summary>后继节点解析：给出节点的下一批对话 id。</summary>
public interface INextNodeResolver
{
    long[] Resolve(long nodeId, IDialogueGraphAccessor graph);
}
