using System;
using System.Globalization;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Today;

/// <summary>
/// The Genshin server day, in one place.
///
/// The reset is a wall-clock time on the server at a fixed UTC offset, so the day rolls at the reset
/// hour all year round.
/// </summary>
public readonly record struct ServerDay(DayOfWeek Weekday, DateTimeOffset Start, DateTimeOffset Reset)
{
    /// <summary>
    /// Null when the registry has no entry for the farm game; every member below falls back to 0 in
    /// that case.
    /// </summary>
    private static GameResets Farm => GameRegistry.Current.Find(FarmCardSettings.GameId)?.Resets;

    /// <summary>Hour of the daily reset every Genshin server shares, 0 when no reset data is known.</summary>
    public static int ResetHour => Farm?.DailyHour ?? 0;

    public string Key(FarmServer server) => Key(OffsetOf(server), ResetHour);

    /// <summary>The server day with an explicit hour, which is how the countdowns step the day.</summary>
    public string Key(int offsetHours, int resetHour)
    {
        DateTimeOffset local = Start.ToOffset(TimeSpan.FromHours(offsetHours));
        // Undoing the reset hour maps times before the reset onto the previous date, so the key
        // changes only at the reset.
        return local.AddHours(-resetHour).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>The UTC offset of the given server, 0 when it is not known.</summary>
    public static int OffsetOf(FarmServer server) =>
        Farm?.Server(Id(server))?.UtcOffset ?? 0;

    /// <summary>Whatever the setting holds, Europe on a miss. A mistyped config must not break todos.
    /// TW, HK and MO ("sar") reset with Asia, at UTC+8.</summary>
    public static FarmServer Parse(string value) => value?.Trim().ToLowerInvariant() switch
    {
        "america" => FarmServer.America,
        "asia" or "sar" => FarmServer.Asia,
        _ => FarmServer.Europe
    };

    /// <summary>
    /// Lower-cased enum name, which must match the server ids in the reset data.
    /// </summary>
    public static string Id(FarmServer server) => server.ToString().ToLowerInvariant();

    public static ServerDay At(DateTimeOffset now, FarmServer server) => At(now, OffsetOf(server), ResetHour);

    public static ServerDay At(DateTimeOffset now, int offsetHours) => At(now, offsetHours, ResetHour);

    public static ServerDay At(DateTimeOffset now, int offsetHours, int resetHour)
    {
        // Shifting by the offset and back by the reset hour makes the calendar date the server
        // day. Offset 8 and hour 4 at 22:00 UTC gives 02:00 next day, so that day.
        DateTime server = now.UtcDateTime.AddHours(offsetHours - resetHour);
        // Start is that date's reset moment in UTC. With the values above, the next day at 00:00
        // minus 4 hours gives 20:00 UTC.
        DateTimeOffset start = new DateTimeOffset(server.Date.AddHours(resetHour - offsetHours), TimeSpan.Zero);
        return new ServerDay(server.DayOfWeek, start, start.AddDays(1));
    }

    /// <summary>The per-game shape, for a caller that already knows which game it is serving.</summary>
    public static ServerDay At(DateTimeOffset now, GameResets resets, GameResetServer server) =>
        At(now, server?.UtcOffset ?? 0, resets?.DailyHour ?? 0);

    /// <summary>The next weekly reset on the given, configurable weekday.</summary>
    public static DateTimeOffset NextWeekly(DateTimeOffset now, int offsetHours, int resetHour, int weeklyDay)
    {
        ServerDay day = At(now, offsetHours, resetHour);
        // Double modulo keeps the day count in 0..6 even when the weekday is earlier than today,
        // since C# % can be negative.
        int days = ((weeklyDay - (int)day.Weekday) % 7 + 7) % 7;
        // Zero means the reset is today, and today's reset has already passed because Start is the
        // current day's start, so the next one falls a week later.
        return day.Start.AddDays(days == 0 ? 7 : days);
    }
}
