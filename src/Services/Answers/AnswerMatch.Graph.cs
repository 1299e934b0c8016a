using GI_Subtitles.Services.Translation;

namespace GI_Subtitles.Services.Answers;

public sealed partial class AnswerMatcher
{
    /// <summary>
    /// The row's option among the lines the dialogue graph offers: one with the same text first,
    /// else the nearest within <see cref="FuzzyShare"/> of the row's length that stands
    /// <see cref="RunnerUpMargin"/> clear of every other. A row or line of <see cref="ShortOption"/>
    /// letters or fewer ("Yes", "No") has to match exactly.
    /// </summary>
    private static bool TryGraph(string text, string norm, IReadOnlyList<AnswerCandidate> candidates, out AnswerCandidate candidate)
    {
        if (TryPickAlike(text, norm, candidates, out candidate))
            return true;
        if (norm.Length <= ShortOption)
            return false;

        float limit = Math.Max(1f, FuzzyShare * norm.Length);
        // Distances are taken out to the margin past the limit, so a runner-up too close shows.
        float cutoff = limit + RunnerUpMargin;
        Span<float> dist = candidates.Count <= StackCandidates ? stackalloc float[candidates.Count] : new float[candidates.Count];
        int best = -1;
        for (int i = 0; i < candidates.Count; i++)
        {
            dist[i] = candidates[i].Normalized.Length <= ShortOption
                ? float.MaxValue
                : OcrWeightedDistance.Calculate(norm, candidates[i].Normalized, cutoff);
            if (best < 0 || dist[i] < dist[best])
                best = i;
        }
        if (best < 0 || dist[best] > limit)
            return false;
        for (int i = 0; i < candidates.Count; i++)
            if (i != best && dist[i] - dist[best] < RunnerUpMargin)
                return false;
        candidate = candidates[best];
        return true;
    }
}
