using System.Globalization;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Stamina;
using GI_Subtitles.Services.Today;

namespace GI_Subtitles.Services.Notices;

/// <summary>What one day's notice says, per game: which talent books are available, where stamina
/// stands, and what ends today. Sections with nothing in them are dropped.</summary>
public static class DayNoticeContent
{
    public static readonly TimeSpan RecentlyPlayed = TimeSpan.FromDays(14);

    public const int MaxSeries = 3;
    public const int MaxNamesPerSeries = 3;
    public const int MaxEndingToday = 2;

    /// <summary>The culture the notice talks in: Polish when the app's UI language is Polish, English otherwise.</summary>
    public static CultureInfo CultureFor(string uiLanguage) =>
        CultureInfo.GetCultureInfo(string.Equals(uiLanguage, "pl-PL", StringComparison.OrdinalIgnoreCase) ? "pl-PL" : "en-US");

    // ——————— which games ———————————————————

    /// <summary>The games the notice speaks for: the selected one first, then any other listed game
    /// that was read lately.</summary>
    public static IReadOnlyList<GameManifest> Games(
        IReadOnlyList<GameManifest> listed,
        string selectedWireId,
        Func<string, DateTimeOffset?> lastRead,
        DateTimeOffset now)
    {
        List<GameManifest> games = [];
        foreach (var g in listed ?? [])
        {
            if (g is null) continue;
            var selected = string.Equals(g.Id, selectedWireId, StringComparison.OrdinalIgnoreCase);
            // lastRead may be null, and then no unselected game is included.
            var read = selected ? null : lastRead?.Invoke(g.Id);
            // The selected game always goes to the front, whatever its last read. lastRead is not
            // asked about it.
            if (selected) { games.Insert(0, g); continue; }
            // Reads stamped after now are left out, as are reads older than RecentlyPlayed. A read
            // exactly 14 days ago still counts.
            if (read is DateTimeOffset readAt && readAt <= now && now - readAt <= RecentlyPlayed)
                games.Add(g);
        }
        return games;
    }

    // ——————— sections ————————————————————————————

