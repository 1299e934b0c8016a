/*
 * Works out which catalog character a set of text lines is about. The constructor indexes
 * normalized skill names and character names, keeping only keys that belong to exactly one
 * character. Detect scores each distinct line: a skill match, exact or fuzzy for long keys, earns
 * two points, and a character-name match earns one. It accepts the leader only with at least two
 * points and at least double the runner-up. SkillIndexFor maps a line back to a skill position
 * within a chosen record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GI_Subtitles.Services.Translation;

namespace GI_Subtitles.Services.Characters
{
    public sealed class CharacterDetector
    {
        private const int SkillWeight = 2;
        private const int NameWeight  = 1;

        /// <summary>
        /// Normalized keys shorter than this are never produced, so very short names and lines
        /// neither index nor match.
        /// </summary>
        private const int MinKeyLength  = 4;
        private const int MinFuzzyLength = 8;

        private readonly Dictionary<string, CharacterRecord> _skills =
            new Dictionary<string, CharacterRecord>(StringComparer.Ordinal);

        private readonly Dictionary<string, CharacterRecord> _names =
            new Dictionary<string, CharacterRecord>(StringComparer.Ordinal);

        public CharacterDetector(CharacterCatalog catalog)
        {
            // Without a catalog both indexes stay empty, and Detect then always returns null.
            if (catalog is null) return;

            Dictionary<string, HashSet<CharacterRecord>> skillOwners =
                new Dictionary<string, HashSet<CharacterRecord>>(StringComparer.Ordinal);
            Dictionary<string, HashSet<CharacterRecord>> nameOwners =
                new Dictionary<string, HashSet<CharacterRecord>>(StringComparer.Ordinal);

            foreach (CharacterRecord c in catalog.Characters)
            {
                foreach (CharacterSkill skill in c.Skills)
                foreach (string key in Keys(skill.Name))
                    Add(skillOwners, key, c);

                foreach (string key in Keys(c.Name))
                    Add(nameOwners, key, c);
            }

            // A key owned by two or more characters identifies none of them and is dropped. The
            // HashSet counts a character once even when several of its own skills yield the same
            // key.
            foreach (KeyValuePair<string, HashSet<CharacterRecord>> kv in skillOwners.Where(kv => kv.Value.Count == 1))
                _skills[kv.Key] = kv.Value.First();
            foreach (KeyValuePair<string, HashSet<CharacterRecord>> kv in nameOwners.Where(kv => kv.Value.Count == 1))
                _names[kv.Key] = kv.Value.First();
        }

        public CharacterRecord Detect(IReadOnlyList<string> lines)
        {
            if (lines is null || lines.Count == 0 || (_skills.Count == 0 && _names.Count == 0))
                return null;

            Dictionary<CharacterRecord, int> scores = new Dictionary<CharacterRecord, int>();
            HashSet<string> seenFirstKeys = new HashSet<string>(StringComparer.Ordinal);

            foreach (string line in lines)
            {
                List<string> keys = Keys(line).ToList();
                if (keys.Count == 0) continue;
                // A line whose first key (its full normalized text when long enough) was already
                // seen is skipped, so a repeated caption scores once.
                if (!seenFirstKeys.Add(keys[0])) continue;

                CharacterRecord hit;
                // Each line scores at most once. Skill lookups come first, and a name is tried
                // only when neither the exact nor the fuzzy skill lookup hits.
                if (TryExact(_skills, keys, out hit) || TryFuzzy(keys, out hit))
                    Bump(scores, hit, SkillWeight);
                else if (TryExact(_names, keys, out hit))
                    Bump(scores, hit, NameWeight);
            }

            if (scores.Count == 0) return null;

            List<KeyValuePair<CharacterRecord, int>> ranked = scores.OrderByDescending(kv => kv.Value).ToList();
            int best = ranked[0].Value;
            int second = ranked.Count > 1 ? ranked[1].Value : 0;

            // With A=4 and B=2, 4 is not below 2×2, so A wins. With A=2 and B=2, or a single name
            // hit giving A=1, the result is null.
            if (best < SkillWeight || best < SkillWeight * second) return null;
            return ranked[0].Key;
        }

        public static int SkillIndexFor(CharacterRecord record, string line)
        {
            if (record is null) return -1;
            List<string> keys = Keys(line).ToList();
            if (keys.Count == 0) return -1;
            // Only exact key equality counts here, and the first skill in catalog order that
            // shares a key wins. The result is -1 when no skill matches.
            for (int i = 0; i < record.Skills.Count; i++)
            foreach (string key in Keys(record.Skills[i].Name))
                if (keys.Contains(key, StringComparer.Ordinal))
                    return i;
            return -1;
        }

        private static IEnumerable<string> Keys(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) yield break;

            string full = OptimizedMatcher.NormalizeInput(text, true);
            if (full.Length >= MinKeyLength)
                yield return full;

            // A labelled line such as "Name: text" adds the normalized part after the colon as a
            // second key. This happens only when the colon sits at index 1 to 32 and something
            // follows it.
            int colon = text.IndexOf(':');
            if (colon > 0 && colon <= 32 && colon < text.Length - 1)
            {
                string tail = OptimizedMatcher.NormalizeInput(text.Substring(colon + 1), true);
                if (tail.Length >= MinKeyLength && tail != full)
                    yield return tail;
            }
        }

        private static bool TryExact(Dictionary<string, CharacterRecord> index, List<string> keys, out CharacterRecord hit)
        {
            foreach (string key in keys)
                if (index.TryGetValue(key, out hit)) return true;
            hit = null;
            return false;
        }

        private bool TryFuzzy(List<string> keys, out CharacterRecord hit)
        {
            hit = null;
            float bestDist = float.MaxValue;

            foreach (string needle in keys)
            {
                if (needle.Length < MinFuzzyLength) continue;
                // The allowed distance is a tenth of the needle length but at least 1: an
                // 8-character key allows 1, and a 25-character key allows 2.5. Skill keys
                // differing in length by more than 2 are skipped. The closest hit over all needles
                // wins, and on a tie the first one found is kept.
                float max = Math.Max(1f, needle.Length * 0.1f);

                foreach (KeyValuePair<string,CharacterRecord> kv in _skills)
                {
                    if (Math.Abs(kv.Key.Length - needle.Length) > 2) continue;
                    float d = OcrWeightedDistance.Calculate(needle.AsSpan(), kv.Key.AsSpan(), max);
                    if (d <= max && d < bestDist) { bestDist = d; hit = kv.Value; }
                }
            }
            return hit != null;
        }

        private static void Add(Dictionary<string, HashSet<CharacterRecord>> owners, string key, CharacterRecord c)
        {
            if (!owners.TryGetValue(key, out HashSet<CharacterRecord> set)) owners[key] = set = new HashSet<CharacterRecord>();
            set.Add(c);
        }

        private static void Bump(Dictionary<CharacterRecord, int> scores, CharacterRecord c, int by)
            => scores[c] = scores.TryGetValue(c, out int v) ? v + by : by;
    }
}
