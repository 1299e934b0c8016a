/*
 * Tracks, per game and language, how many files a pack listing reported, and raises Changed only
 * when a pair is first seen or flips between zero and non-zero files.
 */
using System.Collections.Concurrent;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Translation;

public static class PackAvailability
{
    static readonly ConcurrentDictionary<string, int> Listed = new(StringComparer.Ordinal);

    public static event Action? Changed;

    public static void Record(string game, string language, int files)
    {
        if (string.IsNullOrWhiteSpace(game) || string.IsNullOrWhiteSpace(language))
            return;
        var k = Key(game, language);
        // E.g. going from 3 to 5 files raises nothing, while going from 3 to 0 raises Changed.
        bool changed = !Listed.TryGetValue(k, out var prev) || (prev == 0) != (files == 0);
        Listed[k] = Math.Max(0, files);
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// A beta game whose recorded count is zero counts as coming; an unrecorded pair does not.
    /// </summary>
    public static bool IsComing(string game, string language) =>
        !string.IsNullOrWhiteSpace(game) && !string.IsNullOrWhiteSpace(language)
        && GameRegistry.IsBeta(game) && Listed.TryGetValue(Key(game, language), out var n) && n == 0;

    internal static void Reset() => Listed.Clear();

    static string Key(string game, string language)
    {
        // Known games key by registry Id, others by trimmed lower-case name.
        var gid = GameRegistry.Current.Find(game)?.Id ?? game.Trim().ToLowerInvariant();
        return $"{gid}|{language.Trim().ToLowerInvariant()}";
    }
}
