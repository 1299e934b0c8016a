namespace GI_Subtitles.Services.Characters;

using System;
using System.Globalization;

/// <summary>
/// Writes a guide's stat goals: a figure, a range or an upper bound, with its unit, in the
/// number format of the reader's language.
/// </summary>
public static class StatGoalFormat
{
    /// <summary>The range dash, the Polish digit-group space and the upper-bound sign.</summary>
    public const char EnDash = '–', NarrowNoBreakSpace = '\u202F', AtMost = '≤';

    /// <summary>
    /// A figure rounded to at most two decimals with trailing zeros trimmed, its thousands
    /// grouped; Polish groups with a narrow space and uses a decimal comma.
    /// </summary>
    public static string Number(double value, string language)
    {
        // NaN and infinity write as empty, not as a symbol.
        if (double.IsNaN(value) || double.IsInfinity(value)) return "";
        // A negative figure is written from its absolute value with "-" in front, so rounding and
        // grouping act the same on both signs.
        if (value < 0) return "-" + Number(-value, language);
        var pl = CharacterPageLink.IsPolish(language);
        // Rounding to hundredths goes away from zero, so 1.005 becomes 1.01 where float error
        // permits; 1234.5 gives "1,234.5", or in Polish "1 234,5" with a narrow space.
        var hundredths = Math.Round(value * 100, MidpointRounding.AwayFromZero);
        var whole = Math.Floor(hundredths / 100);
        // Trailing zeros are trimmed, so 2.50 gives "2.5" and 3.00 gives "3" with no decimal sign.
        var fraction = ((long)(hundredths - whole * 100)).ToString("00", CultureInfo.InvariantCulture).TrimEnd('0');
        var digits = Group(((long)whole).ToString(CultureInfo.InvariantCulture), pl ? NarrowNoBreakSpace : ',');
        return fraction.Length > 0 ? digits + (pl ? ',' : '.') + fraction : digits;
    }

    static string Group(string digits, char separator)
    {
        // Figures of up to three digits are not grouped.
        if (digits.Length < 4) return digits;
        var b = new System.Text.StringBuilder(digits.Length + digits.Length / 3);
        // The leading group holds the remainder digits: 12345 gives "12" then ",345".
        var first = digits.Length % 3;
        if (first > 0) b.Append(digits, 0, first);
        for (int i = first; i < digits.Length; i += 3)
        {
            if (b.Length > 0) b.Append(separator);
            b.Append(digits, i, 3);
        }
        return b.ToString();
    }

    /// <summary>
    /// A goal's bounds as text: both ends of a range, the lower bound alone, or an upper bound
    /// after "≤"; then the unit, and "+" for an open goal with a lower bound.
    /// </summary>
    public static string Value(double? min, double? max, string unit, bool open, string language)
    {
        string figure;
        // Equal bounds are written as one figure, not as "5–5".
        if (min is { } lo && max is { } hi && lo != hi) figure = Number(lo, language) + EnDash + Number(hi, language);
        else if (min is { } only) figure = Number(only, language);
        else if (max is { } cap) figure = AtMost + Number(cap, language);
        else return "";
        // The unit is attached with no space, for example "120%+"; the "+" appears only when there
        // is a lower bound, never after an upper bound alone.
        return figure + unit + (open && min != null ? "+" : "");
    }

    /// <summary>One goal line, empty for none.</summary>
    public static string Value(StatGoal goal, string language)
        => goal == null ? "" : Value(goal.Min, goal.Max, goal.Unit, goal.Open, language);
}
