namespace GI_Subtitles.Services.Notices;

/// <summary>
/// Decides which notice startup shows: the news or the day's notice, and whether the news goes
/// to the tray toast.
/// </summary>
public static class StartNoticePlanner
{
    /// <summary>
    /// What the tray toast does with the news.
    /// </summary>
    public enum NewsTrayStep
    {
        /// <summary>Send the news toast.</summary>
        Send,
        /// <summary>The card already presented the news.</summary>
        CardSaidIt,
        /// <summary>There was nothing left to say.</summary>
        NothingLeft,
    }

    /// <summary>
    /// The news card when news waits and the window is shown; the news toast when the window is
    /// hidden and the tray has not told it yet; the day's notice otherwise.
    /// </summary>
    public static StartNoticeKind Pick(bool newsWaiting, bool windowShown, bool trayToldNews) =>
        newsWaiting
            ? (windowShown ? StartNoticeKind.NewsCard : trayToldNews ? StartNoticeKind.Day : StartNoticeKind.NewsTray)
            : StartNoticeKind.Day;

    /// <summary>Whether the news toast goes out, given whether the card presented it and how many rows are left.</summary>
    public static NewsTrayStep NewsTray(bool cardPresented, int rowsLeft) =>
        cardPresented ? NewsTrayStep.CardSaidIt : rowsLeft > 0 ? NewsTrayStep.Send : NewsTrayStep.NothingLeft;
}
