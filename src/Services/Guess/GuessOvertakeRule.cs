using System.Globalization;
using System.Text;

namespace GI_Subtitles.Services.Guess
{
    /// <summary>
    ///     Decides from a new standing and the stored references whether the player passed their reference place on a
    ///     watched board, and what the references become. The game board, when there is one, and the overall board
    ///     are watched. A stale copy of the answer is not acted on.
    /// </summary>
    public static class GuessOvertakeRule
    {
        /// <summary>The boards to watch: the player's "game" board when there is one, and always the overall board.</summary>
        public static IReadOnlyList<string> Watched(string gameBoard)
        {
            // "global" in any case, or a blank board, leaves only the overall board, so it is
            // never watched twice.
            if (string.IsNullOrWhiteSpace(gameBoard) ||
                string.Equals(gameBoard, "global", StringComparison.OrdinalIgnoreCase))
            {
                return ["global"];
            }

            // Board names are trimmed and lower-cased, so lookups and stored keys match whatever
            // casing the setting holds.
            return [gameBoard.Trim().ToLowerInvariant(), "global"];
        }

        /// <summary>
        ///     Apply the new read to the stored references. <paramref name="lastShownDay" /> is the user-local day,
        ///     "yyyy-MM-dd", of the last notice; <paramref name="localDay" /> turns a time into such a day and
        ///     defaults to the local clock.
        /// </summary>
        public static Outcome Evaluate(GuessBaselines baselines, GuessStanding standing, string gameBoard,
            string? lastShownDay = null, Func<DateTimeOffset, string>? localDay = null)
        {
            // A null baseline set is treated as empty, so every board starts as First.
            baselines = baselines ?? GuessBaselines.Empty;
            if (standing == null)
            {
                return new Outcome(null, baselines);
            }

            localDay = localDay
                       ?? (static t => GuessNotifySettings.Today(t.LocalDateTime));
            GuessOvertake? candidate = null;
            List<GuessBoardCheck> checks = new();
            foreach (string board in Watched(gameBoard))
            {
                GuessBoardStanding? current = standing.Board(board);
                if (current == null)
                {
                    // The stored reference is reported but not changed when the board has no place
                    // for the player.
                    checks.Add(new GuessBoardCheck(board, null, baselines[board], false, GuessCheckResult.NoPlace));
                    continue;
                }

                GuessBaseline? reference = baselines[board];
                // A reference from another month is dropped, so the first read of a new month
                // gives First rather than comparing against last month's place.
                if (reference != null && !string.Equals(reference.Period, standing.Period, StringComparison.Ordinal))
                {
                    reference = null;
                }

                // A copy whose last score does not match its own points is not compared against.
                if (IsStaleCopy(current))
                {
                    // A stale copy leaves the stored reference as it was, including a reference
                    // from another period.
                    checks.Add(new GuessBoardCheck(board, current, reference, false, GuessCheckResult.StaleCopy));
                    continue;
                }

                // A last score the reference has not counted becomes the reference to compare against.
                GuessPlace? lastScored = LastScoreToUse(current, reference, standing.Period, lastShownDay, localDay);
                bool fromLastScore = lastScored != null;
                if (lastScored != null)
                {
                    // The last score's own rank, points and time replace the reference, so this
                    // read is compared against where that score put the player.
                    reference = new GuessBaseline(standing.Period, lastScored.Rank, lastScored.Points, lastScored.At);
                    // The reference taken from the last score is stored at once, so it is kept
                    // even when the branches below leave the reference as it is.
                    baselines = baselines.With(board, reference);
                }

                GuessBaseline advanced = new(standing.Period, current.Rank, current.Points, standing.At);
                GuessCheckResult result;
                if (reference == null)
                {
                    result = GuessCheckResult.First;
                }
                else if (current.Points <= 0)
                {
                    // A read with zero or negative points replaces the reference but never counts
                    // as a pass.
                    result = GuessCheckResult.NoPoints;
                }
                else if (current.Points < reference.Points)
                {
                    // A void: own points fell, so the place below is not a move. Reset to the place on those
                    // points, so a later score counts against it.
                    result = GuessCheckResult.OwnPointsFell;
                }
                else if (current.Rank > reference.Rank)
                {
                    // Rank alone dropping is not enough to count as a pass: the players ahead on
                    // points must reach the old rank. For example, a reference of #3 and a current
                    // #5 with 3 players holding more points is Passed, while only 2 ahead on
                    // points is a TieBreak.
                    result = PassedOnPoints(current, reference.Rank)
                        ? GuessCheckResult.Passed
                        : GuessCheckResult.TieBreak;
                }
                else
                {
                    result = GuessCheckResult.NothingNew;
                }

                checks.Add(new GuessBoardCheck(board, current, reference, fromLastScore, result));

                if (result == GuessCheckResult.Passed)
                {
                    if (candidate == null)
                    {
                        // Only the first watched board that passes becomes the notice, so the game
                        // board wins over "global" when both pass in one read.
                        candidate = new GuessOvertake(board, reference.Rank, current.Rank, current.Above);
                    }

                    // The reference stays, so the next check still counts from where the player was last told.
                    continue;
                }

                // On tie-breaks only the reference stays; it takes this read's time when it had none.
                if (result == GuessCheckResult.TieBreak)
                {
                    // A reference with no time picks up this read's time, so LastScoreToUse can
                    // compare by time on later reads.
                    if (reference.At == null && standing.At is { } at)
                    {
                        baselines = baselines.With(board, reference with { At = at });
                    }

                    continue;
                }

                // First, NoPoints, OwnPointsFell and NothingNew all move the reference to this
                // read's place, points and time.
                baselines = baselines.With(board, advanced);
            }

            return new Outcome(candidate, baselines) { Checks = checks };
        }

