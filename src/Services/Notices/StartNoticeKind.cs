namespace GI_Subtitles.Services.Notices;

/// <summary>Which notice startup shows, as <see cref="StartNoticePlanner.Pick"/> decides.</summary>
public enum StartNoticeKind
{
    /// <summary>The day's notice.</summary>
    Day,

    /// <summary>The news, on the card in the shown window.</summary>
    NewsCard,

    /// <summary>The news, as the tray toast.</summary>
    NewsTray,
}
