namespace GI_Subtitles.Services.Translation;

/// <summary>The dialogue data the answer matcher reads option lines from.</summary>
public interface IGameDialogueContext
{
    /// <summary>The option lines spoken by <paramref name="roles"/> whose text matches
    /// <paramref name="text"/>, with their translations.</summary>
    IReadOnlyList<AnswerCandidate>? GetOptionLinesByText(string text, IReadOnlyList<string> roles,
        Dictionary<string, string>? translations);
}
