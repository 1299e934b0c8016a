/// A game version — a major and a minor number, never a patch. Versions may come with three
/// parts; subtitle packs stop at two, so versions are cut down here to where they can drift.
using System.Globalization;

namespace GI_Subtitles.Services.Notices;

/// <param name="Major">The first number — a game's chapter boundary.</param>
/// <param name="Minor">The second number — the live-service patches inside a chapter.</param>
public readonly record struct GameVersion(int Major, int Minor) : IComparable<GameVersion>
{
    /// <summary>
    /// Major decides first, so 5.9 sorts before 6.0.
    /// </summary>
    public int CompareTo(GameVersion other)
        => Major != other.Major ? Major.CompareTo(other.Major) : Minor.CompareTo(other.Minor);

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}");

    /// <summary>
    /// Parses a pack version like <c>6.5-1</c>, keeping the major and minor and dropping the
    /// build after the first dash; <c>5.7.1</c> reads as <c>5.7</c>. False for anything that is
    /// not two or three numbers.
    /// </summary>
    public static bool TryParse(string? packVersion, out GameVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(packVersion)) return false;

        // Only the text before the first dash is read: "6.5-1" gives "6.5", and "5.7.1" gives
        // three parts.
        var parts = packVersion.Trim().Split('-')[0].Split('.');
        if (parts.Length < 2 || parts.Length > 3) return false;

        if (!IsNumber(parts[0], out var major) || !IsNumber(parts[1], out var minor)) return false;
        // The third part is checked to be digits but then dropped, so "5.7.x" fails while "5.7.1"
        // reads as 5.7.
        if (parts.Length == 3 && !IsNumber(parts[2], out _)) return false;

        // Major and minor are only parsed, not range-checked, so "0.0" parses.
        version = new(major, minor);
        return true;
    }

    /// Plain digits only: no signs, no whitespace.
    private static bool IsNumber(string s, out int n) => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n);
}
