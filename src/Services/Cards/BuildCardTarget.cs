namespace GI_Subtitles.Services.Cards;

/// <summary>
/// What a build card opens: the link, the UID it was built for, where that UID came from, and
/// the outcome of the screen read when one was made.
/// </summary>
public readonly record struct BuildCardTarget(string Url, string Uid, UidSource Source, UidReadOutcome? ReadOutcome = null);

/// <summary>The card's decision: which UID to build for and the link to open.</summary>
public static class BuildCardEntry
{
    /// <summary>
    /// Uses the stored UID when there is one; else, for a game that has a card, reads the UID
    /// off the screen and uses it only when the memory accepts it. The link is built from the
    /// game, the UID (if any) and the UI language.
    /// </summary>
    public static async Task<BuildCardTarget> ResolveAsync(string gameId, string uiLanguage, Func<Task<UidReadResult>> readFromScreen)
    {
        var game = BuildCardLink.CardGame(gameId);
        var uid = BuildCardMemory.Recall(gameId);
        var source = uid is null ? UidSource.None : UidSource.Stored;
        UidReadOutcome? readOutcome = null;
        if (uid is null && game is not null && readFromScreen is not null)
        {
            // The read's outcome is passed back even when its UID is refused, so the caller can
            // say why.
            var result = await readFromScreen();
            readOutcome = result.Outcome;
            // The screen UID is used only if the memory accepts and stores it; otherwise the link
            // is built without a UID.
            if (BuildCardMemory.Remember(gameId, result.Uid))
            {
                uid = result.Uid;
                source = UidSource.Screen;
            }
        }
        // When the game has no card, no screen read is made and a stored UID is still passed on.
        return new BuildCardTarget(BuildCardLink.Url(game, uid, uiLanguage), uid, source, readOutcome);
    }
}
