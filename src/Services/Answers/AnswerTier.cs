namespace GI_Subtitles.Services.Answers;

/// <summary>Which source resolved an answer row.</summary>
public enum AnswerTier
{
    /// <summary>Nothing matched.</summary>
    None,

    /// <summary>A unique exact hit in the pack.</summary>
    PackExact,

    /// <summary>A candidate from the dialogue graph.</summary>
    Graph,

    /// <summary>An option line with the same text.</summary>
    OptionExact,
}
