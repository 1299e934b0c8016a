namespace GI_Subtitles.Services.Community;

/// <summary>What <see cref="SuggestionRules.Check"/> finds wrong with a suggestion, if anything.</summary>
public enum SuggestionProblem
{
    /// <summary>Nothing: the suggestion keeps the line's rules.</summary>
    None,

    /// <summary>Nothing is left once cleaned.</summary>
    Empty,

    /// <summary>Longer than the line allows.</summary>
    TooLong,

    /// <summary>The markup matches but the line breaks do not.</summary>
    LineBreaks,

    /// <summary>The English's markup is not kept.</summary>
    Markup,

    /// <summary>Markup the English line does not have.</summary>
    ExtraMarkup,
}
