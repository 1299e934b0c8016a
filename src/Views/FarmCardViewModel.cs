/*
 * Turns a FarmCardModel into display-ready text, brushes and nested book, row and step view
 * models, all computed once in the constructor. Every string goes through the localizer L, which
 * takes a key and an English fallback. The constructor picks a Polish or US English culture, then
 * builds the weekday header, the reset countdown, a Monday-first week strip, the same-books line,
 * a daily tip, the book and row lists and the player-state message. Tier brushes are built once as
 * frozen gradients and shared by every card; steps and books reach them through TierBrush.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using GI_Subtitles.Services.Today;

namespace GI_Subtitles.Views
{
    /// <summary>The card's design in one place: tier frames and the presented model — rows,
    /// ×N counts, weekday, the same-books-return line, tips and player-state text.</summary>
    public sealed class FarmCardViewModel
    {
        public sealed record WeekCell(string Letter, bool IsToday, bool IsSame);

        /// <summary>
        /// Pairs of gradient stops indexed by tier 0 to 2; TierBrush clamps any other tier into
        /// this range.
        /// </summary>
        private static readonly (Color Top, Color Bottom)[] TierFrames =
        {
            (Color.FromRgb(0x5e, 0x93, 0x7c), Color.FromRgb(0x33, 0x63, 0x53)),
            (Color.FromRgb(0x5b, 0x88, 0xcc), Color.FromRgb(0x33, 0x55, 0x92)),
            (Color.FromRgb(0x9e, 0x77, 0xc9), Color.FromRgb(0x5c, 0x43, 0x8a)),
        };

        /// <summary>
        /// Built once when the type loads, so every card and step shares these frozen brushes.
        /// </summary>
        private static readonly Brush[] TierBrushes = TierFrames.Select(f => Frame(f.Top, f.Bottom)).ToArray();

        /// <summary>
        /// Out-of-range tiers take the nearest frame: -1 gives tier 0 and 5 gives tier 2, so a bad
        /// tier never throws.
        /// </summary>
        public static Brush TierBrush(int tier) => TierBrushes[Math.Clamp(tier, 0, TierBrushes.Length - 1)];

        public sealed class BookVm
        {
            /// <summary>
            /// mineText is empty when the player owns none of the book's characters, and then the
            /// tooltip lists only the region and the item names, one per line.
            /// </summary>
            public BookVm(FarmBook b, string mineText)
            {
                Book = b;
                MineText = mineText;
                // The tooltip names the region, the materials and the player's count.
                Tooltip = string.Join("\n", new[] { b.Region }.Concat(b.Items).Concat(mineText.Length > 0 ? new[] { mineText } : Array.Empty<string>()));
            }

            public FarmBook Book { get; }
            public string Series => Book.Series;
            public string Region => Book.Region;
            public string IconPath => Book.IconPath;
            public int Mine => Book.Mine;
            public bool HasMine => Book.Mine > 0;
            public string MineText { get; }
            public string Tooltip { get; }

            /// <summary>Every book is framed in the top tier.</summary>
            public Brush Frame => TierBrush(2);
        }

        public sealed class RowVm
        {
            public RowVm(FarmRow r, string levelText, IReadOnlyList<StepVm> steps)
            {
                Row = r;
                LevelText = levelText;
                Steps = steps;
                ElementBrush = ElementPalette.Brush(ElementPalette.For("Genshin", r.Element), 255);
            }

            public FarmRow Row { get; }
            public string Name => Row.Name;
            public string Initial => Row.Initial;
            public string AvatarPath => Row.IconPath;
            public string LevelText { get; }
            public Brush ElementBrush { get; }
            public IReadOnlyList<StepVm> Steps { get; }
        }

        public sealed class StepVm
        {
            public StepVm(FarmStep s, string talentName, string inGame, string topText)
            {
                Step = s;
                Levels = $"{s.Level} → {s.Target}";
                // A bonus of zero or less gives an empty text, which turns HasBonus off.
                BonusText = s.Bonus > 0 ? "+" + s.Bonus.ToString(CultureInfo.InvariantCulture) : "";
                CountText = "×" + s.Count.ToString(CultureInfo.InvariantCulture);
                // Empty parts are dropped, so the top hint, the in-game line and the crown line
                // appear only when they apply; a non-top step with no bonus and no crown shows
                // just the talent name and "Item ×Count".
                Tooltip = string.Join("\n", new[] { talentName, s.IsTop ? topText : "", inGame, $"{s.Item} ×{s.Count}", s.Crown ? "Crown of Insight ×1" : "" }.Where(x => x.Length > 0));
            }

            public FarmStep Step { get; }
            public string Short => Step.Short;
            public string Levels { get; }
            public string BonusText { get; }
            public bool HasBonus => BonusText.Length > 0;
            public string CountText { get; }
            public bool IsTop => Step.IsTop;
            public bool Crown => Step.Crown;
            public string IconPath => Step.IconPath;
            public Brush Frame => TierBrush(Step.Tier);
            public string Tooltip { get; }
        }

        public FarmCardModel Model { get; }
        public string DayTitle { get; }
        public string ResetText { get; }
        public IReadOnlyList<WeekCell> Week { get; }
        public string TwinText { get; }
        public string Tip { get; }
        public string BooksLabel { get; }
        public bool HasBooks => Books.Count > 0;
        public IReadOnlyList<BookVm> Books { get; }
        public bool IsSunday => Model.IsSunday;
        public bool HasRows => Rows.Count > 0;
        public IReadOnlyList<RowVm> Rows { get; }
        public string MoreText { get; }
        public bool HasMore => MoreText.Length > 0;
        public string PlayerMessage { get; }
        public bool HasPlayerMessage => PlayerMessage.Length > 0;
        public bool ShowAddUid => Model.Player is FarmPlayerState.NoUid or FarmPlayerState.UnknownUid;
        public string AddUidText { get; }
        public string FullListUrl => Model.FullListUrl;

        public FarmCardViewModel(FarmCardModel model, string uiLanguage, Func<string, string, string> L)
        {
            Model = model ?? throw new ArgumentNullException(nameof(model));
            // Without a localizer every key falls back to the English default passed with it.
            L ??= (_, fallback) => fallback;
            // Any language starting with "pl", in any case, formats in pl-PL; everything else,
            // null included, uses en-US.
            CultureInfo culture = CultureInfo.GetCultureInfo(uiLanguage?.StartsWith("pl", StringComparison.OrdinalIgnoreCase) == true ? "pl-PL" : "en-US");
            // Some cultures print weekdays lowercase; the header is capitalized.
            string rawDay = culture.DateTimeFormat.GetDayName(model.Weekday);
            // Only the first character is uppercased; an empty name is kept as it is.
            DayTitle = rawDay.Length > 0 ? char.ToUpper(rawDay[0], culture) + rawDay[1..] : rawDay;
            ResetText = string.Format(culture, L("FarmCard_ResetIn_Format", "Resets in {0}"), Duration(model.ResetIn, culture, L));
            // The comma list is read Monday first; a list with fewer than seven entries leaves the
            // missing days' letters empty.
            string[] letters = L("FarmCard_WeekLetters", "Mo,Tu,We,Th,Fr,Sa,Su").Split(',');
            int twin = Twin((int)model.Weekday);
            Week = Enumerable.Range(0, 7).Select(i =>
            {
                int d = (i + 1) % 7; // Monday first.
                bool today = d == (int)model.Weekday;
                // Marks the other days with the same books. With today Tuesday (2), Twin gives
                // Friday (5), so Friday and Sunday are marked. On Sunday nothing is marked, and
                // today's cell is never marked.
                bool same = !model.IsSunday && (d == twin || d == 0) && !today;
                return new WeekCell(i < letters.Length ? letters[i].Trim() : "", today, same);
            }).ToList();
            // The day key's fallback is the English DayOfWeek name of the twin day.
            TwinText = model.IsSunday
                ? L("FarmCard_Sunday", "All domains are open on Sunday")
                : string.Format(culture, L("FarmCard_Twin_Format", "The same books return {0} and on Sunday"),
                    L($"FarmCard_On_{twin}", ((DayOfWeek)twin).ToString()));
            // The key cycles through FarmCard_Tip_1 to FarmCard_Tip_4 by reset day; an
            // untranslated key gives an empty tip.
            Tip = L($"FarmCard_Tip_{TipIndex(model)}", "");
            BooksLabel = model.IsSunday ? L("FarmCard_BooksMine", "Your books today") : L("FarmCard_Books", "Today's books");
            Books = model.Books.Select(b => new BookVm(b, b.Mine > 0
                ? string.Format(culture, L("FarmCard_Mine_Format", "Your characters: {0}"), b.Mine) : "")).ToList();
            // These formats are fetched once and reused for every row and step.
            string levelFormat = L("FarmCard_Level_Format", "Lv. {0}");
            string inGame = L("FarmCard_InGame_Format", "In game {0} → {1}");
            Rows = model.Rows.Select(r => new RowVm(r,
                string.Format(culture, levelFormat, r.Level),
                r.Steps.Select(s => new StepVm(s,
                    L("FarmCard_Talent_" + s.Kind, s.Kind),
                    s.Bonus > 0 ? string.Format(culture, inGame, s.Level + s.Bonus, s.Target + s.Bonus) : "",
                    L("FarmCard_Top", "Level this one first"))).ToList())).ToList();
            // Empty when no rows were left out, which hides the line through HasMore.
            MoreText = model.MoreRows > 0
                ? string.Format(culture, L("FarmCard_More_Format", "+{0} more on the full list"), model.MoreRows) : "";
            // Any player state not listed gives an empty message, which hides it through
            // HasPlayerMessage.
            PlayerMessage = model.Player switch
            {
                FarmPlayerState.NoUid => L("FarmCard_NoUid", "Add your UID in Settings to see your characters"),
                FarmPlayerState.Unavailable => L("FarmCard_Unavailable", "Your showcase can't be read right now. Today's books are above."),
                FarmPlayerState.ShowcaseEmpty => L("FarmCard_ShowcaseEmpty", "Your showcase is empty or hidden. In the game: Profile › Character Showcase."),
                FarmPlayerState.NothingToday => L("FarmCard_NothingToday", "None of your showcase characters needs today's books."),
                FarmPlayerState.UnknownUid => L("FarmCard_UnknownUid", "No player has this UID. Check it in Settings › Characters."),
                FarmPlayerState.CatalogMissing => L("FarmCard_CatalogMissing", "Your characters will show once Kaption has downloaded the character data."),
                _ => "",
            };
            // Shown only while ShowAddUid is true; an unknown UID asks the player to check the UID
            // instead of adding one.
            AddUidText = model.Player == FarmPlayerState.UnknownUid ? L("FarmCard_CheckUid", "Check UID") : L("FarmCard_AddUid", "Add UID");
        }

        /// <summary>The same books return the weekday ⇄ its mirror (Sunday has none: -1).</summary>
        public static int Twin(int weekday) => weekday == 0 ? -1 : weekday <= 3 ? weekday + 3 : weekday - 3;

        /// <summary>
        /// Counts whole UTC days since the Unix epoch at the reset moment and maps them to 1 to 4.
        /// A reset at 172800 s is day 2, which gives tip 3.
        /// </summary>
        private static int TipIndex(FarmCardModel m) => (int)(m.Reset.ToUnixTimeSeconds() / 86400 % 4) + 1;

        /// <summary>
        /// Whole hours are floored, and shorter spans are rounded up to at least one minute. For
        /// example, 1 h 50 min gives "1 h", 30 s gives "1 min", and a zero or negative span also
        /// gives "1 min".
        /// </summary>
        private static string Duration(TimeSpan t, CultureInfo culture, Func<string, string, string> L)
            => t.TotalHours >= 1
                ? string.Format(culture, L("FarmCard_Hours_Format", "{0} h"), (int)Math.Floor(t.TotalHours))
                : string.Format(culture, L("FarmCard_Minutes_Format", "{0} min"), Math.Max(1, (int)Math.Ceiling(t.TotalMinutes)));

        /// <summary>
        /// The 90-degree angle runs the gradient from top to bottom. Freezing makes the brush
        /// read-only, so the static array can be shared across cards and threads.
        /// </summary>
        private static Brush Frame(Color top, Color bottom)
        {
            LinearGradientBrush b = new(top, bottom, 90);
            b.Freeze();
            return b;
        }
    }
}
