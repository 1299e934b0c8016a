namespace GI_Subtitles.Services.Notices.WhatsNew;

/// <summary>
/// Which features the question-level entries ask about, as one list.
/// </summary>
public static class WhatsNewFeatures
{
    /// <summary>
    /// These strings are stored in the config as "feature=answer", so changing one loses the
    /// answers already given for it.
    /// </summary>
    public const string StaminaNotice = "stamina-notice";
    public const string StartWithWindows = "start-with-windows";
    public const string ShowInRecordings = "show-in-recordings";

    /// <summary>
    /// The day note, asked once for the whole day feature rather than once per flag.
    /// </summary>
    public const string DayNotice = "day-notice";

    /// <summary>
    /// The in-game screens, asked once for all of them, for the same reason
    /// <see cref="DayNotice"/> is.
    /// </summary>
    public const string InGameHints = "in-game-hints";

    /// <summary>Every feature an entry may name.</summary>
    public static readonly IReadOnlyCollection<string> Known =
        new HashSet<string>(StringComparer.Ordinal)
        {
            StaminaNotice, StartWithWindows, ShowInRecordings, DayNotice, InGameHints
        };
}
