/*
 * Picks one node id from several candidates sharing a line, using the normalized speaker name.
 */
using System.Collections.Generic;

namespace GI_Subtitles.Services.Translation.Strategies;

/// <summary>NPC 候选消歧：从多个候选中选出一个。</summary>
public interface INpcRoleDisambiguator
{
    long Disambiguate(List<long> candidateIds, string detectedNpcName, IDialogueGraphAccessor graph);
}
