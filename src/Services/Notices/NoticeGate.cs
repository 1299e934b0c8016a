using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Guess;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace GI_Subtitles.Services.Notices;

/// <summary>
/// What is on screen when a notice asks to be shown: whether the app is translating, whether a
/// game is in front, and what Windows says about notifications.
/// </summary>
/// <param name="Translating">Whether the app is translating what is on screen right now.</param>
/// <param name="GameInFront">Whether a game window is in front.</param>
/// <param name="Quns">The Windows notification state; 5 (accepts notifications) when nothing asks for quiet.</param>
public readonly record struct NoticeScreen(bool Translating, bool GameInFront, int Quns)
{
    /// <summary>What the computer is at this moment.</summary>
    public static NoticeScreen Read(bool translating)
        => new(translating, GuessNoticeGate.AnyGameInFront(), GuessNoticeGate.QueryNotificationState());
}

/// <inheritdoc cref="INoticeLedger"/>
public sealed class ConfigNoticeLedger : INoticeLedger
{
    /// <inheritdoc cref="INoticeLedger.MaxPerDay"/>
    public int MaxPerDay => Math.Clamp(Config.Get(NoticeGate.MaxPerDayKey, NoticeGate.DefaultMaxPerDay),
        NoticeGate.MinMaxPerDay, NoticeGate.MaxMaxPerDay);

    /// <inheritdoc cref="INoticeLedger.Gap"/>
    public TimeSpan Gap => TimeSpan.FromSeconds(Math.Clamp(
        Config.Get(NoticeGate.GapSecondsKey, NoticeGate.DefaultGapSeconds),
        0, NoticeGate.MaxGapSeconds));

    /// <inheritdoc cref="INoticeLedger.Day"/>
    public string Day => Config.Get<string>(NoticeGate.DayKey, null);

    /// <inheritdoc cref="INoticeLedger.Count"/>
    public int Count => Math.Max(0, Config.Get(NoticeGate.CountKey, 0));

    /// <inheritdoc cref="INoticeLedger.Save(string, int)"/>
    public void Save(string day, int count)
        => Config.SetMany(new Dictionary<string, object> { [NoticeGate.DayKey] = day, [NoticeGate.CountKey] = count });
}

/// <summary>
/// How many pop-ups, and how often, the computer may put on screen — one place every notice
/// asks, so the same questions are not asked by copies that drift apart.
/// </summary>
public sealed class NoticeGate
{
    /// <summary>The key the day's limit lives in.</summary>
    public const string MaxPerDayKey = "Notices.MaxPerDay";

    /// <summary>The limit's default: two pop-ups a day.</summary>
    public const int DefaultMaxPerDay = 2;

    /// <summary>The lowest limit: zero — no pop-ups at all.</summary>
    public const int MinMaxPerDay = 0;

    /// <summary>The highest limit a configured value is clamped to.</summary>
    public const int MaxMaxPerDay = 20;

    /// <summary>The key the wait between pop-ups lives in, in seconds.</summary>
    public const string GapSecondsKey = "Notices.GapSeconds";

    /// <summary>The wait's default: forty-five seconds.</summary>
    public const int DefaultGapSeconds = 45;

    /// <summary>The wait's ceiling: ten minutes.</summary>
    public const int MaxGapSeconds = 600;

    /// <summary>The key a counted day belongs to.</summary>
    public const string DayKey = "Notices.Day";

    /// <summary>The key a counted day's running total belongs to.</summary>
    public const string CountKey = "Notices.ShownToday";

    // Windows' notification state when it accepts notifications (QUNS_ACCEPTS_NOTIFICATIONS).
    private const int AcceptsNotifications = 5;

    /// <summary>
    /// How long a waiting kind stays marked as waiting. The mark is dropped when the kind is shown,
    /// withdrawn, or asks again and is not told to wait.
    /// </summary>
    public static readonly TimeSpan WaitingFor = TimeSpan.FromMinutes(5);

    /// <summary>The live instance over the shared config file.</summary>
    public static NoticeGate Default { get; } = new(new ConfigNoticeLedger());

    private readonly INoticeLedger _ledger;
    private readonly object _lock = new();

    // When each kind was last asked about and told to wait.
    private readonly Dictionary<NoticeKind, DateTimeOffset> _waiting = new();

    // When the last pop-up appeared — the beginning of Gap, whichever edge raised it.
    private DateTimeOffset? _lastShown;

