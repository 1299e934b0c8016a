using System.Globalization;

namespace GI_Subtitles.Services.Codes;

/// <summary>The words a code's dates are shown with.</summary>
/// <param name="Added">"Added {0}" with the day the code was first seen.</param>
/// <param name="Listed">"On the list since {0}" for a code first seen with the list's own first check.</param>
/// <param name="Until">"valid until {0}" with an expiring code's end date.</param>
/// <param name="NoEnd">"no end date announced" where none was given.</param>
/// <param name="EndsIn">"Ends in {0}", the countdown of a code ending soon.</param>
/// <param name="Days">The countdown's days in the plural forms one|few|many.</param>
public sealed record CodeDateWords(
    string Added,
    string Listed,
    string Until,
    string NoEnd,
    string EndsIn,
    string Days)
{
    /// <summary>The English words.</summary>
    public static readonly CodeDateWords English = new(
        "Added {0}", "On the list since {0}", "valid until {0}", "no end date announced", "Ends in {0}", "{0} day|{0} days|{0} days");
}

/// <summary>
/// Dates of redeem codes: when each one got onto the list, when it ends, what is new, what is about to end, and the order to show them in.
/// <para/>
/// Nothing here reads a clock on its own. Every method that needs the date takes "now" from its caller.
/// </summary>
public static class CodeDates
{
    /// <summary>48 hours: a code younger than this is new, and one that ends within this is ending soon.</summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromHours(48);
    public static readonly TimeSpan EndsSoonWithin = TimeSpan.FromHours(48);
    /// <summary>One hour. A code first seen within this of the list's start reads "Listed" rather than "Added".</summary>
    public static readonly TimeSpan FirstCheckWindow = TimeSpan.FromHours(1);

    /// <summary>
    /// When this list was first seen: its recorded <c>ListedSince</c> when it has one, else the earliest day one of its active codes was first
    /// seen, else <c>null</c>.
    /// </summary>
    public static DateTimeOffset? ListStart(RedeemCodeList? list)
    {
        if (list == null)
            return null;
        // A recorded start takes precedence over one derived from the codes, even when a code was
        // seen earlier.
        if (list.ListedSince is { } recorded)
            return list.ListedSince;
        var days = list.Active.Where(c => c.FirstSeen != null).Select(c => c.FirstSeen!.Value).ToList();
        return days.Count > 0 ? days.Min() : null;
    }

    /// <summary>
    /// <c>true</c> when the code was first seen less than <see cref="FirstCheckWindow"/> after <paramref name="since"/> (or before it).
    /// </summary>
    public static bool FromFirstCheck(RedeemCode? code, DateTimeOffset? since)
        => since != null && code?.FirstSeen is { } seen && seen - since.Value < FirstCheckWindow;

    /// <summary>First seen less than <b>48 hours</b> ago, and not with the list's first check.</summary>
    public static bool IsNew(RedeemCode code, DateTimeOffset now, DateTimeOffset? since)
        => code?.FirstSeen is { } seen && seen <= now && now - seen < FreshFor
           && !FromFirstCheck(code, since);

    /// <summary>An expiring code whose end is still ahead and within <see cref="EndsSoonWithin"/>.</summary>
    public static bool EndsSoon(RedeemCode code, DateTimeOffset now)
        => code?.ExpiresAt is { } end && end > now && end - now <= EndsSoonWithin;

    /// <summary>
    /// The display order: codes ending soon first, by the moment they end; then the rest, most recently first seen first; ties by code.
    /// </summary>
    public static IReadOnlyList<RedeemCode> Order(IEnumerable<RedeemCode> active, DateTimeOffset now)
        => (active ?? Enumerable.Empty<RedeemCode>()).OrderBy(c => EndsSoon(c, now) ? 0 : 1)
            .ThenBy(c => EndsSoon(c, now) ? c.ExpiresAt!.Value.UtcTicks : -(c.FirstSeen ?? DateTimeOffset.MinValue).UtcTicks)
            .ThenBy(c => c.Code, StringComparer.Ordinal)
            .ToList();

    // The day is read in the given zone, else on this machine; the year is left out within the current year.

