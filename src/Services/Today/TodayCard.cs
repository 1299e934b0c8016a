using GI_Subtitles.Services.Assist;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Stamina;

namespace GI_Subtitles.Services.Today;

/// <summary>Everything the Today card shows, computed once.</summary>
public sealed class TodayCardModel
{
    /// <summary>The active world — empty when the game has no manifest entry.</summary>
    public string Game { get; init; } = "";
    /// <summary>
    /// Unlike Game, which holds the manifest id, this is the manifest's GameId field; both are ""
    /// when no game is active.
    /// </summary>
    public string GameId { get; init; } = "";
    public string GameName { get; init; } = "";
    /// <summary>
    /// The instant the card was built for; every age and deadline on the card is measured from it.
    /// </summary>
    public DateTimeOffset Now { get; init; }
    /// <summary>
    /// The server's weekday when a reset server is chosen, otherwise the local weekday, so a
    /// late-night card can name a different day than the wall clock.
    /// </summary>
    public DayOfWeek Weekday { get; init; }
    public TodayStamina? Stamina { get; init; }            // null: no stamina stat or untrusted reading
    public TodayResets? Resets { get; init; }              // null: the game has no reset clock
    /// <summary>Periods ending within a week, soonest first.</summary>
    public IReadOnlyList<TodayPeriod> Ending { get; init; } = [];
    /// <summary>
    /// How many further ending periods were cut off by MaxEnding; never negative.
    /// </summary>
    public int MoreEnding { get; init; }
    /// <summary>The newest texts you read.</summary>
    public IReadOnlyList<TodaySeen> Seen { get; init; } = [];
    /// <summary>The farm section — null when the game has none or the card isn't configured.</summary>
    public FarmCardModel? Farm { get; init; }
    /// <summary>
    /// Points at the Polish page when the UI language is Polish, otherwise at the default page.
    /// </summary>
    public string FullListUrl { get; init; } = "";

    /// <summary>Whether the card has content at all — else there's nothing to print.</summary>
    public bool HasSections => Stamina != null || Resets != null || Ending.Count > 0 || Seen.Count > 0 || Farm != null;

    /// <summary>Whether the card is worth showing unsolicited on the daily day-break surface
    /// (start-up / tray / first `today` of the day). A server-reset-only card is omitted
    /// then.</summary>
    public bool WorthShowing => Stamina != null || Ending.Count > 0 || Seen.Count > 0 || Farm != null;

    /// <summary>Roughly how many characters the card reads out loud — the bubble's reading
    /// time is derived from this.</summary>
    public int ReadingChars =>
        (Farm?.ReadingChars ?? 40)
        + (Stamina != null ? 70 : 0)
        + (Resets != null ? 40 : 0)
        + Ending.Sum(p => p.Title.Length + (p.Label?.Length ?? 0) + 14)
        + Seen.Sum(s => s.Value.Length + 30);
    /// <summary>
    /// Every property uses init, so the model is filled only through an object initializer.
    /// </summary>
    public TodayCardModel() { }
}

/// <summary>Turns the inputs of a "what's new?" into the card model. Pure: nothing here
/// reads a config or a file, so the rules are testable.</summary>
public static class TodayCardBuilder
{
    /// <summary>
    /// The horizon for "ending soon": a period ending exactly seven days from now is still listed.
    /// </summary>
    public static readonly TimeSpan Week = TimeSpan.FromDays(7);

    /// <summary>How far past now a timestamp may lie before it counts as a wrong clock.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>Ending periods shown at most.</summary>
    public const int MaxEnding = 3;

    /// <summary>Recent readings shown at most.</summary>
    public const int MaxSeen = 4;

    /// <summary>
    /// Read-only over its inputs; a null game yields empty ids, no stamina, no resets and no ending
    /// periods.
    /// </summary>
    public static TodayCardModel Build(TodayInputs input)
    {
        var game = input.Game;
        // The local weekday is used only when no reset server resolves.
        var nowLocal = input.Now.ToLocalTime();
        var server = game?.Resets?.Server(input.ServerId);
        // Computed once so Shown and More come from the same filtered list.
        var ending = Ending(input.Periods, game?.Id, input.Now);

        return new TodayCardModel
        {
            Game = game?.Id ?? "",
            GameId = game?.GameId ?? "",
            GameName = game?.Name ?? "",
            Now = input.Now,
            Weekday = server == null ? nowLocal.DayOfWeek : ServerDay.At(input.Now, game!.Resets!, server).Weekday,
            Stamina = input.StaminaOn ? Stamina(game, input.Reading, input.SeenAt, input.Now, input.UiLanguage) : null,
            Resets = Resets(game?.Resets, input.ServerId, input.Now),
            Ending = ending.Shown,
            MoreEnding = ending.More,
            Seen = Seen(input.Read, input.Now),
            Farm = input.Farm,
            FullListUrl = "https://today.example" + (CharacterPageLink.IsPolish(input.UiLanguage) ? "/pl/dzisiaj/" : "/today/"),
        };
    }

