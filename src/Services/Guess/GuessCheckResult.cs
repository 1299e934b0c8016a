namespace GI_Subtitles.Services.Guess;

/// <summary>
///     What one read found on one watched board, as <see cref="GuessOvertakeRule.Evaluate" /> tells it in
///     <see cref="GuessBoardCheck" />.
/// </summary>
public enum GuessCheckResult
{
    /// <summary>The player has no place on the board.</summary>
    NoPlace,

    /// <summary>A stale copy of the answer, skipped.</summary>
    StaleCopy,

    /// <summary>The first place seen, kept as the start.</summary>
    First,

    /// <summary>No points yet.</summary>
    NoPoints,

    /// <summary>The player's own points fell (a void); the reference is re-based.</summary>
    OwnPointsFell,

    /// <summary>The player was passed.</summary>
    Passed,

    /// <summary>Lower on tie-breaks only; the reference is kept.</summary>
    TieBreak,

    /// <summary>Nothing new.</summary>
    NothingNew
}
