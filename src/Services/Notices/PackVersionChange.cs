namespace GI_Subtitles.Services.Notices;

/// <summary>
/// The subtitle pack behind one game crossed a game version (6.5 to 6.6, say) — the signal
/// the catch-up notice reads.
/// </summary>
/// <param name="Game">The game's wire id (its manifest id): what the notice keys and links by, and what release
/// notes name.</param>
/// <param name="Language">The subtitle language of the moved pack, told apart when a game has
/// several at once.</param>
/// <param name="FromVersion">The version the pack was compiled at.</param>
/// <param name="ToVersion">The version the pack is now compiled at, the one in the body.</param>
public sealed record PackVersionChange(string Game, string Language, string FromVersion, string ToVersion);
