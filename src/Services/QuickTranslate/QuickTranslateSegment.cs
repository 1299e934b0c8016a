using System;
using System.Collections.Generic;
using System.Linq;
using GI_Subtitles.Services.Text;
using GI_Subtitles.Services.Translation;

namespace GI_Subtitles.Services.QuickTranslate
{
    public sealed class QuickTranslateSegment
    {
        public string Source { get; }
        public string EnglishKey { get; }
        public string Translation { get; }
        public bool IsMatched { get; }

        public QuickTranslateSegment(string source, string englishKey, string translation, bool isMatched)
        {
            Source = source ?? "";
            EnglishKey = englishKey ?? "";
            Translation = translation ?? "";
            IsMatched = isMatched;
        }

        public static QuickTranslateSegment Unmatched(string source) => new(source, "", "", false);
    }

    /// <summary>Result of a segmenter probe: the stored matched value and the source key it belongs to.</summary>
    public readonly struct MatchProbe
    {
        /// <summary>Matched translation/reference to instantiate for the candidate.</summary>
        public string Value { get; }

        /// <summary>Source key text that produced this match.</summary>
        public string Key { get; }

        /// <summary>True when the matcher saw multiple candidates at the same distance.</summary>
        public bool Ambiguous { get; }

        public MatchProbe(string value, string key, bool ambiguous)
        {
            Value = value;
            Key = key;
            Ambiguous = ambiguous;
        }
    }

    /// <summary>
    /// Splits OCR lines into an ordered mix of matched subtitle segments and unmatched
    /// runs. A greedy single pass: at each position the first newline-joined span
    /// (up to MaxLeadLines lines) that matches is taken, then extended while the
    /// following lines continue the same key.
    /// </summary>
    public static class QuickTranslateSegmenter
    {
        public const int MaxLines = 200;
        public const int MaxChars = 6000;
        /// <summary>Most lines a span probe covers.</summary>
        public const int MaxLeadLines = 12;
        /// <summary>Below this length only an exact match counts.</summary>
        private const int ExactBelow = 6;
        private const double MatchTolerance = 0.25;
        private const double AlignTolerance = 0.3;
        // Share of a key a span must cover before it counts as complete.
        private const double CompleteCoverage = 0.9;
        private const int MaxSpanChars = 2000;

        public static readonly TimeSpan Budget = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Word boxes -> ordered lines. Boxes are grouped into rows by vertical position
        /// within a band of 0.4 times the median box height; each row is joined left to
        /// right with spaces.
        /// </summary>
        public static IReadOnlyList<string> OrderLines(IEnumerable<(string Text, float Y, float X, float Height)> blocks)
        {
            if (blocks == null)
                return Array.Empty<string>();
            var words = blocks
                .Where(b => !string.IsNullOrWhiteSpace(b.Text))
                .OrderBy(b => b.Y)
                .ToList();
            if (words.Count == 0)
                return Array.Empty<string>();

            var heights = words.Select(b => b.Height).Where(h => h > 0).OrderBy(h => h).ToList();
            // Median height taken from the sorted list; boxes without height are ignored and 1 is
            // used when none remain. Example: heights 10, 12, 30 give 12 and a band of 4.8.
            float lineHeight = heights.Count > 0 ? heights[heights.Count / 2] : 1f;
            float band = 0.4f * lineHeight;

            // Rows: words whose vertical positions lie within `band` of the row's first word.
            var rows = new List<List<(string Text, float Y, float X, float Height)>>();
            float rowY = float.NaN;
            foreach (var w in words)
            {
                // Rows are anchored to their first word, not a running average, so a slowly
                // drifting baseline starts a new row.
                if (rows.Count == 0 || Math.Abs(w.Y - rowY) > band)
                {
                    rows.Add(new List<(string, float, float, float)>());
                    rowY = w.Y;
                }
                rows[^1].Add(w);
            }

            return rows.Select(r => string.Join(" ",
                r.OrderBy(b => b.X).Select(b => b.Text.Trim()))).ToList();
        }

        /// <summary>Dictionary probe backed by the production <see cref="OptimizedMatcher"/>.</summary>
        public static Func<string, MatchProbe> ProbeWith(OptimizedMatcher matcher)
        {
            return text =>
            {
                if (matcher == null)
                    return default;
                var value = matcher.FindClosestMatch(text, out var key, out _, out var ambiguous);
                return new MatchProbe(value, key, ambiguous);
            };
        }

