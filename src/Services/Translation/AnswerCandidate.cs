namespace GI_Subtitles.Services.Translation;

/// <summary>One dialogue line an answer row may be: its node, English text, normalized form and
/// translation.</summary>
public readonly record struct AnswerCandidate(long NodeId, string EnText, string Normalized, string Translation);
