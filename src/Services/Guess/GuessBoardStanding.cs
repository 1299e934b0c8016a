using System;

namespace GI_Subtitles.Services.Guess;

/// <summary>One row of the leaderboard window around the player: Tag is the
/// player's profile tag; Hidden is the server-side "don't share" flag.</summary>
public sealed record GuessNeighbour(int Rank, string Name, string Tag, bool Hidden,
    int Points, int Gap);

/// <summary>The member's last Score that changed their points: rank, points
/// and when it happened.</summary>
public sealed record GuessPlace(int Rank, int Points, DateTimeOffset At);

/// <summary>The player's standing on the ranking table plus the rows
/// directly above and below.</summary>
public sealed record GuessBoardStanding(int Rank, int Points, int Players,
    GuessNeighbour? Above, GuessNeighbour? Below)
{
    /// <summary>
    /// Null when there is no such score to show.
    /// </summary>
    public GuessPlace? LastScored { get; init; }

    /// <summary>The gap to the rank above, when known.</summary>
    public int? Ahead { get; init; }
}