        public static IReadOnlyList<QuickTranslateSegment> Segment(
            IReadOnlyList<string> lines, Func<string, MatchProbe> match)
        {
            var result = new List<QuickTranslateSegment>();
            if (lines == null || lines.Count == 0 || match == null)
                return result;

            var raw = new List<string>();
            var norm = new List<string>();
            int chars = 0;
            foreach (var line in lines)
            {
                // The limits are checked before a line is added, so the last line kept may push
                // chars past MaxChars.
                if (raw.Count >= MaxLines) break;
                if (chars >= MaxChars) break;
                if (string.IsNullOrWhiteSpace(line)) continue;
                var normLine = OptimizedMatcher.NormalizeInput(line, true);
                // Lines that normalize to nothing are dropped from both lists, which keeps raw and
                // norm index-aligned.
                if (normLine.Length == 0) continue;
                raw.Add(line.Trim());
                norm.Add(normLine);
                chars += line.Length;
            }

            var unmatched = new List<string>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int i = 0;
            while (i < raw.Count)
            {
                // The budget is checked only between positions, so one TryMatchAt call may run
                // past it.
                if (sw.Elapsed > Budget)
                {
                    // Out of time: the rest goes out as one fallback run.
                    unmatched.AddRange(raw.Skip(i));
                    break;
                }

                var hit = TryMatchAt(raw, norm, i, match, out int end);
                if (hit == null)
                {
                    unmatched.Add(raw[i]);
                    i++;
                    continue;
                }

                // Pending unmatched lines are flushed before the hit so the output keeps the input
                // order.
                Flush(unmatched, result);
                result.Add(hit);
                i = end;
            }

            Flush(unmatched, result);
            return result;
        }

        // --- matching ------------------------------------------------------

        private sealed class Candidate
        {
            public string Key;
            public string Value;
            public string NormKey;
            public int Covered;
            public int End;
            public bool ExactPrefix;

            // While coverage of NormKey is under the threshold the span keeps
            // pulling lines that continue the key.
            public bool NeedsMore => Covered < CompleteCoverage * NormKey.Length;
        }

        private static QuickTranslateSegment TryMatchAt(
            List<string> raw, List<string> norm, int start,
            Func<string, MatchProbe> match, out int end)
        {
            end = start;
            Candidate best = null;

            // Phase 1: probe [start, start+1 .. start+MaxLeadLines]; stop at the first
            // candidate, or as soon as a probe is not ambiguous.
            for (int extra = 1; extra <= MaxLeadLines && start + extra <= raw.Count; extra++)
            {
                best = Evaluate(raw, norm, start, start + extra, match, out bool ambiguous);
                // Only an ambiguous miss keeps lengthening the span; a clear miss ends the search
                // at this start.
                if (best != null || !ambiguous) break;
            }
            if (best == null)
                return null;

            // Phase 2: longer spans may land on a longer key. The landed span is
            // never shortened.
            if (!best.NeedsMore)
            {
                // Phase 2 runs only when the key is already nearly covered, and it accepts only a
                // strictly longer key.
                var limit = Math.Min(raw.Count, start + MaxLeadLines);
                for (int probe = best.End + 1; probe <= limit; probe++)
                {
                    var cand = Evaluate(raw, norm, start, probe, match, out bool ambiguous);
                    if (cand != null && cand.NormKey.Length > best.NormKey.Length)
                    {
                        best = cand;
                        break;
                    }
                    if (!ambiguous) break;
                }
            }

            int covered = best.Covered;
            int segEnd = best.End;

            // Extend forward over lines that align with the same key.
            while (best.NeedsMore && segEnd < raw.Count)
            {
                // Each aligned line advances covered through the key. The first line that fails
                // stops the extension.
                if (!TryAlign(norm[segEnd], best.NormKey, ref covered))
                    break;
                best.Covered = covered;
                segEnd++;
            }

            // A candidate that is not an exact prefix must reach the coverage threshold, or the
            // position counts as unmatched.
            if (!best.ExactPrefix && best.NeedsMore)
                return null;

            end = segEnd;
            var source = string.Join("\n", raw.GetRange(start, segEnd - start));
            return new QuickTranslateSegment(source, best.Key, Finish(best.Value, best.Key, source), true);
        }

