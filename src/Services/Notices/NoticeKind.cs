namespace GI_Subtitles.Services.Notices;

/// <summary>
/// Which notice asks <see cref="NoticeGate"/>. Lower values rank higher: a waiting kind holds back
/// every kind after it.
/// </summary>
public enum NoticeKind
{
    /// <summary>Stamina about to fill: what isn't spent is lost, so it goes first.</summary>
    Stamina,

    /// <summary>Passed in the guess game: it lapses with the day.</summary>
    Guess,

    /// <summary>A new story in the translation: fresh for fourteen days.</summary>
    NewStory,

    /// <summary>What's new in Kaption, by the tray when the window was not shown.</summary>
    News,

    /// <summary>The day notice: it waits while any other does.</summary>
    Day,
}