    /// <summary>Which talent books are open today, for this account's characters first.</summary>
    public static string? Books(FarmCardModel? farm, Func<string, string, string> l, CultureInfo culture)
    {
        if (farm is null) return null;

        if (farm.Player == FarmPlayerState.Rows && farm.Rows.Count > 0)
        {
            List<string> clauses = [];
            // Only series that have at least one of the account's characters are listed, at most
            // MaxSeries of them, in the order of farm.Books.
            foreach (var book in farm.Books.Where(b => b.Mine > 0).Take(MaxSeries))
            {
                var names = farm.Rows
                    .Where(r => r.Steps.Any(s => string.Equals(s.Series, book.Series, StringComparison.Ordinal)))
                    .Select(r => r.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal).ToList();
                // A series whose rows have no usable name is skipped. If every series is skipped,
                // the code falls through to the Sunday or open-books wording.
                if (names.Count == 0) continue;
                var shown = string.Join(", ", names.Take(MaxNamesPerSeries));
                // For example, 5 names with MaxNamesPerSeries 3 shows three names followed by "
                // +2".
                if (names.Count > MaxNamesPerSeries) shown += " +" + (names.Count - MaxNamesPerSeries).ToString(culture);
                clauses.Add(string.Format(culture, l("DayNotice_Books_Series_Format", "{0} ({1})"), book.Series, shown));
            }
            if (clauses.Count > 0)
            {
                var text = string.Format(culture, l("DayNotice_Books_Mine", "Books for your characters: {0}."), string.Join(", ", clauses));
                // MoreRows counts rows the model left out, so the count is added as a note and not
                // reflected in the names.
                return farm.MoreRows > 0 ? text + " " + string.Format(culture, l("DayNotice_Books_More", "Plus {0} more."), farm.MoreRows) : text;
            }
        }

        // On Sunday, the general wording replaces the list of open series whenever no
        // per-character clause was produced.
        if (farm.IsSunday) return l("DayNotice_Books_Sunday", "Sunday: every talent book Domain is open.");

        var series = farm.Books.Select(b => b.Series).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).ToList();
        if (series.Count == 0) return null;
        var open = string.Format(culture, l("DayNotice_Books_Open", "Talent books open today: {0}."), string.Join(", ", series));
        return farm.Player == FarmPlayerState.NoUid
            ? open + " " + l("DayNotice_Books_AddUid", "Save your UID in Kaption to see who they are for.")
            : open;
    }

    /// <summary>Where one game's stamina stands, and when it is full. Null when there is nothing
    /// worth saying: the game does not track it, or it won't be full before the day ends.</summary>
    public static string? Stamina(TodayStamina? stamina, DateTimeOffset now, DateTimeOffset dayEnds,
        Func<string, string, string> l, CultureInfo culture)
    {
        if (stamina is null) return null;
        return stamina.State switch
        {
            TodayStaminaState.Full => string.Format(culture, l("DayNotice_Stamina_Full", "{0} is at the cap; it filled {1}."),
                stamina.PoolName, StaminaText.Moment(stamina.FullAt, now, l, culture)),
            TodayStaminaState.FullLongAgo => string.Format(culture, l("DayNotice_Stamina_FullLongAgo", "{0} has been at the cap for a while."), stamina.PoolName),
            // Only stamina that fills today is worth a line.
            _ when stamina.FullAt > dayEnds => null,
            _ => string.Format(culture, l("DayNotice_Stamina_FillsToday", "{0}: about {1}/{2}, at the cap {3}."),
                stamina.PoolName, stamina.Value, stamina.Max, StaminaText.Moment(stamina.FullAt, now, l, culture)),
        };
    }

    /// <summary>What ends before the day does, if anything.</summary>
    public static string? EndsToday(IReadOnlyList<TodayPeriod>? ending, DateTimeOffset now, DateTimeOffset dayEnds,
        Func<string, string, string> l, CultureInfo culture)
    {
        // Only periods ending strictly after now and at or before dayEnds count. Titles are
        // trimmed and lose a trailing period before duplicates are removed, because the format
        // adds its own period.
        var names = (ending ?? Array.Empty<TodayPeriod>())
            .Where(p => p is not null && !string.IsNullOrWhiteSpace(p.Title) && p.EndsAt > now && p.EndsAt <= dayEnds)
            .Select(p => p.Title.Trim().TrimEnd('.')).Distinct(StringComparer.Ordinal).ToList();
        if (names.Count == 0) return null;
        var shown = string.Join(", ", names.Take(MaxEndingToday));
        // For example, 4 distinct titles with MaxEndingToday 2 shows two titles followed by " +2".
        if (names.Count > MaxEndingToday) shown += " +" + (names.Count - MaxEndingToday).ToString(culture);
        return string.Format(culture, l("DayNotice_Ends_Today", "Last day: {0}."), shown);
    }

    /// <summary>The instant the client's current day ends: its local midnight, tonight.</summary>
    public static DateTimeOffset LocalDayEnds(DateTimeOffset now) => LocalDayEnds(now, TimeZoneInfo.Local);

    /// <summary>The instant a given zone's current day ends: its midnight, tonight. When that midnight
    /// is ambiguous, the largest of its offsets is used.</summary>
    public static DateTimeOffset LocalDayEnds(DateTimeOffset now, TimeZoneInfo zone)
    {
        // Midnight is taken in the zone's own calendar, not in the offset that now carries.
        // Converting first matters when now is in UTC and the zone's date is already a different
        // day.
        var midnight = TimeZoneInfo.ConvertTime(now, zone).Date.AddDays(1);
        // If midnight falls in a repeated hour, the largest offset gives the earlier UTC instant,
        // so the day is taken to end at the first of the two midnights.
        var offset = zone.IsAmbiguousTime(midnight)
            ? zone.GetAmbiguousTimeOffsets(midnight).Max()
            : zone.GetUtcOffset(midnight);
        return new DateTimeOffset(midnight, offset).ToUniversalTime();
    }

    /// <summary>
    /// Whether activating the notice opens its game's card: only when the notice opens a card, names
    /// a game, and that game is the one currently selected.
    /// </summary>
    public static bool ClickOpensCard(bool noticeOpensCard, string? noticeGame, string selectedGame) =>
        noticeOpensCard && !string.IsNullOrEmpty(noticeGame) && string.Equals(noticeGame, selectedGame, StringComparison.Ordinal);

    /// <summary>One game's part of the notice, gathered from the model it was built from.</summary>
    public static DayNoticeSection Section(TodayCardModel? model, GameManifest? game, bool opensCard,
        Func<string, string, string> l, CultureInfo culture)
    {
        List<string> lines = [];
        if (model is not null)
        {
            // The game's own daily reset, when the model has one, counts as the end of the day.
            // Only without it does the client's local midnight stand in.
            var dayEnds = model.Resets?.Daily ?? LocalDayEnds(model.Now);
            if (Books(model.Farm, l, culture) is { } books) lines.Add(books);
            if (Stamina(model.Stamina, model.Now, dayEnds, l, culture) is { } stamina) lines.Add(stamina);
            if (EndsToday(model.Ending, model.Now, dayEnds, l, culture) is { } ends) lines.Add(ends);
        }
        // A missing game gives empty id and name rather than null, so the section record always
        // holds strings.
        return new DayNoticeSection(game?.Id ?? "", game?.Name ?? "", lines, opensCard);
    }
}