    public static TodayStamina? Stamina(GameManifest? game, StaminaReading? reading,
        DateTimeOffset? seenAt, DateTimeOffset now, string? uiLanguage)
    {
        // A game without a stamina stat, or with a zero max or zero regen time, has no card
        // section; the zero checks also guard the divisions below.
        var cfg = game?.Stamina;
        // A reading stamped in the future comes from a wrong clock — every value derived
        // from it would be off.
        if (cfg == null || reading == null || cfg.Max <= 0 || cfg.RegenSeconds <= 0
            || reading.At > now + ClockSkew)
            return null;
        // The current value is extrapolated from the reading at the regen rate, not read directly.
        var live = StaminaClock.ValueAt(cfg, reading, now);
        // The time the reading would reach the cap; the reserve pool counts from this point.
        var fullAt = StaminaClock.FullAt(cfg, reading);
        // When the value was last seen — a later sighting counts unless it lies in the future.
        DateTimeOffset seen =
            seenAt is {} at && at > reading.At && at <= now + ClockSkew ? at : reading.At;
        // At the cap, a sighting older than a whole refill from zero judges the value differently.
        var fullRefill = TimeSpan.FromSeconds((double)cfg.Max * cfg.RegenSeconds);
        // Below the cap the stat is regenerating. At the cap, if it was last seen at least Max ×
        // RegenSeconds ago (for example 200 × 480 s ≈ 26.7 h), the state is FullLongAgo, otherwise
        // Full.
        var state = live < cfg.Max ? TodayStaminaState.Filling
            : now - seen >= fullRefill ? TodayStaminaState.FullLongAgo
            : TodayStaminaState.Full;

        // At the cap a reserve pool, if the game has one, fills from the moment the stat was full.
        TodayReserve? reserve = null;
        // A reserve needs a positive max, a positive regen time and a name; otherwise no reserve
        // is shown.
        var pool = cfg.Reserve;
        if (live >= cfg.Max && pool is { Max: > 0, RegenSeconds: > 0 }
            && !string.IsNullOrWhiteSpace(pool.Name) && now > fullAt)
        {
            // Whole ticks since the stat filled. For example, 95 minutes past full with a 1800 s
            // tick gives 3; a partial tick counts as nothing.
            var grown = (long)Math.Floor((now - fullAt).TotalSeconds / pool.RegenSeconds);
            // Zero ticks gives no reserve row, and the value is capped at the pool max, so the
            // cast to int can't overflow.
            if (grown > 0) reserve = new TodayReserve(pool.Name, (int)Math.Min(pool.Max, grown), pool.Max);
        }

        // game! is safe here because cfg came from game, so game is non-null at this point.
        return new TodayStamina(cfg.Name, live, cfg.Max, state, fullAt, seen, reserve,
            StaminaLinks.TimerUrl(game!, uiLanguage, reading, seenAt));
    }

    /// <summary>
    /// Returns null unless a server resolves and both reset settings fall within range; an
    /// out-of-range hour or weekday hides the section rather than throwing.
    /// </summary>
    public static TodayResets? Resets(GameResets? resets, string? serverId, DateTimeOffset now)
    {
        var server = resets?.Server(serverId);
        // Hour 0–23 and weekday 0–6 match DayOfWeek; the cast below relies on this.
        if (server == null || resets!.DailyHour is < 0 or > 23 || resets.WeeklyDay is < 0 or > 6) return null;
        var day = ServerDay.At(now, resets, server);
        return new TodayResets(day.Reset, ServerDay.NextWeekly(now, server.UtcOffset, resets.DailyHour, resets.WeeklyDay),
            (DayOfWeek)resets.WeeklyDay, server.Name ?? "");
    }

    /// <summary>Periods of one game that have started and end within the coming week. Pure so
    /// tests can pin the filter down.</summary>
    public static (IReadOnlyList<TodayPeriod> Shown, int More) Ending(IReadOnlyList<WeekPeriod>? periods, string? game,
        DateTimeOffset now, int max = MaxEnding)
    {
        // Without a game id no period can match, so an empty list is returned.
        if (periods == null || string.IsNullOrEmpty(game)) return ([], 0);
        var ending = periods
            .Where(p => p != null && string.Equals(p.Game, game, StringComparison.OrdinalIgnoreCase))
            .Where(p => (p.StartsAt is not {} starts || starts <= now) && p.EndsAt > now && p.EndsAt <= now + Week)
            .Select(p => new TodayPeriod(p.Kind, p.Title, p.Label, p.EndsAt, CharacterPageLink.Site + p.Path))
            // A period is listed only where its page exists on the site.
            .Where(p => CharacterPageLink.IsSitePage(p.Url))
            .OrderBy(p => p.EndsAt).ThenBy(p => p.Title, StringComparer.Ordinal)
            .ToList();
        // A negative max acts as 0: nothing is shown and everything counts as More. For example, 5
        // matches with max 3 gives 3 shown and More = 2.
        return (ending.Take(Math.Max(0, max)).ToList(), Math.Max(0, ending.Count - Math.Max(0, max)));
    }

