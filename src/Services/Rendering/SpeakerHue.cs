using System;
using System.Runtime.CompilerServices;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Views;

namespace GI_Subtitles.Services.Rendering;

/// <summary>
/// Speaker-element hue, read from the loaded character catalog. A colouring hint only.
/// </summary>
public static class SpeakerHue
{
    /// <summary>The speaker's element colour, or null for: no speaker, an unindexed name, or no
    /// loaded catalog for the game. Never blocks; any lookup fault yields null.</summary>
    public static System.Windows.Media.Color? For(string gameTag, string speaker)
    {
        // Blank game tag or speaker means no hue, before any catalog access.
        if (string.IsNullOrWhiteSpace(gameTag) || string.IsNullOrWhiteSpace(speaker))
            return null;
        try
        {
            // Only a catalog that is already loaded is used.
            if (CharacterCatalogService.StateOf(gameTag) != CatalogLoadState.Loaded)
                return null;
            // Used only when the task has already succeeded; Result is read without blocking
            // because IsCompletedSuccessfully is checked first.
            var load = CharacterCatalogService.GetAsync(gameTag);
            if (!load.IsCompletedSuccessfully || load.Result is not { IsEmpty: false } catalog)
                return null;
            // The name index is built once per catalog instance and dropped with it, since
            // ConditionalWeakTable holds the catalog weakly.
            if (!Elements.GetValue(catalog, Index).TryGetValue(Normalize(speaker), out string element)
                || string.IsNullOrWhiteSpace(element))
                return null;
            return ElementPalette.For(catalog.Game, element);
        }
        catch (Exception)
        {
            return null;                              // hue is a hint; a lookup fault never reaches the caller
        }
    }

    /// <summary>Catalog names may carry a parenthesised suffix; index on the part before it,
    /// trimmed and lower-cased.</summary>
    internal static string Normalize(string name)
    {
        // For example, " Amber (Event) " becomes "amber"; a parenthesis at position 0 is kept,
        // because only paren > 0 cuts.
        string s = name.Trim();
        int paren = s.IndexOf(" (", StringComparison.Ordinal);
        if (paren > 0) s = s[..paren];
        return s.Trim().ToLowerInvariant();
    }

    private static readonly ConditionalWeakTable<CharacterCatalog, System.Collections.Generic.Dictionary<string, string>> Elements = new();

    // First record per (bare) name wins — TryAdd keeps the first entry in catalog order.
    private static System.Collections.Generic.Dictionary<string, string> Index(CharacterCatalog catalog)
    {
        // Keys are already lower-cased by Normalize, so ordinal comparison is enough.
        var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        foreach (CharacterRecord c in catalog.Characters)
            if (!string.IsNullOrWhiteSpace(c?.Name))
                map.TryAdd(Normalize(c.Name), c.Element);
        return map;
    }
}