        /// <summary>
        ///     Whether the fresh last score is a real update to compare against the stored reference. Without a
        ///     reference it is always used.
        /// </summary>
        private static GuessPlace? LastScoreToUse(GuessBoardStanding current, GuessBaseline? stored,
            string period, string? lastShownDay, Func<DateTimeOffset, string> localDay)
        {
            GuessPlace? lastScore = current.LastScored;
            if (lastScore == null)
            {
                return null;
            }

            if (stored == null)
            {
                return lastScore;
            }

            // The reference carries the score time of the read where it was set; a score stamped after it is one
            // not counted yet.
            if (stored.At is { } referenceAt)
            {
                // When the reference has a time, the comparison is by time only; the points test
                // below is reached only for a reference with no time.
                return lastScore.At > referenceAt ? lastScore : null;
            }

            // Without a time on the reference, more points than it holds are a score not counted yet.
            if (lastScore.Points > stored.Points)
            {
                return lastScore;
            }

            // A score on or before the day already told about this month was counted.
            if (ToldThisMonth(lastShownDay, period, localDay) &&
                string.CompareOrdinal(localDay(lastScore.At), lastShownDay) <= 0)
            {
                return null;
            }

            return lastScore;
        }

        /// <summary>
        ///     A copy of the monthly answer whose last score carries other points than the standing itself; a stale
        ///     copy is never a move.
        /// </summary>
        public static bool IsStaleCopy(GuessBoardStanding? current)
        {
            GuessPlace? c = current?.LastScored;
            // The null-forgiving operator holds because c is non-null only when current is
            // non-null.
            return c != null && c.Points != current!.Points;
        }

