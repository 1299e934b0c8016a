/*
 * Reads and writes the guess-notice settings in Config under GuessNotify keys. Timing overrides
 * are read as JSON nodes into GuessPollPins, which GuessPollSchedule.Resolve combines with the
 * poll intervals a standing carries. Baselines are stored as a JSON string.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using GI_Subtitles.Core.Config;

namespace GI_Subtitles.Services.Guess;

public static class GuessNotifySettings
{
    public const string EnabledKey = "GuessNotify.Enabled";
    public const string LastShownDayKey = "GuessNotify.LastShownDay";
    public const string BaselineKey = "GuessNotify.Baseline";
    public const string StandingUrlKey = "GuessNotify.StandingUrl";
    public const string FirstDelaySecondsKey = "GuessNotify.FirstDelaySeconds";
    public const string PollMinutesKey = "GuessNotify.PollMinutes";
    public const string IdlePollMinutesKey = "GuessNotify.IdlePollMinutes";
    public const string NoSessionRecheckMinutesKey = "GuessNotify.NoSessionRecheckMinutes";
    public const string RetryMinutesKey = "GuessNotify.RetryMinutes";
    public const string GateRetrySecondsKey = "GuessNotify.GateRetrySeconds";

    public static GuessPollPins Pins => PinsFrom(key => Config.Has(key) ? Config.Get<JsonNode?>(key, null) : null);

    public static GuessPollSchedule Schedule(GuessStanding? standing) => GuessPollSchedule.Resolve(Pins, standing?.PollEvery, standing?.PollIdle);

    public static GuessPollPins PinsFrom(Func<string, JsonNode?> read)
    {
        int? Pin(string key) => Number(read(key));
        // RetryMinutes must be a JSON array; entries that are not numbers are dropped, and any
        // other shape gives null rather than an empty list.
        var retry = read(RetryMinutesKey) is JsonArray a ? a.Select(Number).Where(n => n.HasValue).Select(n => n!.Value).ToArray() : null;
        return new(Pin(FirstDelaySecondsKey), Pin(PollMinutesKey), Pin(IdlePollMinutesKey), Pin(NoSessionRecheckMinutesKey), retry, Pin(GateRetrySecondsKey));
    }

    private static int? Number(JsonNode? n)
    {
        if (n is not JsonValue v)
            return null;
        if (v.TryGetValue<int>(out var i))
            return i;
        // Non-integer numbers are rounded to even and clamped into int range, so 2.5 becomes 2 and
        // 1e12 becomes int.MaxValue; NaN, infinities, strings and booleans give null.
        return v.TryGetValue<double>(out var d) && double.IsFinite(d) ? (int)Math.Clamp(Math.Round(d), int.MinValue, int.MaxValue) : null;
    }

    public static event Action? EnabledChanged;

    public static bool Enabled
    {
        get => Config.Get(EnabledKey, true);
        set
        {
            // Skips only when the key is already stored with this value; an absent key is always
            // written, and the event fires, even when the value is the default true.
            if (Config.Get(EnabledKey, true) == value && Config.Has(EnabledKey))
                return;
            Config.Set(EnabledKey, value);
            EnabledChanged?.Invoke();
        }
    }

    public static string? LastShownDay
    {
        get => Config.Get<string?>(LastShownDayKey, null);
        set => Config.Set(LastShownDayKey, value);
    }

    public static GuessBaselines Baselines
    {
        get => GuessBaselines.Parse(Config.Get<string?>(BaselineKey, null));
        // Assigning null stores the empty baselines' JSON rather than removing the key.
        set => Config.Set(BaselineKey, (value ?? GuessBaselines.Empty).ToJson());
    }

    public static string? StandingUrlOverride => null;

    internal static bool IsAllowedFixtureUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u))
            return false;
        if (u.Scheme == Uri.UriSchemeHttps)
            return true;
        // Any https URL passes; plain http passes only for a loopback host, and relative or
        // unparsable strings fail.
        return u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;
    }

    /// <summary>
    /// The invariant culture keeps the day as digits in yyyy-MM-dd order, so an ordinal comparison
    /// of two days matches their calendar order.
    /// </summary>
    public static string Today(DateTime localNow) => localNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
