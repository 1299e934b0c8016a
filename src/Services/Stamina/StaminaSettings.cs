using System.Globalization;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Assist;

namespace GI_Subtitles.Services.Stamina;

/// <summary>
/// User-facing stamina settings, and the last accepted reading per game.
/// </summary>
public static class StaminaSettings
{
    public const string EnabledKey = "Stamina.Enabled";
    public const string NoticeKey = "Stamina.Notice";
    public const string NoticeLeadMinutesKey = "Stamina.NoticeLeadMinutes";
    /// <summary>How long to wait before trying again.</summary>
    public const string GateRetrySecondsKey = "Stamina.GateRetrySeconds";
    public const string SaveSamplesKey = "Stamina.SaveSamples";
    public const string SampleLimitKey = "Stamina.SampleLimit";

    /// <summary>The last accepted reading, per game - so a restart is not a reset.</summary>
    private const string ReadingKeyPrefix = "Stamina.Reading.";
    /// <summary>Whether the notice is armed, per game.</summary>
    private const string ArmedKeyPrefix = "Stamina.NoticeArmed.";
    /// <summary>When the accepted reading was read, per game.</summary>
    private const string SeenKeyPrefix = "Stamina.Seen.";

    public const int DefaultNoticeLeadMinutes = 30;
    public const int MinNoticeLeadMinutes = 0;
    public const int MaxNoticeLeadMinutes = 600;

    public const int DefaultGateRetrySeconds = 60;
    public const int MinGateRetrySeconds = 15;
    public const int MaxGateRetrySeconds = 3600;

    public const int DefaultSampleLimit = 200;
    public const int MinSampleLimit = 10;
    public const int MaxSampleLimit = 5000;

    /// <summary>Raised when a setting changes or a game's stored data is forgotten.</summary>
    public static event Action? Changed;

