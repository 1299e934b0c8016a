namespace GI_Subtitles.Services.Notices.WhatsNew;

/// <summary>
/// What an entry can be gated on besides its feature - the same words the
/// catalogue file uses.
/// </summary>
public static class WhatsNewRequirements
{
    /// <summary>
    /// Needs a game that can answer what a stamina screen shows.
    /// </summary>
    public const string StaminaScreen = "stamina-screen";

    /// <summary>
    /// Needs a game whose forecast exists to be turned into a reminder.
    /// </summary>
    public const string TodayCard = "today-card";

    /// <summary>Every requirement an entry may name.</summary>
    public static readonly IReadOnlyCollection<string> Known =
        new HashSet<string>(StringComparer.Ordinal) { StaminaScreen, TodayCard };
}

/// <summary>
/// What an entry's action can name.
/// </summary>
public static class WhatsNewActions
{
    /// <summary>Turn Today's day note on, and open the tab it is about.</summary>
    public const string TodayCard = "today-card";

    /// <summary>Every action an entry may name.</summary>
    public static readonly IReadOnlyCollection<string> Known =
        new HashSet<string>(StringComparer.Ordinal) { TodayCard };
}