    public static string Day(DateTimeOffset at, DateTimeOffset now, CultureInfo culture, TimeZoneInfo? zone)
    {
        var local = TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local);
        bool sameYear = local.Year == TimeZoneInfo.ConvertTime(now, zone ?? TimeZoneInfo.Local).Year;
        return local.ToString(sameYear ? "d MMMM" : "d MMMM yyyy", culture);
    }

    /// <summary>The day and the clock time.</summary>
    public static string DayTime(DateTimeOffset at, DateTimeOffset now, CultureInfo culture, TimeZoneInfo? zone)
        => Day(at, now, culture, zone) + ", " + TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local).ToString("t", culture);

    // Under an hour: minutes rounded up, at least one. Otherwise whole hours rounded down, shown as days and hours.
    public static string Countdown(TimeSpan left, CodeDateWords? words, CultureInfo culture)
    {
        // Rounding up keeps an unexpired code from showing 0 min. For example, 90 seconds shows as
        // 2 min.
        if (left < TimeSpan.FromHours(1))
            return $"{Math.Max(1, (long)Math.Ceiling(left.TotalMinutes))} min";
        // Whole hours are rounded down. For example, 49h59m left gives 49 hours, which shows as 2
        // days and 1 h.
        long hours = (long)Math.Floor(left.TotalHours);
        long days = hours / 24, spare = hours % 24;
        if (days == 0)
            return $"{spare} h";
        string span = Views.Shell.Plural.Format((words ?? CodeDateWords.English).Days, days, culture);
        return spare > 0 ? $"{span} {spare} h" : span;
    }

    /// <summary>
    /// The "Ends in …" sentence for a code ending soon, or <c>null</c> when it does not end soon.
    /// </summary>
    public static string? EndsIn(RedeemCode code, DateTimeOffset now, CodeDateWords? words, CultureInfo culture)
        => !EndsSoon(code, now)
            ? null
            : string.Format(culture, (words ?? CodeDateWords.English).EndsIn, Countdown(code.ExpiresAt!.Value - now, words, culture));

    /// <summary>
    /// The day the code was added or listed, when known, and either the day and time it ends or that no end date was announced, joined.
    /// </summary>
    public static string Line(RedeemCode code, DateTimeOffset now, DateTimeOffset? since, CodeDateWords? words, CultureInfo culture, TimeZoneInfo? zone = null)
    {
        if (code == null)
            return string.Empty;
        words ??= CodeDateWords.English;
        culture ??= CultureInfo.CurrentUICulture;

        var parts = new List<string>(2);
        if (code.FirstSeen is { } seen)
            parts.Add(string.Format(culture, FromFirstCheck(code, since) ? words.Listed : words.Added, Day(seen, now, culture, zone)));
        parts.Add(code.ExpiresAt is { } end
            ? string.Format(culture, words.Until, DayTime(end, now, culture, zone))
            : words.NoEnd);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The next moment this code's displayed state changes: the end of its new period, its first-seen moment if still ahead, and for an
    /// expiring code either the next step of its countdown or the moment it starts ending soon. Null when nothing lies ahead.
    /// </summary>
    public static DateTimeOffset? NextChange(RedeemCode code, DateTimeOffset now, DateTimeOffset? since)
    {
        if (code == null)
            return null;
        DateTimeOffset? next = null;
        void Take(DateTimeOffset at)
        {
            if (at > now && (next == null || at < next))
                next = at;
        }

        // A code that is new changes when its 48 hours end. A code dated in the future changes
        // when it arrives, unless it falls in the first check, which keeps it from ever turning
        // new.
        if (IsNew(code, now, since))
            Take(code.FirstSeen!.Value + FreshFor);
        else if (code.FirstSeen is { } dated && dated > now && !FromFirstCheck(code, since))
            Take(dated);
        if (code.ExpiresAt is { } expires && expires > now)
        {
            if (EndsSoon(code, now))
            {
                // Hours are rounded down, so they change just after a whole hour; minutes are rounded up, so they change on the whole minute.
                var left = expires - now;
                long crossing;
                if (left >= TimeSpan.FromHours(1))
                    crossing = left.Ticks % TimeSpan.FromHours(1).Ticks + 1;
                else
                {
                    long spare = left.Ticks % TimeSpan.FromMinutes(1).Ticks;
                    // On an exact minute the next change is a full minute away. For example,
                    // 10m30s left shows 11 min and changes in 30s, to 10 min.
                    crossing = spare == 0 ? TimeSpan.FromMinutes(1).Ticks : spare;
                }
                Take(now + TimeSpan.FromTicks(crossing));
            }
            else
                Take(expires - EndsSoonWithin);
        }
        return next;
    }
}