        /// <summary>
        ///     Whether the stored day, "yyyy-MM-dd" by the user's clock, falls on or after the first day of the
        ///     standing's month. An empty value is never taken as told.
        /// </summary>
        private static bool ToldThisMonth(string? lastShownDay, string period, Func<DateTimeOffset, string> localDay)
        {
            if (string.IsNullOrEmpty(lastShownDay) || string.IsNullOrEmpty(period))
            {
                return false;
            }

            if (!DateTimeOffset.TryParseExact(period + "-01", "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset firstDay))
            {
                // When the period does not parse as "yyyy-MM", the month test falls back to a
                // prefix match on the stored day.
                return lastShownDay.StartsWith(period + "-", StringComparison.Ordinal);
            }

            // The first of the month is taken as midnight UTC and turned into a user-local day, so
            // the month start follows the user's clock like the stored day.
            return string.CompareOrdinal(lastShownDay, localDay(firstDay)) >= 0;
        }

        /// <summary>
        ///     How many players the board is known to order ahead of the player on points, or null when that is not
        ///     known. The count the standing carries is used first; otherwise, when the place above has more points,
        ///     everyone above, <c>rank − 1</c>.
        /// </summary>
        public static int? AheadOnPoints(GuessBoardStanding? current)
        {
            if (current == null)
            {
                return null;
            }

            if (current.Ahead is { } ahead)
            {
                return ahead;
            }

            // When the place above has more points, everyone above must too, so rank − 1 are
            // ahead; for example, at #7 that gives 6. An equal or unknown place above gives null.
            return current.Above is { } above && above.Points > current.Points
                ? current.Rank - 1
                : null;
        }

        /// <summary>
        ///     Whether the players known to be ahead on points reach the reference rank. Unknown is not known to
        ///     have.
        /// </summary>
        public static bool PassedOnPoints(GuessBoardStanding? current, int referenceRank) =>
            AheadOnPoints(current) is { } ahead && ahead >= referenceRank;

        /// <summary>
        ///     Re-record the baselines after a notice reached its destination: the watched boards are re-anchored on
        ///     the standing just delivered as the reference, so the next read compares against what the player was
        ///     told. When the notice's board (<paramref name="noticeBoard" />) is outside the watched set, it is
        ///     anchored too.
        /// </summary>
        public static GuessBaselines Delivered(GuessBaselines baselines, GuessStanding? standing,
            string? gameBoard, string? noticeBoard = null)
        {
            baselines = baselines ?? GuessBaselines.Empty;
            if (standing == null)
            {
                return baselines;
            }

            List<string> anchor = Watched(gameBoard).ToList();
            // The notice board is normalised the same way as Watched does, so Contains finds it
            // when it is already watched.
            string? extra = noticeBoard?.Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(extra) && !anchor.Contains(extra))
            {
                anchor.Add(extra);
            }

            // A stale copy is not anchored.
            foreach (string board in anchor)
            {
                GuessBoardStanding? current = standing.Board(board);
                if (current != null && !IsStaleCopy(current))
                {
                    // Each anchored board takes this standing's place, points and time, which
                    // replaces any reference taken from a last score.
                    baselines = baselines.With(board, new GuessBaseline(standing.Period, current.Rank, current.Points, standing.At));
                }
            }

            return baselines;
        }

        /// <summary>
        ///     The <c>since</c> value: each watched board with the time of its reference, "0" when it has none.
        /// </summary>
        public static string Since(GuessBaselines baselines, string? gameBoard) =>
            string.Join(",", Watched(gameBoard).Select(b => b + ":" + (baselines?[b]?.At is { } at ? Iso(at) : "0")));

        /// <summary>The time in UTC to the millisecond, ISO 8601.</summary>
        public static string Iso(DateTimeOffset t) =>
            t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

        /// <summary>One line on the state of the read: the answer's period and what each watched board told of the player.</summary>
        public static string Describe(
            GuessStanding? standing,
            Outcome? outcome,
            TimeSpan nextRead)
        {
            StringBuilder text = new StringBuilder("Guess standing");
            if (standing == null)
            {
                return text.Append(": no standing in the answer; next read in ").Append(nextRead).Append('.').ToString();
            }

            text.Append(" (").Append(standing.Period).Append("): ");
            IReadOnlyList<GuessBoardCheck> checks = outcome?.Checks ?? Array.Empty<GuessBoardCheck>();
            // All on an empty list is true, so a null outcome is reported as no place or nothing
            // played.
            if (checks.All(c => c.Result == GuessCheckResult.NoPlace))
            {
                text.Append(standing.PlayedThisMonth ? "no place this month yet (played)" : "nothing played this month");
            }
            else
            {
                text.Append(string.Join("; ", checks.Select(DescribeCheck)));
            }

            text.Append(outcome?.Candidate != null ? "; notice: " + outcome.Candidate.Board : "; no notice");
            return text.Append("; next read in ").Append(nextRead).Append('.').ToString();
        }

        private static string DescribeCheck(GuessBoardCheck c)
        {
            if (c.Current == null)
            {
                return c.Board + " no place";
            }

            string now = $"{c.Board} #{c.Current.Rank} ({c.Current.Points} pts)";
            // The reference stays null for First; the text then shows only the current place.
            string reference = c.Reference == null
                ? null
                : c.FromLastScore
                    ? $"#{c.Reference.Rank} after the last score ({Short(c.Reference.At)})"
                    : $"#{c.Reference.Rank} at the last read";
            return c.Result switch
            {
                GuessCheckResult.First => now + " first place seen, kept as the start",
                GuessCheckResult.NoPoints => now + " no points yet",
                GuessCheckResult.Passed => $"{now} passed: {reference} → #{c.Current.Rank}",
                GuessCheckResult.TieBreak => AheadOnPoints(c.Current) is { } ahead
                    ? $"{now} lower than {reference} on tie-breaks only ({ahead} with more points), the reference kept"
                    : now + " lower than " + reference + " behind a player with the same points; who has more is not known, the reference kept",
                GuessCheckResult.OwnPointsFell =>
                    $"{now} own points fell since {reference} ({c.Reference!.Points} → {c.Current.Points}, a void), re-based",
                GuessCheckResult.StaleCopy => now + $" a stale copy (the last score has {c.Current.LastScored?.Points} pts), skipped, the stored place kept",
                _ => now + " nothing new (was " + reference + ")"
            };
        }

        private static string Short(DateTimeOffset? t) =>
            t is { } at
                ? at.UtcDateTime.ToString("yyyy-MM-dd HH:mm'Z'", CultureInfo.InvariantCulture)
                : "unknown time";

        /// <summary>
        ///     The outcome of reading a new standing against the stored references: the overtake to tell about (null
        ///     when there is nothing to tell), and the references afterwards.
        /// </summary>
        public sealed record Outcome(GuessOvertake? Candidate, GuessBaselines Baselines)
        {
            /// <summary>What this read found of the player on each watched board.</summary>
            public IReadOnlyList<GuessBoardCheck> Checks { get; init; } = Array.Empty<GuessBoardCheck>();
        }
    }

    /// <summary>
    ///     What one read found of the player on one watched board, what the reference was, and what that led to.
    /// </summary>
    public sealed record GuessBoardCheck(
        string Board,
        GuessBoardStanding? Current,
        GuessBaseline? Reference,
        bool FromLastScore,
        GuessCheckResult Result);
}
