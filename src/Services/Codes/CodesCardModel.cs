using System.Globalization;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Codes;
public sealed record CodesCardRow(string Code, string Rewards, string RedeemUrl, string Dates = "", bool IsNew = false, string? EndsIn = null);

public sealed class CodesCardView
{
    /// <summary>
    /// Only HiddenBecause is set, so Rows is empty and every other field stays null.
    /// </summary>
    public static CodesCardView Hidden(CodesCardHidden why) => new() { HiddenBecause = why };

    public CodesCardHidden HiddenBecause { get; init; }
    public bool            Visible => HiddenBecause == CodesCardHidden.None;

    public string? Game        { get; init; }
    public string? GameName    { get; init; }
    public int     ActiveCount { get; init; }
    public int     MoreCount   => Math.Max(0, ActiveCount - Rows.Count);

    public string? AllCodesUrl { get; init; }

    public IReadOnlyList<string>?    InGamePath   { get; init; }
    public string?                   InGameUnlock { get; init; }

    public IReadOnlyList<CodesCardRow> Rows { get; init; } = [];
}

public static class CodesCardModel
{
    public const int      MaxShown        = 3;
    public readonly static TimeSpan DeadlineSlack    = TimeSpan.FromSeconds(1);
    // A far enough horizon stands in for "never";
    // capped to something comfortably inside what a timer can be armed for
    public readonly static TimeSpan MaxWait = TimeSpan.FromHours(12);
    public static CodesCardView Build(GameManifest game, RedeemCodeList? list, DateTimeOffset? readAt, DateTimeOffset now, TimeSpan staleAfter,
                                      string? uiLanguage, CultureInfo? culture,
                                      int cap = MaxShown, CodeDateWords? words = null, TimeZoneInfo? zone = null)
    {
        if (!CodesLinks.HasCodesPage(game))
            return CodesCardView.Hidden(CodesCardHidden.NoCodesPage);

        // A list read for another game is treated as unread, so one game's codes never show on
        // another's card.
        if (list is null || readAt is null || !string.Equals(list.Game, game.Id, StringComparison.Ordinal)) return CodesCardView.Hidden(CodesCardHidden.NotRead);
        if (!list.Checked) return CodesCardView.Hidden(CodesCardHidden.NeverChecked);
        // Exactly staleAfter old still shows; the card hides only once strictly past it.
        if (now - readAt.Value > staleAfter) return CodesCardView.Hidden(CodesCardHidden.Stale);

        var active = list.ActiveAt(now);
        if (active.Count == 0) return CodesCardView.Hidden(CodesCardHidden.NoActive);

        culture ??= CultureInfo.CurrentUICulture;

        // measured once rather than per code; the list only changes when it's read again
        var since = CodeDates.ListStart(list);

        return new CodesCardView
        {
            Game        = game.Id,
            GameName    = game.Name,
            Rows        = CodeDates.Order(active, now)
                            .Take(Math.Max(1, cap))
                            .Select(c => new CodesCardRow(
                                c.Code,
                                RewardLine(c.Rewards, culture),
                                CodesLinks.RedeemUrl(game, c.Code),
                                CodeDates.Line(c, now, since, words, culture, zone),
                                CodeDates.IsNew(c, now, since),
                                CodeDates.EndsIn(c, now, words, culture)))
                            .ToList(),
            ActiveCount = active.Count,
            AllCodesUrl = CodesLinks.AllCodesUrl(game, uiLanguage),
            InGamePath  = CodesLinks.InGamePath(game),
            InGameUnlock = CodesLinks.InGameUnlock(game),
        };
    }

    // The next moment anything on the card changes without new data being read:
    // an expiry, a shown code's date line changing, a hidden code coming within
    // the ends-soon window, or the data going stale.
    // The owner arms a timer for this and rebuilds on it, so the list never needs re-fetching for a clock tick
    public static DateTimeOffset? NextChangeAt(GameManifest game, RedeemCodeList? list, DateTimeOffset? readAt,
                                               DateTimeOffset now, TimeSpan staleAfter, int cap = MaxShown)
    {
        // Reuses Build's hide rules so no timer is armed for a hidden card; a null result means
        // there is nothing to wait for.
        if (!Build(game, list, readAt, now, staleAfter, null, CultureInfo.InvariantCulture).Visible)
            return null;

        // Build returned a visible card, so readAt and list are non-null past this point. The
        // stale moment is the latest this can return; every candidate below only pulls it earlier.
        var at    = readAt!.Value + staleAfter;
        var since = CodeDates.ListStart(list!);

        var active = list!.ActiveAt(now);
        // Must pick the same rows Build does, using the same order, cap and clamp to at least one,
        // or a shown code's date change would be missed.
        var shown  = new HashSet<string>(
            CodeDates.Order(active, now).Take(Math.Max(1, cap)).Select(c => c.Code), StringComparer.Ordinal);

        foreach (var c in active)
        {
            // Expiry applies to every active code, shown or not, because it changes the active
            // count.
            if (c.ExpiresAt is { } e && e < at) at = e;

            if (shown.Contains(c.Code))
            {
                if (CodeDates.NextChange(c, now, since) is { } change && change < at) at = change;
            }
            else if (c.ExpiresAt is { } expires && expires - CodeDates.EndsSoonWithin > now && expires - CodeDates.EndsSoonWithin < at)
                at = expires - CodeDates.EndsSoonWithin;
        }

        return at;
    }

    // What to actually sleep for before re-checking: until `deadline`, but
    // never less
    // than the slack (or the rebuild fires before the boundary passes and re-arms
    // for ~0 straight away), and never more than a timer can be armed for
    public static TimeSpan WaitUntil(DateTimeOffset deadline, DateTimeOffset now)
    {
        var wait = deadline - now;
        // A deadline already passed still waits the slack rather than a negative span. For
        // example, a deadline 3 s ago gives 0 + 1 s = 1 s.
        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;

        wait += DeadlineSlack;
        // A deadline two days away gives 12 h; the rebuild then re-arms for the remainder.
        return wait > MaxWait ? MaxWait : wait;
    }

    public const string RewardSeparator = " · ";

    /// <summary>
    /// Null or empty rewards give an empty line. For example, with en-US counts, 1500 gives
    /// "Primogem ×1,500".
    /// </summary>
    public static string RewardLine(IReadOnlyList<CodeReward>? rewards, CultureInfo culture) =>
        rewards is not { Count: > 0 } ? string.Empty : string.Join(RewardSeparator, rewards.Select(r => r.Name + " ×" + r.Count.ToString("N0", culture)));
}