    /// <summary>The newest texts you've read. The stamina reader's own rows are internal
    /// bookkeeping, not reading.</summary>
    public static IReadOnlyList<TodaySeen> Seen(IReadOnlyList<AssistStoredReading>? readings, DateTimeOffset now, int max = MaxSeen)
        => (readings ?? [])
            .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Value) && !string.IsNullOrWhiteSpace(r.ReaderId))
            .Where(r => !string.Equals(r.ReaderId, "stamina", StringComparison.Ordinal))
            .Where(r => r.SeenUtc <= now + ClockSkew)   // a future-stamped reading mustn't lead the list
            .OrderByDescending(r => r.SeenUtc).Take(Math.Max(0, max))
            .Select(r => new TodaySeen(r.ReaderId, r.Value.Trim(), r.SeenUtc))
            .ToList();
}

/// <summary>One reset-server choice: its stable id and the display name, already translated.</summary>
public sealed record TodayServerChoice(string Id, string Name);

/// <summary>
/// Reads and writes the card's choices through the shared config.
/// </summary>
public static class TodayCardSettings
{
    /// <summary>The Translator's active game id, searched in the merged manifest — defaults
    /// to Genshin.</summary>
    public static GameManifest? ActiveGame()
        => GameRegistry.Current.Find(GI_Subtitles.Core.Config.Config.Get<string>("Game", "Genshin"));


    /// <summary>Which reset server the card uses; null when none was chosen. The choice is
    /// stored under the farm key, and therefore governs both.</summary>
    public static string? ServerId => GI_Subtitles.Core.Config.Config.Get<string?>("FarmCardRegion", null);

    /// <summary>Persists the server choice; false rejects a malformed id before it lands in config.</summary>
    public static bool SetServer(string? id)
    {
        // Normalised before validation, so " EU " is stored as "eu".
        id = id?.Trim().ToLowerInvariant();
        // Accepts only 1–16 ASCII lowercase letters or digits; anything else leaves the stored
        // choice unchanged.
        if (string.IsNullOrEmpty(id) || id.Length > 16 || !id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9')) return false;
        GI_Subtitles.Core.Config.Config.Set<string>("FarmCardRegion", id);
        return true;
    }

    /// <summary>The reset-clock choices of a world, display names translated — the tray menu's and the panel's source.</summary>
    public static IReadOnlyList<TodayServerChoice> Servers(GameManifest? game, Func<string, string, string>? l)
        => game?.Resets?.Servers is {} servers
            ? servers.Where(s => !string.IsNullOrWhiteSpace(s?.Id))
                .Select(s => new TodayServerChoice(s.Id,
                    l?.Invoke("FarmBlock_Region_" + char.ToUpperInvariant(s.Id[0]) + s.Id[1..].ToLowerInvariant(), s.Name ?? s.Id) ?? s.Name ?? s.Id))
                .ToList()
            : [];

    /// <summary>
    /// Whether the active world has any card content: reset clocks, a supported stamina stat,
    /// or a farm section.
    /// </summary>
    public static bool HasCard(GameManifest? game)
        => game != null && game.IsListed
            && (game.Resets != null || StaminaCardModel.Supports(game) || FarmCardSettings.IsGame(game.GameId));

    /// <summary>The world's server day — the key the once-a-day rule asks.</summary>
    public static string DayKey(GameManifest? game, DateTimeOffset now, string? serverId)
    {
        // Without a server the key is the local calendar date; with one it is the server day,
        // which changes at the daily reset hour.
        var server = game?.Resets?.Server(serverId);
        return server == null
            ? now.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : ServerDay.At(now, game!.Resets!, server).Key(server.UtcOffset, game.Resets!.DailyHour);
    }

    /// <summary>
    /// One config key per world: the prefix followed by the manifest id.
    /// </summary>
    public const string LastShownDayPrefix = "TodayCard.LastShownDay.";

    /// <summary>The card's day — per world, falling back to the farm card's day for the farm's game.</summary>
    public static string? LastShownDay(GameManifest? game)
    {
        if (game == null) return null;
        // A stored "" counts as an answer ("asked, nothing to show") and suppresses the farm
        // fallback; only a missing key falls through.
        if (GI_Subtitles.Core.Config.Config.Get<string?>(LastShownDayPrefix + game.Id, null) is {} day) return day;
        // The farm card's older day applies only to the farm's own game.
        return FarmCardSettings.IsGame(game.GameId) ? FarmCardSettings.LastShownDay : null;
    }

    /// <summary>Persists the worth-showing day — null/"" writes "": "asked, nothing to show".</summary>
    public static void SetLastShownDay(GameManifest? game, string? day)
    {
        // A null game is ignored, so nothing is written.
        if (game != null) GI_Subtitles.Core.Config.Config.Set<string>(LastShownDayPrefix + game.Id, day ?? "");
    }
}
