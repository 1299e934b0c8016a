using System.Text;

namespace GI_Subtitles.Services.Stamina;

/// <summary>
/// Reads the game's own "value/max" pair and nothing else. "160/200" and "160 / 200",
/// full-width digits and the slash, are all accepted once the text has been normalised.
/// The maximum must be this game's, and anything else on the line other than spaces,
/// '+' or '|' refuses. A value above the game's ceiling refuses too.
/// </summary>
public static class StaminaTextParser
{
    /// <summary>How many digits one side can have before it is a timer, not stamina.</summary>
    public const int MaxValueDigits = 4;

    /// <summary>
    /// Without a hold value the ceiling is 9999, the largest value MaxValueDigits digits allow.
    /// </summary>
    public static int Ceiling(Games.GameStamina? stamina) => stamina?.Hold ?? 9999;

    public static bool TryParse(string? text, Games.GameStamina? stamina, out int value)
    {
        value = 0;
        if (stamina is null || string.IsNullOrWhiteSpace(text)) return false;

        // FormKC turns full-width digits and the full-width slash into ASCII, which IsDigit and
        // the '/' check below rely on.
        var s = text.Normalize(NormalizationForm.FormKC).AsSpan().Trim();
        int i = 0, digits = 0, v = 0;
        // Stopping at MaxValueDigits keeps v at most 9999, so it cannot overflow. A fifth digit is
        // refused just after.
        while (i < s.Length && IsDigit(s[i]) && digits < MaxValueDigits)
        {
            v = v * 10 + (s[i] - '0');
            i++;
            digits++;
        }

        // No digits, or more than MaxValueDigits of them.
        if (digits == 0 || (i < s.Length && IsDigit(s[i]))) return false;

        i = SkipSpaces(s, i);
        if (i >= s.Length || s[i] != '/') return false;
        i = SkipSpaces(s, i + 1);

        // The maximum must be this game's.
        var max = stamina.Max.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The maximum is matched as exact text. "2000" against 200 leaves a "0" that the loop
        // below refuses, and "0200" never matches.
        if (s.Length - i < max.Length || !s.Slice(i, max.Length).SequenceEqual(max.AsSpan()))
            return false;
        i += max.Length;

        // The rest may only be spaces, '+' or '|'.
        while (i < s.Length)
        {
            if (!char.IsWhiteSpace(s[i]) && s[i] != '+' && s[i] != '|') return false;
            i++;
        }

        // The value may exceed Max up to the game's ceiling.
        if (v > Ceiling(stamina)) return false;
        value = v;
        return true;
    }

    // ASCII digits only: the value is computed from c - '0'.
    private static bool IsDigit(char c) => c is >= '0' and <= '9';
    private static int SkipSpaces(ReadOnlySpan<char> s, int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        return i;
    }
}
