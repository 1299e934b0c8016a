using System.Linq;
using System.Windows;
using System.Windows.Media;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Themes;

/// <summary>
/// Per-game accent colors for the game-neutral UI. A game's manifest declares
/// <c>look.accent</c> (+ the optional <c>look.accentDark</c> / <c>look.glow</c>);
/// <see cref="AddMissingTokens"/> generates matching <c>Game{Stem}Color</c> /
/// <c>Game{Stem}Brush</c> / <c>Game{Stem}GlowColor</c> resources app-wide and
/// <see cref="AddMissingPaletteKeys"/> the rail-indicator brushes into a theme palette, so
/// views resolve them through <c>DynamicResource</c>. <see cref="AccentOf"/> reads the same
/// colors in code; games without an accent fall back to a gold color.
/// </summary>
public static class GameLook
{
    /// <summary>Fallback accent when a game declares no <c>look.accent</c>.</summary>
    private static readonly Color FallbackAccent = Color.FromRgb(0xF2, 0xB8, 0x4B);

    /// <summary>
    /// Generates the per-game resources on <paramref name="target"/> from the registry's listed
    /// manifests: every game with a <c>look.accent</c> gets <c>Game{Stem}Color</c> (the accent),
    /// <c>Game{Stem}Brush</c> (a frozen brush of the same color) and <c>Game{Stem}GlowColor</c>
    /// (the declared glow, or the accent when none is declared). Keys already defined in the
    /// dictionary or its merges win.
    /// </summary>
    public static void AddMissingTokens(ResourceDictionary target, GameRegistry registry = null)
    {
        foreach (var manifest in
                 (registry ?? GameRegistry.Current).Listed)
        {
            // Games without a parseable accent get none of the three keys.
            if (!TryParse(manifest.Look?.Accent, out var accent))
                continue;
            var stem = KeyStem(manifest.GameId);
            var colorKey = $"Game{stem}Color";
            // Each key is checked on its own, so a dictionary that defines only the brush still
            // gets a generated color and glow.
            if (!Has(target, colorKey))
                target[colorKey] = accent;
            var brushKey = $"Game{stem}Brush";
            if (!Has(target, brushKey))
                target[brushKey] = Frozen(accent);
            var glowKey = $"Game{stem}GlowColor";
            // Look is non-null here because the accent above parsed; a glow that does not parse
            // falls back to the accent.
            if (!Has(target, glowKey))
                target[glowKey] = TryParse(manifest.Look.Glow, out var glow) ? glow : accent;
        }
    }

    /// <summary>
    /// Completes a theme palette with the per-game rail-indicator brushes it does not already
    /// define. The light palette uses <c>look.accentDark</c> when declared (else <c>look.accent</c>);
    /// the dark palette uses <c>look.accent</c>.
    /// </summary>
    public static ResourceDictionary AddMissingPaletteKeys(ResourceDictionary palette, bool dark,
        GameRegistry registry = null)
    {
        foreach (var manifest in
                 (registry ?? GameRegistry.Current).Listed)
        {
            // The rail key uses the same stem as the Game… keys, so a game's resources share one
            // spelling.
            var railKey = $"RailIndicator{KeyStem(manifest.GameId)}Brush";
            if (Has(palette, railKey))
                continue;
            // If the chosen value is missing or does not parse, no rail brush is added for that
            // game.
            var hex = dark ? manifest.Look?.Accent
                           : manifest.Look?.AccentDark ?? manifest.Look?.Accent;
            if (TryParse(hex, out var color))
                palette[railKey] = Frozen(color);
        }
        return palette;
    }

    /// <summary>The accent color for a game id (cascading resolver); falls back to the gold accent.</summary>
    public static Color AccentOf(string game) =>
        TryParse(
            (GameRegistry.Current.FindLoose(game) ?? GameRegistry.Current.Default)?.Look?.Accent,
            out var color)
            ? color
            : FallbackAccent;

    /// <summary>Key stem for the <c>Game{Stem}…</c> resources: <c>Genshin</c>, <c>Starrail</c>, …</summary>
    /// <remarks>
    /// Ids longer than one character whose letters are all uppercase keep their first character
    /// and have the rest lowercased; every other id is used as written.
    /// </remarks>
    public static string KeyStem(string gameId)
    {
        if (string.IsNullOrEmpty(gameId))
            return string.Empty;
        // Non-letters count as uppercase here: "AB2" gives "Ab2", "A" stays "A", and "StarRail" is
        // kept as written.
        var allCaps = gameId.Length > 1 && gameId.All(c => !char.IsLetter(c) || char.IsUpper(c));
        return allCaps ? gameId[0] + gameId.Substring(1).ToLowerInvariant() : gameId;
    }

    /// <summary>Brush key a view resource / binding uses for this game's accent, e.g. <c>GameGenshinBrush</c>.</summary>
    public static string AccentBrushKey(string game) => $"Game{StemOf(game)}Brush";

    /// <summary>Color key for this game's accent, e.g. <c>GameGenshinColor</c>.</summary>
    public static string AccentColorKey(string game) => $"Game{StemOf(game)}Color";

    /// <summary>Color key for this game's glow, e.g. <c>GameGenshinGlowColor</c>.</summary>
    public static string GlowColorKey(string game) => $"Game{StemOf(game)}GlowColor";

    /// <summary>Brush key for this game's rail indicator bar.</summary>
    public static string RailIndicatorKey(string game) => $"RailIndicator{StemOf(game)}Brush";

    /// <summary>The key stem for a loose preset name: alias/case resolved via the registry, unknown names fall back to Genshin.</summary>
    private static string StemOf(string game)
    {
        var registry = GameRegistry.Current;
        // "Genshin" is used only when the registry has neither a match nor a default.
        return KeyStem((registry.FindLoose(game) ?? registry.Default)?.GameId ?? "Genshin");
    }

    /// <summary>Whether a resource key is already defined in the dictionary or any merge.</summary>
    private static bool Has(ResourceDictionary d, string key) =>
        d.Contains(key) || d.MergedDictionaries.Any(m => Has(m, key));

    private static SolidColorBrush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        // Frozen brushes are read-only and can be shared across threads and dictionaries.
        brush.Freeze();
        return brush;
    }

    private static bool TryParse(string hex, out Color color)
    {
        color = default;
        if (string.IsNullOrEmpty(hex))
            return false;
        try
        {
            // Named colors parse as well as hex; only format errors are swallowed, and any other
            // exception reaches the caller.
            color = (Color)ColorConverter.ConvertFromString(hex);
            return true;
        }
        catch (System.Exception ex) when (ex is System.FormatException or System.NotSupportedException)
        {
            return false;
        }
    }
}
