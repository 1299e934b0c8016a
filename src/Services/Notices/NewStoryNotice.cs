/// What a "new story" notice is about: one game's release crossed a game version.
namespace GI_Subtitles.Services.Notices;

/// <param name="Game">The game's wire id, lower case; the copy looks its name up.</param>
/// <param name="Version">The version the game crossed to — its major and minor only, never a
/// patch.</param>
/// <param name="RaisedAt">When the crossing was detected.</param>
public sealed record NewStoryNotice(string Game, GameVersion Version, DateTimeOffset RaisedAt)
{
    /// The notice's identity.
    public string Id => NewStoryRules.IdOf(Game, Version);

    /// The what's-new page this notice opens —
    /// `{name}-{major}-{minor}`, lower case. One page per story, never a page per patch.
    public string PageSlug => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                             $"{Game.ToLowerInvariant()}-{Version.Major}-{Version.Minor}");
}
