/*
 * Builds the user-facing stamina text: a rounded duration, a moment phrased relative to today, and
 * a full or almost-full notice. Notice reads the current value and the fill time from
 * StaminaClock, then passes that time through Moment. Every sentence template comes from the
 * lookup, with its English fallback used as the default, and is formatted with the given culture.
 */
namespace GI_Subtitles.Services.Stamina;

/// <summary>
/// Turns the stamina model into sentences. Localised words go through one parameter,
/// the lookup, which takes a key and a fallback text. The culture is a parameter too,
/// never implicit.
/// </summary>
public static class StaminaText
{
    /// <summary>"9 h 4 min": the largest two parts, each followed by its unit.</summary>
    public static string Duration(TimeSpan span, Func<string, string, string> l)
    {
        // Rounds up to whole minutes, and negative spans become zero. For example, 9 h 3 min 10 s
        // is 543.17 minutes, which rounds up to 544.
        long minutes = Math.Max(0, (long)Math.Ceiling(span.TotalMinutes));
        // For 544 minutes, d = 0, h = 9 and m = 4, giving "9 h 4 min".
        long d = minutes / 1440, h = minutes % 1440 / 60, m = minutes % 60;
        string day = l("Stamina_Unit_Day", "d"), hour = l("Stamina_Unit_Hour", "h"), min = l("Stamina_Unit_Minute", "min");
        // Once days are shown, minutes are dropped, so 1 day 0 h 30 min prints as "1 d".
        if (d > 0)
            return h > 0 ? $"{d} {day} {h} {hour}" : $"{d} {day}";
        if (h > 0)
            return m > 0 ? $"{h} {hour} {m} {min}" : $"{h} {hour}";
        return $"{m} {min}";
    }

    /// <summary>"at 18:17" / "tomorrow at 06:05" / "on 14 July at 09:30" — in the local time zone.</summary>
    public static string Moment(
        DateTimeOffset moment, DateTimeOffset now, Func<string, string, string> l, System.Globalization.CultureInfo culture)
    {
        var local = moment.ToLocalTime().DateTime;
        var today = now.ToLocalTime().Date;
        string time = local.ToString("t", culture);
        // Compares calendar dates rather than elapsed hours: a moment at 00:10 seen at 23:50 the
        // day before counts as 1, so it reads "tomorrow". Gaps of two or more days, in either
        // direction, use the day-and-month form.
        return (local.Date - today).Days switch
        {
            0 => string.Format(culture, l("Stamina_At", "at {0}"), time),
            1 => string.Format(culture, l("Stamina_Tomorrow", "tomorrow at {0}"), time),
            -1 => string.Format(culture, l("Stamina_Yesterday", "yesterday at {0}"), time),
            _ => string.Format(culture, l("Stamina_OnDay", "on {0} at {1}"), local.ToString("m", culture), time),
        };
    }

    public static StaminaNoticeText Notice(
        Games.GameStamina stamina, StaminaReading reading, DateTimeOffset now, Func<string, string, string> l,
        System.Globalization.CultureInfo culture)
    {
        int current = StaminaClock.ValueAt(stamina, reading, now);
        var fullAt = StaminaClock.FullAt(stamina, reading);

        // At or above Max, the notice is the full one; any lower value produces the almost-full
        // text, however far from full it is.
        if (current >= stamina.Max)
        {
            // A null or blank reserve name selects the body without a reserve.
            string body = string.IsNullOrWhiteSpace(stamina.Reserve?.Name)
                ? string.Format(culture, l("Stamina_Notice_Full_Body", "{0}/{1}. It filled {2}; anything more is lost until you spend some."),
                    current, stamina.Max, Moment(fullAt, now, l, culture))
                : string.Format(culture, l("Stamina_Notice_Full_Body_Reserve", "{0}/{1}. It filled {2}; what comes next goes to {3}, slower, until that is full too."),
                    current, stamina.Max, Moment(fullAt, now, l, culture), stamina.Reserve!.Name);
            return new StaminaNoticeText(
                string.Format(culture, l("Stamina_Notice_Full_Title", "{0} is full"), stamina.Name), body);
        }

        return new StaminaNoticeText(
            string.Format(culture, l("Stamina_Notice_Almost_Title", "{0} is almost full"), stamina.Name),
            string.Format(culture, l("Stamina_Notice_Almost_Body", "About {0}/{1} now, full {2}."),
                current, stamina.Max, Moment(fullAt, now, l, culture)));
    }
}