    /// <summary>The gate over one ledger — the shared config file in the app.</summary>
    public NoticeGate(INoticeLedger ledger)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
    }

    /// <summary>The day <paramref name="now"/> falls on, reckoned on the local calendar.</summary>
    public static string DayOf(DateTimeOffset now) => now.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The order of questions: the kind's own switch, whether the kind was already shown today,
    /// the day's limit, then the screen — translating, a game in front, Windows asking for quiet —
    /// then a higher kind waiting, and last the gap since the previous pop-up.
    /// </summary>
    public static NoticeGateResult Check(bool kindEnabled, bool kindShownToday, int shownToday, int maxPerDay,
        NoticeScreen screen, bool higherWaits, bool tooSoon)
    {
        // The order matters: the cheap "no" answers come before the screen, and the gap is checked
        // last so a wait on screen takes precedence over too soon.
        if (!kindEnabled) return NoticeGateResult.Disabled;
        if (kindShownToday) return NoticeGateResult.KindShownToday;
        // A limit of zero makes every ask CapReached.
        if (shownToday >= maxPerDay) return NoticeGateResult.CapReached;
        if (screen.Translating) return NoticeGateResult.Translating;
        if (screen.GameInFront) return NoticeGateResult.GameInFront;
        // Any Windows state other than accepting notifications is taken as a request for quiet.
        if (screen.Quns != AcceptsNotifications) return NoticeGateResult.WindowsBusy;
        if (higherWaits) return NoticeGateResult.Outranked;
        if (tooSoon) return NoticeGateResult.TooSoon;
        return NoticeGateResult.Show;
    }

    /// <summary>True for the answers that mean "not now" rather than "no" — the kind is marked waiting.</summary>
    public static bool IsWait(NoticeGateResult r) => r is NoticeGateResult.Translating
        or NoticeGateResult.GameInFront or NoticeGateResult.WindowsBusy or NoticeGateResult.Outranked
        or NoticeGateResult.TooSoon;

    /// <summary>
    /// Asks on behalf of <paramref name="kind"/> whether a pop-up may be shown now. The screen is
    /// only looked at when the kind is enabled, not yet shown today, and the day's limit is not
    /// met. An answer to wait marks the kind as waiting; any other answer clears the mark.
    /// </summary>
    public NoticeGateResult Ask(NoticeKind kind, bool kindEnabled, bool kindShownToday, DateTimeOffset now,
        Func<NoticeScreen> screen)
    {
        lock (_lock)
        {
            var shownToday = ShownTodayLocked(now);
            var maxPerDay = _ledger.MaxPerDay;
            // The screen is read only when one of the earlier answers cannot already settle the
            // ask, so a "no" never touches the foreground window or Windows.
            var sees = kindEnabled && !kindShownToday && shownToday < maxPerDay && screen != null
                ? screen()
                : new NoticeScreen(false, false, AcceptsNotifications);
            // A last-shown time in the future (a clock moved back) is not treated as too soon.
            var tooSoon = _lastShown is { } shown && now >= shown && now - shown < _ledger.Gap;
            var result = Check(kindEnabled, kindShownToday, shownToday, maxPerDay, sees,
                HigherWaitsLocked(kind, now), tooSoon);
            // A wait answer stamps the kind, which outranks lower kinds for up to WaitingFor; any
            // other answer clears it.
            if (IsWait(result)) _waiting[kind] = now;
            else _waiting.Remove(kind);
            return result;
        }
    }

    /// <summary>
    /// Counts one pop-up as seen — stamps the calendar day, the day's running total, and
    /// the last-seen time, and clears the kind's waiting mark.
    /// </summary>
    public void Shown(NoticeKind kind, DateTimeOffset now)
    {
        lock (_lock)
        {
            // The count is taken from the stamped day, so the first pop-up of a new day saves 1,
            // not yesterday's total plus one.
            _ledger.Save(DayOf(now), ShownTodayLocked(now) + 1);
            _lastShown = now;
            _waiting.Remove(kind);
        }
    }

    /// <summary>
    /// Forgets that <paramref name="kind"/> is waiting, without a stamp against the calendar day.
    /// </summary>
    public void Withdraw(NoticeKind kind)
    {
        lock (_lock)
        {
            _waiting.Remove(kind);
        }
    }

    /// <summary>How many pop-ups have been seen today.</summary>
    public int ShownToday(DateTimeOffset now)
    {
        lock (_lock)
        {
            return ShownTodayLocked(now);
        }
    }

    /// <summary>Whether <paramref name="kind"/> is marked waiting as <paramref name="now"/> stands — for the tests more than the edges, which learn what they need from Ask's own answer.</summary>
    public bool IsWaiting(NoticeKind kind, DateTimeOffset now)
    {
        lock (_lock)
        {
            return _waiting.TryGetValue(kind, out var since) && StillWaits(since, now);
        }
    }

    // Whatever calendar day is not the stamped one is today's zero — a fresh day, and a first run.
    private int ShownTodayLocked(DateTimeOffset now)
        => string.Equals(_ledger.Day, DayOf(now), StringComparison.Ordinal) ? _ledger.Count : 0;

    // Whether a kind ranked above this one (a lower value) is marked waiting and still fresh.
    private bool HigherWaitsLocked(NoticeKind kind, DateTimeOffset now)
    {
        foreach (var (other, since) in _waiting)
        {
            // Lower enum values rank higher; a stale or future-dated mark does not block.
            if (other < kind && StillWaits(since, now)) return true;
        }

        return false;
    }

    // A mark that lies in the future (a clock moved back) or is older than WaitingFor no longer waits.
    private static bool StillWaits(DateTimeOffset askedAt, DateTimeOffset now)
        => now >= askedAt && now - askedAt < WaitingFor;
}
