using System;
using System.Globalization;

namespace GI_Subtitles.Views.Shell
{
    /// <summary>
    /// The dashboard's plural surfaces need west-slavic forms: in Polish "linia" has one form for 1,
    /// a second for 2–4 and a third for the rest — "18 657 linijek", "2 linie". The resource value
    /// is pipe-separated forms, picked by number. Other languages keep the two-form rule (first form
    /// for 1, second for the rest).
    /// </summary>
    public static class Plural
    {
        /// <summary>Format one numbered surface: <paramref name="forms"/> is the resource value
        /// (pipe-separated forms with the number spliced in via {0:N0}), <paramref name="n"/> picks the
        /// form. Empty/absent forms → the bare number.</summary>
        public static string Format(string? forms, long n, CultureInfo culture)
        {
            if (string.IsNullOrEmpty(forms))
            {
                return n.ToString("N0", culture);
            }
            var parts = forms.Split('|');
            // With three or more forms, languages other than Polish use only the first two. Two
            // forms always follow the rule "one versus other", even in Polish.
            var fmt = parts.Length switch
            {
                1 => parts[0],
                2 => n == 1 ? parts[0] : parts[1],
                _ => culture.TwoLetterISOLanguageName == "pl" ? parts[PolishIndex(n)]
                    : n == 1 ? parts[0]
                    : parts[1],
            };
            // The number is spliced in as {0}, so a form without a placeholder shows no number.
            return string.Format(culture, fmt, n);
        }

        /// <summary>Polish cardinal rule:
        /// one = 1 · few = 2–4, 22–24, 32–34, … (not 12–14)
        /// · many = everything else. Indexes into the 3-form string.</summary>
        public static int PolishIndex(long n)
        {
            if (n == 1)
            {
                return 0;
            }
            // Math.Abs throws for long.MinValue.
            var m10 = Math.Abs(n) % 10;
            var m100 = Math.Abs(n) % 100;
            // && binds tighter than "or" in the pattern, so this reads as m10 in 2..4 and m100 not
            // in 12..14. For example, 22 gives 1, 12 gives 2, and 5 gives 2.
            return m10 is >= 2 and <= 4 && m100 is < 12 or > 14 ? 1 : 2;
        }
    }
}