        private static Candidate Evaluate(
            List<string> raw, List<string> norm, int start, int end,
            Func<string, MatchProbe> match, out bool ambiguous)
        {
            ambiguous = false;
            // Bounds the normalize/probe/fill work AND keeps a long multi-line span
            // from matching a longer wrong key on the strength of the start alone.
            if (end - start > 1 && SpanLength(norm, start, end) > MaxSpanChars)
                return null;

            var window = string.Join("\n", raw.GetRange(start, end - start));
            var span = string.Concat(norm.GetRange(start, end - start));

            MatchProbe probeResult;
            try { probeResult = match(window); }
            catch { return null; }
            ambiguous = probeResult.Ambiguous;

            if (string.IsNullOrEmpty(probeResult.Value) || string.IsNullOrEmpty(probeResult.Key))
                return null;

            // Normalize the probe's key the same way as the lines.
            var normKey = OptimizedMatcher.NormalizeInput(probeResult.Key, true);
            if (normKey.Length == 0) return null;

            // The key's head must also match the span's first line.
            var firstNorm = norm[start];
            // Comparing only the head of the key stops a span from matching a key that merely ends
            // the same way.
            if (!Close(Distance(firstNorm, Prefix(normKey, firstNorm.Length)), firstNorm.Length))
                return null;

            // When the key is at least as long as the span, only its prefix is compared, because
            // the rest may still come from later lines.
            bool exactPrefix = normKey.Length >= span.Length;
            if (!Close(Distance(span, exactPrefix ? Prefix(normKey, span.Length) : normKey), span.Length))
                return null;

            return new Candidate
            {
                Key = probeResult.Key,
                Value = probeResult.Value,
                ExactPrefix = normKey.StartsWith(span, StringComparison.Ordinal),
                NormKey = normKey,
                Covered = Math.Min(span.Length, normKey.Length),
                End = end,
            };
        }

        /// <summary>
        /// Two-pointer: advances offset through <paramref name="normKey"/> while
        /// <paramref name="normLine"/> matches its head within the distance tolerance.
        /// </summary>
        private static bool TryAlign(string normLine, string normKey, ref int offset)
        {
            int len = normLine.Length;
            if (len == 0)
                return true;

            // Search a window around the expected offset.
            int radius = Math.Max(8, len / 3);
            int lo = Math.Max(0, offset - radius), hi = Math.Min(normKey.Length - 1, offset + radius);
            float bestDist = float.MaxValue;
            int bestOffset = -1;

            for (int pos = lo; pos <= hi; pos++)
            {
                int avail = Math.Min(len, normKey.Length - pos);
                // Positions near the end of the key leave less than 60% of the line to compare,
                // and later positions only leave less, so the loop stops.
                if (avail < len * 0.6f) break;

                float limit = (float)Math.Max(1, AlignTolerance * len);
                float dist = OcrWeightedDistance.Calculate(
                    normLine.AsSpan(0, avail),
                    normKey.AsSpan(pos, avail),
                    limit);
                // Characters of the line that run past the end of the key count as full edits.
                dist += len - avail;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestOffset = pos + avail;
                }
            }

            // Short lines must align exactly, the same rule Close uses for probes.
            bool close = len < ExactBelow
                ? bestDist == 0
                : bestDist <= Math.Max(1, AlignTolerance * len);
            if (close)
            {
                offset = bestOffset;
            }
            return close;
        }

        private static string Finish(string value, string key, string source)
        {
            // A literal backslash-n in the stored value becomes a real newline before markup is
            // stripped.
            var clean = GameTextFormatter.StripMarkup(value.Replace("\\n", "\n"));
            return GameTextFormatter.HasTokens(clean) ? GameTextFormatter.FillFromSource(key, clean, source) : clean;
        }

        private static void Flush(List<string> unmatched, List<QuickTranslateSegment> result)
        {
            if (unmatched.Count == 0)
                return;
            result.Add(QuickTranslateSegment.Unmatched(string.Join("\n", unmatched)));
            unmatched.Clear();
        }
        
        private static int SpanLength(List<string> norm, int start, int end)
        {
            int len = 0;
            for (int i = start; i < end; i++) len += norm[i].Length;
            return len;
        }

        private static string Prefix(string s, int len) => s.Length <= len ? s : s.Substring(0, len);

        private static float Distance(string a, string b)
        {
            // The limit is the longer length, so the distance is computed in full rather than cut
            // off early.
            float limit = Math.Max(a.Length, b.Length);
            return OcrWeightedDistance.Calculate(a.AsSpan(), b.AsSpan(), limit);
        }

        private static bool Close(float d, int len)
            => len >= ExactBelow
                ? d <= Math.Max(1, MatchTolerance * len)
                : d == 0;
    }
}