    public static bool Enabled
    {
        // Off until turned on.
        get => Config.Get<bool>(EnabledKey, false);
        set
        {
            // An unchanged value writes nothing and raises no event.
            if (Config.Get<bool>(EnabledKey, false) == value) return;
            Config.Set(EnabledKey, value);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// On by default. The setter still writes a value equal to the default when none is stored, so
    /// the choice is kept explicitly.
    /// </summary>
    public static bool Notice
    {
        get => Config.Get<bool>(NoticeKey, true);
        set
        {
            // Skips the write only when the value is already stored; an unstored default is
            // written once to pin the choice.
            if (Config.Get<bool>(NoticeKey, true) == value && Config.Has(NoticeKey)) return;
            Config.Set(NoticeKey, value);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// A stored value outside 0 to 600 minutes is clamped, never rejected, so the lead is always in
    /// range.
    /// </summary>
    public static TimeSpan NoticeLead
        => TimeSpan.FromMinutes(Math.Clamp(
            Config.Get(NoticeLeadMinutesKey, DefaultNoticeLeadMinutes),
            MinNoticeLeadMinutes, MaxNoticeLeadMinutes));

    /// <summary>
    /// Clamped to 15 seconds through one hour, e.g. a stored 5 becomes 15.
    /// </summary>
    public static TimeSpan GateRetry => TimeSpan.FromSeconds(Math.Clamp(
        Config.Get(GateRetrySecondsKey, DefaultGateRetrySeconds),
        MinGateRetrySeconds, MaxGateRetrySeconds));

    /// <summary>The same switch the assist samples use.</summary>
    public static bool SaveSamples => AssistSettings.SaveSamples;

    /// <summary>
    /// Clamped to 10 through 5000 files.
    /// </summary>
    public static int SampleLimit => Math.Clamp(
        Config.Get(SampleLimitKey, DefaultSampleLimit), MinSampleLimit, MaxSampleLimit);

    /// <summary>
    /// The reading last accepted for this game, or <see langword="null"/> when none is stored or it
    /// does not parse.
    /// </summary>
    public static StaminaReading? LoadReading(string? wireId)
    {
        if (string.IsNullOrEmpty(wireId)) return null;
        // A missing or malformed stored string gives null rather than an exception.
        return ParseReading(Config.Get<string?>(ReadingKeyPrefix + wireId, null));
    }

    public static void SaveReading(string? wireId, StaminaReading? reading)
    {
        if (string.IsNullOrEmpty(wireId) || reading is null) return;
        Config.Set(ReadingKeyPrefix + wireId, FormatReading(reading));
    }

    /// <summary>When <paramref name="wireId"/> was last read - unset, <see langword="null"/>.</summary>
    public static DateTimeOffset? LoadSeen(string? wireId)
    {
        if (string.IsNullOrEmpty(wireId)) return null;
        // Zero or negative means unset; the default of 0 also covers a key that was never written.
        var ms = Config.Get<long>(SeenKeyPrefix + wireId!, 0);
        if (ms <= 0) return null;
        try { return DateTimeOffset.FromUnixTimeMilliseconds(ms); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>When an accepted reading was read - stored unrounded, so a restart extrapolates from
    /// the same instant.</summary>
    public static void SaveSeen(string? wireId, DateTimeOffset at)
    {
        // An empty id writes nothing.
        if (!string.IsNullOrEmpty(wireId)) Config.Set(SeenKeyPrefix + wireId, at.ToUnixTimeMilliseconds());
    }

    /// <summary>Whether the notice is armed for this game. Unset reads as not armed.</summary>
    public static bool LoadArmed(string? wireId)
        => !string.IsNullOrEmpty(wireId) && Config.Get<bool>(ArmedKeyPrefix + wireId, false);

    public static void SaveArmed(string? wireId, bool armed)
    {
        // Writes only on a real change, so an unchanged arming causes no config write.
        if (!string.IsNullOrEmpty(wireId)
            && Config.Get<bool>(ArmedKeyPrefix + wireId, false) != armed)
            Config.Set(ArmedKeyPrefix + wireId, armed);
    }

    /// <summary>Reading, when seen and arming are written as one batch, so no one sees a half-written
    /// set. <paramref name="armed"/> is left alone when the caller could not decide it.</summary>
    public static void SaveAccepted(string? wireId, StaminaReading? reading, bool? armed,
                                     DateTimeOffset seen)
    {
        if (string.IsNullOrEmpty(wireId) || reading is null) return;
        var written = new List<KeyValuePair<string, object?>>
        {
            new(ReadingKeyPrefix + wireId, FormatReading(reading)),
            new(SeenKeyPrefix + wireId, seen.ToUnixTimeMilliseconds()),
        };
        // A null armed leaves the stored arming as it was.
        if (armed is { } a) written.Add(new(ArmedKeyPrefix + wireId, a));
        // One SetMany call for all keys, so readers see either the old set or the new one.
        Config.SetMany(written);
    }

    /// <summary>
    /// Drop what disabling would forget: the last reading, when it was read, and the arming - none
    /// of which should outlive the switch, so the game has to re-earn every one of them by being
    /// read.
    /// </summary>
    public static void Forget(string? wireId)
    {
        if (string.IsNullOrEmpty(wireId)) return;
        // Null values clear all three keys in one batch.
        Config.SetMany(new KeyValuePair<string, object?>[]
        {
            new(ReadingKeyPrefix + wireId, null),
            new(SeenKeyPrefix + wireId, null),
            new(ArmedKeyPrefix + wireId, null),
        });
        // Raised only on forgetting, since saving a reading changes no setting.
        Changed?.Invoke();
    }

    /// <summary>Value | When (unix ms) | NextIn (seconds, up to three decimals).</summary>
    public static string FormatReading(StaminaReading r)
        => string.Create(CultureInfo.InvariantCulture,
            $"{r.Value}|{r.At.ToUnixTimeMilliseconds()}|{r.NextInSeconds:0.###}");

    public static StaminaReading? ParseReading(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Split('|');
        if (parts.Length != 3) return null;
        // NumberStyles.None refuses signs, spaces and separators; over 99999 is taken as corrupt.
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            || value > 99999) return null;
        // No sign here either, so a stored time before 1970 does not load.
        if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var at))
            return null;
        // No sign is accepted: what is formatted here never carries one.
        if (!double.TryParse(parts[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out var next) || !double.IsFinite(next) || next < 0 || next > 86400)
            return null;
        // A millisecond count past what DateTimeOffset holds throws; it is read as no reading.
        try
        {
            return new StaminaReading(value, DateTimeOffset.FromUnixTimeMilliseconds(at), next);
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
