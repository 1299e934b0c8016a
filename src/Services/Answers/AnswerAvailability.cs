namespace GI_Subtitles.Services.Answers;

/// <summary>Whether the answer cells can be placed for a game and the client's shape.</summary>
public enum AnswerAvailability
{
    /// <summary>Usable measurements, checked for this shape.</summary>
    Available,

    /// <summary>The game has no usable measurements.</summary>
    NotForGame,

    /// <summary>The measurements were not checked for this shape.</summary>
    NotForShape,
}
