namespace GI_Subtitles.Services.Notices
{
    /// <summary>
    /// One game's part of the day notice.
    /// </summary>
    /// <param name="Game">Its settings key.</param>
    /// <param name="GameName">Its display name.</param>
    /// <param name="Lines">The chores still to do, already named.</param>
    /// <param name="HasCard">
    /// Whether the game has a checklist card, or the notice is only reporting
    /// what its own app said and has nowhere to send the player.
    /// </param>
    public sealed record DayNoticeSection(string Game, string GameName,
        IReadOnlyList<string> Lines, bool HasCard);

    /// <summary>
    /// The wording of one notice.
    /// </summary>
    /// <param name="OpensCard">
    /// Whether <c>Body</c> is the instruction to open the checklist, which
    /// only works when a game has a card to open.
    /// </param>
    public sealed record DayNoticeText(string Title, string Body, bool OpensCard);
}
