using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GI_Subtitles.Services.Stamina;
using GI_Subtitles.Services.Today;

namespace GI_Subtitles.Views;

/// <summary>The "what is worth doing today" card. It is built once from a
/// <see cref="TodayCardModel"/>, so the wording and the pluralising live in one place.</summary>
public sealed class TodayCardViewModel {
    /// <summary>How many ending-soon lines the card keeps when it sits beside a farm card.</summary>
    public const int EndingBesideFarm = 2;
    public TodayCardModel Model { get; }

    /// <summary>The farm card, when the game has one.</summary>
    public FarmCardViewModel? Farm { get; }
    public bool HasFarm => Farm is not null;

    public string Eyebrow { get; }

    /// <summary>The day the card is for, capitalised. The farm card's own title is used when
    /// there is one.</summary>
    public string DayTitle { get; }

    public string ResetText { get; }
    public bool HasReset => ResetText.Length > 0;

    /// <summary>The card's sections: stamina, the weekly reset, what is ending soon and what has
    /// been seen.</summary>
    public IReadOnlyList<SectionVm> Sections { get; }
    public bool HasSections => Sections.Count > 0;

    /// <summary>The detail lines below the card: the resets, what is ending soon, what has been
    /// seen and, with a farm card, its books and talents.</summary>
    public IReadOnlyList<SectionVm> BlockSections { get; }

    public string FullListUrl => Model.FullListUrl;

    public IReadOnlyList<FarmCardViewModel.WeekCell> Week => Farm?.Week ?? Array.Empty<FarmCardViewModel.WeekCell>();
    public string TwinText => Farm?.TwinText ?? "";
    public string Tip => Farm?.Tip ?? "";
    public string BooksLabel => Farm?.BooksLabel ?? "";
    public bool HasBooks => Farm?.HasBooks ?? false;
    public IReadOnlyList<FarmCardViewModel.BookVm> Books => Farm?.Books ?? Array.Empty<FarmCardViewModel.BookVm>();
    public bool HasRows => Farm?.HasRows ?? false;
    public IReadOnlyList<FarmCardViewModel.RowVm> Rows => Farm?.Rows ?? Array.Empty<FarmCardViewModel.RowVm>();
    public string MoreText => Farm?.MoreText ?? "";
    public bool HasMore => Farm?.HasMore ?? false;
    public string PlayerMessage => Farm?.PlayerMessage ?? "";
    public bool HasPlayerMessage => Farm?.HasPlayerMessage ?? false;
    public bool ShowAddUid => Farm?.ShowAddUid ?? false;
    public string AddUidText => Farm?.AddUidText ?? "";

    public TodayCardViewModel(TodayCardModel model, string uiLanguage, Func<string, string, string>? L = null) {
        Model = model ?? throw new ArgumentNullException(nameof(model));
        // With no localiser each key yields its English fallback, so the card always has text.
        L ??= (_, fallback) => fallback;
        // Any language starting with "pl", in any case, formats as pl-PL, and everything else,
        // null included, as en-US; L still picks the words.
        var culture = CultureInfo.GetCultureInfo(uiLanguage?.StartsWith("pl", StringComparison.OrdinalIgnoreCase) == true ? "pl-PL" : "en-US");
        Farm = model.Farm is { } farmModel ? new FarmCardViewModel(farmModel, uiLanguage, L) : null;
        // The farm eyebrow has no game name; only the plain card puts GameName into its format.
        Eyebrow = Farm is not null
            ? L("FarmCard_Eyebrow", "What to farm today")
            : string.Format(culture, L("TodayCard_Eyebrow_Format", "Today in {0}"), model.GameName);

        var weekday = culture.DateTimeFormat.GetDayName(model.Weekday);
        // Only the first character is raised, with the card's culture, because Polish day names
        // come in lower case; the length check keeps an empty name from failing on the index.
        DayTitle = Farm?.DayTitle ?? (weekday.Length > 0 ? char.ToUpper(weekday[0], culture) + weekday[1..] : weekday);
        // The farm card's reset text wins; with neither a farm card nor resets the text is empty
        // and HasReset is false.
        ResetText = Farm?.ResetText
            ?? (model.Resets is not null
                ? string.Format(culture, L("FarmCard_ResetIn_Format", "Resets in {0}"), StaminaText.Duration(model.Resets.Daily - model.Now, L))
                : "");

        var sections = new List<SectionVm>();
        if (model.Stamina is { } stamina) sections.Add(Stamina(stamina, model.Now, L, culture));
        // The weekly section joins the card's own sections only when there is no farm card, and
        // always without the daily line, since ResetText already carries the daily countdown.
        var weekly = model.Resets is { } r && Farm is null ? ThisWeek(r, model.Now, L, culture, withDaily: false) : null;
        if (weekly is not null) sections.Add(weekly);
        if (model.Ending.Count > 0) {
            // Beside a farm card only EndingBesideFarm entries are kept, and the rest go to the
            // "more" line; without a farm card every entry is shown.
            sections.Add(Ending(model, Farm is null ? model.Ending.Count : EndingBesideFarm, L, culture));
        }
        if (model.Seen.Count > 0) sections.Add(Seen(model, L, culture));
        Sections = sections;

        var block = new List<SectionVm>();
        // The detail block always has the daily line as well, so it lists both resets whether or
        // not there is a farm card.
        if (model.Resets is not null) block.Add(ThisWeek(model.Resets, model.Now, L, culture, withDaily: true));
        if (model.Ending.Count > 0) block.Add(Ending(model, model.Ending.Count, L, culture));
        if (model.Seen.Count > 0) block.Add(Seen(model, L, culture));
        // With a farm card, its books and the talents to level today get a line of their own.
        if (Farm is not null && model.Farm.Books.Count > 0) {
            // Talent names are joined and the count left over is added as " +n"; e.g. two rows and
            // MoreRows 3 read "A, B +3". The talents line is left empty when there are no rows.
            var level = string.Join(", ", model.Farm.Rows.Select(r2 => r2.Name))
                + (model.Farm.MoreRows > 0 ? $" +{model.Farm.MoreRows}" : "");
            var text = string.Join(", ", model.Farm.Books.Select(b => b.Series));
            block.Add(new SectionVm(Farm.BooksLabel,
            [
                new LineVm("", text, "",
                    model.Farm.Rows.Count > 0 ? string.Format(culture, L("TodayBlock_Level_Format", "Talents to level today: {0}"), level) : "")
            ]));
        }
        BlockSections = block;
    }

