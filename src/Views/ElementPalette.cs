/*
 * Resolves display colours for elemental type names and derives readable text colours and brushes
 * from them. A name is canonicalised, then looked up in the current game's own hue table when its
 * manifest declares one, then in the built-in Shared table, and otherwise gets a neutral grey.
 * Each manifest's hue table is parsed on first use and cached per manifest instance. Sort order
 * comes from position in Shared, and the contrast helpers rest on WCAG relative luminance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Views
{
    public static class ElementPalette
    {
        static readonly Color Neutral = Rgb(0x9C, 0xA3, 0xAF);
        static readonly Color DarkInk = Rgb(0x15, 0x16, 0x1B);

        /// <summary>
        /// Blank or whitespace names return Neutral without touching the registry. A game's
        /// override table only replaces the names it lists, so a manifest with a partial table
        /// still gets built-in colours for every other element. A name found in neither table also
        /// falls back to Neutral.
        /// </summary>
        public static Color For(string? game, string? element)
        {
            if (string.IsNullOrWhiteSpace(element)) return Neutral;
            element = Canon(element);
            var manifest = GameRegistry.Current.FindLoose(game);
            // The override table is built by ParseHues the first time a given manifest instance is
            // seen and is reused on later calls.
            if (manifest?.Look?.ElementHues is { } custom
                && GameHues.GetValue(manifest, m => ParseHues(m)).TryGetValue(element, out var override_))
                return override_;

            return ByName.TryGetValue(element, out var hit) ? hit.Colour : Neutral;
        }

        static Dictionary<string, Color> ParseHues(GameManifest manifest)
        {
            var map = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            // An entry whose value ColorConverter rejects is logged and skipped rather than
            // failing the table. Keys that are equal after Canon, ignoring case, leave the later
            // value in the map.
            foreach (var entry in manifest.Look!.ElementHues!)
                try { map[Canon(entry.Key)] = (Color)ColorConverter.ConvertFromString(entry.Value); }
                catch (Exception ex) when (ex is FormatException or NotSupportedException)
                { Log.Warn($"Game manifest {manifest.Id}: element hue {entry.Key} is not a colour."); }
            return map;
        }

        /// <summary>
        /// Returns the element's position in Shared, so sorting follows the table's listing. Null
        /// and unknown names return int.MaxValue and sort last. Game overrides have no effect on
        /// order.
        /// </summary>
        public static int Order(string? element)
            => element != null && ByName.TryGetValue(Canon(element), out var hit) ? hit.Order : int.MaxValue;

        /// <summary>
        /// Only non-breaking spaces and outer whitespace are normalised, so inner spacing must
        /// still match: "Auric  Ink" with two spaces finds nothing.
        /// </summary>
        static string Canon(string element) => element.Replace('\u00A0', ' ').Trim();

        // Badge text colour for a given fill.
        public static Color InkOn(Color fill)
        {
            var bg = Luminance(fill);
            // These are the contrast ratios of the fill against DarkInk and against white, whose
            // luminance is 1, hence 1.05. Ties go to DarkInk. A white fill gives light = 1, so
            // DarkInk wins. A black fill gives light = 21, so white wins.
            var dark = (bg + 0.05) / (Luminance(DarkInk) + 0.05);
            var light = 1.05 / (bg + 0.05);
            return dark >= light ? DarkInk : Colors.White;
        }

        // Colour for text on a dark or light surface, tinted toward the element.
        public static Color Readable(Color hue, bool darkSurface)
        {
            var target = darkSurface ? Colors.White : Rgb(0x11, 0x18, 0x27);
            // The cast truncates. For example, red 0xEC mixed 25% toward white is 236 + 19 × 0.25
            // = 240.75, stored as 240. The result is always fully opaque.
            static byte Mix(byte a, byte b, double t) => (byte)(a + ((b - a) * t));
            var shift = darkSurface ? 0.25 : 0.35;
            return Rgb(
                Mix(hue.R, target.R, shift),
                Mix(hue.G, target.G, shift),
                Mix(hue.B, target.B, shift));
        }

        /// <summary>
        /// The input colour's own alpha is ignored and replaced by alpha. Freezing makes the brush
        /// read-only, so callers cannot change it after it is returned.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush Brush(Color c, byte alpha = 0xFF)
        {
            var brush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
            brush.Freeze();
            return brush;
        }

        // First occurrence wins, so a universal element is never shadowed.
        static Dictionary<string, (int Order, Color Colour)> Index()
        {
            var map = new Dictionary<string, (int, Color)>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < Shared.Length; i++)
                if (!map.ContainsKey(Shared[i].Name))
                    map[Shared[i].Name] = (i, Shared[i].Colour);
            return map;
        }

        static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

        // WCAG relative luminance.
        static double Luminance(Color c)
        {
            static double Channel(byte v)
            {
                var x = v / 255.0;
                // Linearises one sRGB channel; values at or below the threshold use the
                // straight-line segment instead of the power curve.
                return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        }

        static readonly (string Name, Color Colour)[] Shared =
        {
            ("Pyro", Rgb(0xEC, 0x6A, 0x3F)), ("Hydro", Rgb(0x3E, 0x92, 0xE6)),
            ("Anemo", Rgb(0x35, 0xB8, 0x9F)), ("Electro", Rgb(0xA4, 0x6B, 0xD8)),
            ("Dendro", Rgb(0x86, 0xB5, 0x32)), ("Cryo", Rgb(0x6C, 0xC4, 0xDE)),
            ("Geo", Rgb(0xDD, 0xA7, 0x33)), ("Physical", Rgb(0xA3, 0xAB, 0xB5)),
            ("Fire", Rgb(0xEC, 0x6A, 0x3F)), ("Ice", Rgb(0x6C, 0xC4, 0xDE)),
            ("Lightning", Rgb(0xA4, 0x6B, 0xD8)), ("Wind", Rgb(0x35, 0xB8, 0x9F)),
            ("Quantum", Rgb(0x74, 0x66, 0xE0)), ("Imaginary", Rgb(0xE6, 0xC5, 0x40)),
            ("Electric", Rgb(0x3E, 0x9B, 0xF0)), ("Ether", Rgb(0xE8, 0x55, 0x8E)),
            ("Frost", Rgb(0x9A, 0xD8, 0xEC)), ("Auric Ink", Rgb(0xC9, 0xA1, 0x4A)),
            ("Honed Edge", Rgb(0xB8, 0xBE, 0xC8)), ("Lumiflux", Rgb(0xD9, 0x8A, 0xE8)),
            ("Glacio", Rgb(0x3E, 0x9F, 0xE0)), ("Fusion", Rgb(0xE6, 0x6B, 0x47)),
            ("Aero", Rgb(0x38, 0xC2, 0x8E)), ("Spectro", Rgb(0xD8, 0xBE, 0x48)),
            ("Havoc", Rgb(0xD4, 0x47, 0x98)),
        };

        /// <summary>
        /// This must stay below Shared. Static initialisers run in source order, and otherwise
        /// Index would read a null array and the class would fail to initialise.
        /// </summary>
        static readonly Dictionary<string, (int Order, Color Colour)> ByName = Index();

        // Keyed per manifest so a reloaded game never inherits a stale table.
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameManifest, Dictionary<string, Color>> GameHues = new();
    }
}