/// <summary>Joins the games' sections into one notice that fits its card, and decides how to word the title.</summary>
public static class DayNoticeBuilder
{
    public const int MaxTitle = 63;
    public const int MaxBody = 255;

    /// <summary>Null when no game has anything in it, so there is nothing to say.</summary>
    public static DayNoticeText? Build(IReadOnlyList<DayNoticeSection> sections, DayOfWeek weekday,
        Func<string, string, string> l, CultureInfo culture)
    {
        // Blank lines, and sections left with none, are not part of the notice.
        var said = (sections ?? Array.Empty<DayNoticeSection>())
            .Where(s => s is not null && s.Lines is not null)
            .Select(s => s with { Lines = s.Lines.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList() })
            .Where(s => s.Lines.Count > 0).ToList();
        if (said.Count == 0) return null;

        culture ??= CultureInfo.CurrentUICulture;
        var day = culture.DateTimeFormat.GetDayName(weekday);
        var one = said.Count == 1;

        var title = one
            ? string.Format(culture, l("DayNotice_Title_Game", "{0} today, {1}"), said[0].GameName, day)
            : string.Format(culture, l("DayNotice_Title_Games", "Today in your games, {0}"), day);
        // lines[g] lines up with said[g] by index. Compose depends on both lists having the same
        // length and order.
        var lines = said.Select(_ => new List<string>()).ToList();
        var most = said.Max(s => s.Lines.Count);
        // Round by round rather than game by game, so a game with a long book list can't leave the
        // next one's stamina line without room.
        for (var i = 0; i < most; i++)
            for (var g = 0; g < said.Count; g++)
                if (i < said[g].Lines.Count)
                {
                    lines[g].Add(said[g].Lines[i]);
                    // Each added line is kept only if the whole body still fits in MaxBody; if it
                    // doesn't, that line is dropped and later, shorter lines can still get in.
                    if (Compose(said, lines, one).Length > MaxBody) lines[g].RemoveAt(lines[g].Count - 1);
                }
        var body = Compose(said, lines, one);
        // An empty body means not even one first line fitted. The first line of the first game is
        // then used alone and cut with an ellipsis, so a non-null result always has some text.
        if (body.Length == 0)
        {
            lines = said.Select((s, i) => i == 0 ? s.Lines.Take(1).ToList() : new List<string>()).ToList();
            body = Clip(Compose(said, lines, one), MaxBody);
        }

        // The notice opens a card only if a game that actually made it into the body has one. A
        // game whose lines were all dropped doesn't count.
        var hasCard = said.Where((_, g) => lines[g].Count > 0).Any(s => s.HasCard);
        return new DayNoticeText(Clip(title, MaxTitle), body, hasCard);
    }

    private static string Compose(IReadOnlyList<DayNoticeSection> said, IReadOnlyList<List<string>> lines, bool one)
    {
        List<string> parts = [];
        for (var g = 0; g < said.Count; g++)
        {
            if (lines[g].Count == 0) continue;
            var joined = string.Join(" ", lines[g]);
            // Game-name prefixes appear only when there is more than one section. A single game's
            // name is already in the title.
            parts.Add(one ? joined : said[g].GameName + ": " + joined);
        }
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Cuts to max - 1 characters and adds the one-character ellipsis, so the result is never
    /// longer than max. For example, max 63 keeps at most 62 characters plus "…".
    /// </summary>
    private static string Clip(string text, int max) =>
        text.Length > max ? text[..(max - 1)].TrimEnd() + "…" : text;
}