    /// <summary>A card that is only a farm card, with no sections of its own.</summary>
    public TodayCardViewModel(FarmCardViewModel farm) {
        Farm = farm ?? throw new ArgumentNullException(nameof(farm));
        // The model is built from the farm alone for the Genshin game; it has no stamina, resets,
        // ending or seen lists.
        Model = new TodayCardModel { Game = "genshin", GameId = "Genshin", Farm = farm.Model, Now = farm.Model.Now, Weekday = farm.Model.Weekday, FullListUrl = farm.FullListUrl };
        Eyebrow = null;
        DayTitle = farm.DayTitle;
        ResetText = farm.ResetText;
        Sections = Array.Empty<SectionVm>();
        // Both section lists share one empty array, so the card shows no sections and no detail
        // lines.
        BlockSections = Sections;
    }

    /// <summary>One card section: a title, then its lines.</summary>
    public sealed record SectionVm(string Title, IReadOnlyList<LineVm> Lines);

    /// <summary>One line: an optional <see cref="Lead"/> ahead of the statement, the
    /// <see cref="Text"/>, an optional <see cref="Note"/> (such as a countdown), an optional
    /// <see cref="Sub"/> and an optional <see cref="Url"/>. A line with a url and no
    /// <see cref="LinkText"/> is itself the link; with a <see cref="LinkText"/> only that text
    /// is.</summary>
    public sealed record LineVm(string Lead, string Text, string Note, string Sub, string? Url = null, string? LinkText = null) {
        public bool HasLead => !string.IsNullOrEmpty(Lead);
        public bool HasText => !string.IsNullOrEmpty(Text);
        public bool HasNote => !string.IsNullOrEmpty(Note);
        public bool HasSub => !string.IsNullOrEmpty(Sub);
        public bool HasLinkText => !string.IsNullOrEmpty(Url) && !string.IsNullOrEmpty(LinkText);
        public bool IsLink => !string.IsNullOrEmpty(Url) && string.IsNullOrEmpty(LinkText);
    }

    private static SectionVm Stamina(TodayStamina s, DateTimeOffset now, Func<string, string, string> L, CultureInfo culture) {
        string fill;
        switch (s.State) {
            case TodayStaminaState.Filling: fill = string.Format(culture, L("Stamina_FullAt", "Full {0}, in {1}."), StaminaText.Moment(s.FullAt, now, L, culture), StaminaText.Duration(s.FullAt - now, L)); break;
            case TodayStaminaState.Full: fill = string.Format(culture, L("Stamina_FullSince", "Full. It filled {0}."), StaminaText.Moment(s.FullAt, now, L, culture)); break;
            // Any state other than Filling or Full is worded by when the pool was last known full.
            default: fill = FullSinceAbout(s.FullAt, now, L, culture); break;
        }
        var detail = new List<LineVm> {
            // The lead is the pool's value over its capacity.
            new($"{s.Value.ToString(CultureInfo.InvariantCulture)}/{s.Max.ToString(CultureInfo.InvariantCulture)}",
                fill, "", string.Format(culture, L("TodayCard_ReadAt_Format", "Read {0}"), StaminaText.Moment(s.ReadAt, now, L, culture)), s.TimerUrl,
                L("Stamina_OpenTimer", "Open the timer"))
        };
        if (s.Reserve is { } reserve) {
            // At cap the reserve shows its maximum; otherwise it shows roughly what it gained
            // since the pool filled.
            detail.Add(new LineVm("", reserve.AtCap
                ? string.Format(culture, L("TodayCard_Reserve_Cap_Format", "{0}: full by the timer as well ({1})."), reserve.Name, reserve.Max)
                : string.Format(culture, L("TodayCard_Reserve_Format", "{0}: about +{1} since it filled."), reserve.Name, reserve.Gained), "", ""));
        }
        return new(s.PoolName, detail);
    }

    /// <summary>When the stamina pool was last known full: today, yesterday, or the date.</summary>
    private static string FullSinceAbout(DateTimeOffset full, DateTimeOffset now, Func<string, string, string> L, CultureInfo culture) {
        var day = full.ToLocalTime().DateTime;
        var time = day.ToString("t", culture);
        // Whole calendar days between the local dates, not elapsed time: full at 23:50 yesterday
        // and now 00:10 gives -1. Anything other than -1 or 0 falls to the dated wording.
        var days = day.Date.Subtract(now.ToLocalTime().Date).Days;
        return days switch {
            -1 => string.Format(culture, L("TodayCard_FullAbout_Yesterday", "Full since about yesterday, {0}."), time),
            0 => string.Format(culture, L("TodayCard_FullAbout_Today", "Full since about {0}."), time),
            _ => string.Format(culture, L("TodayCard_FullAbout_Day", "Full since about {0}, {1}."), day.ToString("m", culture), time),
        };
    }

    private static SectionVm ThisWeek(TodayResets r, DateTimeOffset now, Func<string, string, string> L, CultureInfo culture, bool withDaily) {
        string In(DateTimeOffset at) => string.Format(culture, L("TodayCard_In_Format", "in {0}"), StaminaText.Duration(at - now, L));
        var weekday = culture.DateTimeFormat.GetDayName(r.WeeklyDay);
        var timing = new List<LineVm>();
        // The card's own sections leave the daily out; it is already the ResetText subline.
        if (withDaily) timing.Add(new("", L("TodayCard_Daily", "Daily reset"), In(r.Daily), ""));
        timing.Add(new("", string.Format(culture, L("TodayCard_Weekly_Format", "Weekly reset, {0}"), weekday), In(r.Weekly), ""));
        return new(L("TodayCard_Week", "This week"), timing);
    }

    /// <summary>Ending soon, up to <paramref name="max"/> entries; whatever is cut off is counted
    /// as "more" together with the model's own overflow.</summary>
    private static SectionVm Ending(TodayCardModel m, int max, Func<string, string, string> L, CultureInfo culture) {
        // Whatever max cuts off adds to the model's own count; e.g. 5 entries, max 2 and
        // MoreEnding 3 give 2 lines and "+6 more". Math.Max keeps a max above the count from
        // taking anything off.
        var more = m.MoreEnding + Math.Max(0, m.Ending.Count - max);
        var lines = m.Ending.Take(max).Select(p => new LineVm(
            "",
            string.IsNullOrEmpty(p.Label) ? p.Title : p.Title + " · " + p.Label,
            string.Format(culture, L("TodayCard_EndsIn_Format", "ends in {0}"), StaminaText.Duration(p.EndsAt - m.Now, L)),
            "",
            Url: p.Url)).ToList();
        // The "more" line links to the full list on the site, not to any one entry.
        if (more > 0) lines.Add(new LineVm("", string.Format(culture, L("TodayCard_MoreEnding_Format", "+{0} more on the site"), more), "", "", Url: m.FullListUrl));
        return new(L("TodayCard_Ending", "Ending soon"), lines);
    }

    /// <summary>What the readers have seen on this PC.</summary>
    private static SectionVm Seen(TodayCardModel m, Func<string, string, string> L, CultureInfo culture)
        => new(L("TodayCard_Seen", "Seen on this PC"), m.Seen.Select(s => new LineVm(
            "",
            L($"Assist_Reader_{s.ReaderId}_Title", s.ReaderId) + ": " + s.Value,
            "",
            string.Format(culture, L("TodayCard_SeenAt_Format", "Seen {0}"), StaminaText.Moment(s.SeenAt, m.Now, L, culture)))).ToList());
}
