/*
 * Maps skill kinds and equipment slot names to vector icons built from path markup, each set with
 * its own fallback glyph. It also forwards game accent colours to the theme lookup. Every geometry
 * is parsed and frozen once when its class initialises, and the same instance is handed to every
 * caller. Lookups ignore case but not surrounding whitespace.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace GI_Subtitles.Views
{
    public static class SkillGlyphs
    {
        /// <summary>
        /// Null, empty and unmatched kinds all get Unknown. Matching is exact apart from case, so
        /// "Tune Break" with a space does not find the tune_break glyph.
        /// </summary>
        public static Geometry For(string? kind)
            => !string.IsNullOrEmpty(kind) && Glyphs.TryGetValue(kind, out var g) ? g : Unknown;

        /// <summary>
        /// Geometry.Parse throws on malformed path data. Because this runs inside a static
        /// initialiser, one bad string makes the whole class fail on first use. Freezing blocks
        /// changes to the shared instance and lets it be read from any thread.
        /// </summary>
        static Geometry G(string data) { var g = Geometry.Parse(data); g.Freeze(); return g; }

        /// <summary>
        /// Keys are the kind strings callers pass in, compared ignoring case. Adding a kind means
        /// adding an entry here.
        /// </summary>
        static readonly Dictionary<string, Geometry> Glyphs = new(StringComparer.OrdinalIgnoreCase)
        {
            ["basic"]       = G("M14 6l6 6-9 9H5v-6z M3 21l6-6 3 3-6 6"),
            ["skill"]       = G("M10 20l-6-6 8-8 4 2 2 4z"),
            ["ultimate"]    = G("M12 21s-8-5.6-8-11a5 5 0 018-4 5 5 0 018 4c0 5.4-8 11-8 11z"),
            ["passive"]     = G("M4 14 12 6 20 14 12 22z"),
            ["talent"]      = G("M5 21V9a7 7 0 0114 0v12 M9 21v-6h6v6"),
            ["technique"]   = G("M9 4v6l-4 5H5a8 8 0 0 1 10-10z M11 22c3.5-2.6 6-5 7-9-2.3-.8-5-.5-7 .8z"),
            ["dodge"]       = G("M13 6a2.5 2.5 0 0 1 2.3 3.5L13.7 10l3.5 1c2.4.7 2.7 4-.5 4h-5l-2-3 2.3-1.2-2.6-1L11 10l-2 1.5a2.5 2.5 0 1 1-1.6-2.3z M6.5 13.5l-4 4 1 2.5 3.5-2 1.8-3.3z"),
            ["assist"]      = G("M17.6 9.2l-1.3 1-1.8-1-3.1 3.1-.7 2.1 1.2-.5.9 2.6 3.2 4.2-1.1.8 1.7 2.1 1.1-1.1.9.7-.8-1.1 1.7-1.4 1.5-1.3-.9 1.2v4l-2-1-2.4-1.7-1.2-3.8 1.4-1.4-2.4-2.8-2.2.9 2.2-2.2-1.7-2.7 2.7-.3 1.9-1.8-.3-1.6-3.1-.6.7-2.4h.5c.3-1.1 1-2.1 1.7-2l1-1.2 1.6.5 1.5-1.6h1.2l1.6 1.6 1.5-.5 1 1.2.8.3v1.1l1.6 1.5zM13 12a1 1 0 1 0 0 2 1 1 0 0 0 0-2z M7.5 17a1.5 1.5 0 1 0 0 3 1.5 1.5 0 0 0 0-3z"),
            ["chain"]       = G("M10 6V5h3v1h2v2h-1v1h-1v1H9V8H8V7H7V6zM9 10h6v4H9z M4 16h3v-1h2v-1h6v1h2v1h3v2h-1v2h-3v-1h-2v-1H9v1H7v1H4v-2H3v-2h1z"),
            ["special"]     = G("M20 16l-4 4-7-7a5.7 5.7 0 1 1 1-8.9L10 6l6 6-4 4zm-4 0-2-2"),
            ["core"]        = G("M13 5v4h-3v3l-2 1v4l2 1v4h3v-4h3v-4l-2-1v-3h-1V5z"),
            ["liberation"]  = G("M12 4v2.3A4.5 4.5 0 1 1 7.3 11H5v2H3v2h2v5h5v-3h2v3h5v-5h2v-2h-2v-2h-2.3A4.5 4.5 0 1 1 10 6.2V4z"),
            ["forte"]       = G("M8 17h8l2-9-4 3.5L12 7l-2 4.5L6 8z M7 19h10v2H7v-2z"),
            ["intro"]       = G("M12 5l6 6h-4v8h-4v-8H6z M5 19h14"),
            ["outro"]       = G("M8 3h8v7l4 5v2H4v-2l4-5zm-2 19h12M9 6h6v4l2 2H7l2-2z"),
            ["tune_break"]  = G("M7 14h4v5H7v-2h2v-1H7zm10 8h-4v-5h4v2h-2v1h2zM11 5v7.2a3 3 0 1 1-2-2.8V7H7V5zm4 0v7.2a3 3 0 1 1-2-2.8V7h-2V5zM12.6 4h2.4v16h-2.4z"),
        };

        static readonly Geometry Unknown = G("M10 14l4-6h-5v10z M6 20l3.8-4H4v-2h6.5l-3.8 4h7.2v2z");
    }

    public static class GameAccents
    {
        /// <summary>
        /// Pure forwarder: the colour, including what happens for a null game, comes entirely from
        /// Themes.GameLook.AccentOf.
        /// </summary>
        public static Color For(string? game) => Themes.GameLook.AccentOf(game);
    }

    public static class SlotIcons
    {
        public static Geometry For(string? slot)
        {
            if (string.IsNullOrEmpty(slot)) return Unknown;
            // Any slot beginning with disc, in any case, maps to the single disc icon before the
            // exact lookup, so "disc1" and "Disc 4" share it. Because this test comes first, a
            // future key starting with disc other than disc itself would never be reached.
            if (slot.StartsWith("disc", StringComparison.OrdinalIgnoreCase)) return Icons["disc"];
            return Icons.TryGetValue(slot, out var icon) ? icon : Unknown;
        }

        static Geometry G(string data) { var g = Geometry.Parse(data); g.Freeze(); return g; }

        static readonly Dictionary<string, Geometry> Icons = new(StringComparer.OrdinalIgnoreCase)
        {
            ["sands"]   = G("M20 3h1v1l-8 8v8h5v2H7v-2h5v-8L4 4V3h1z"),
            ["goblet"]  = G("M5 4h14c0 6-2.5 10.5-6.5 11.5V21h4v2H7.5v-2h4v-5.5C7.5 14.5 5 10 5 4zm2.2 2C7.7 10.6 9.4 14 12 14s4.3-3.4 4.8-8z"),
            ["circlet"] = G("M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zm0 18a8 8 0 1 1 0-16 8 8 0 0 1 0 16z M5.5 7.5l3 3.2 3.5-6.2 3.5 6.2 3-3.2L15 17H9z"),
            ["body"]    = G("M4 7l4 1.3V19H8v-4H6v4H4zm16 0l-4 1.3V19h-2v-4h-2v4h-2v-7.7z M9 6l1.2-2h3.6L15 6h-6zM7 19h10v2H7z"),
            ["feet"]    = G("M3 16c0-3.5 2.5-6.5 6.3-7.1L11 12H6v2h3v3H6v1h5v-2h2.5l.5 2H3z M6 19h13v3H6z"),
            ["sphere"]  = G("M3 5h18v3H3zm0 6h18v3H3zm0 6h18v3H3zm7-12h4v3h-4zm4 6h-4v3h4zm-4 6h4v3h-4z"),
            ["rope"]    = G("M4 4h3v2h2v2h6V6h2V4h3v3h-2v2h-2V7H8v2H6v2H4zM7 17h2v-2H7zm0 2v-2H5v2zm10-6h2v-2h-2zm0 6v-2h-2v2z M6 19h12v2H6z"),
            ["disc"]    = G("M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zm0 7a3 3 0 1 1 0 6 3 3 0 0 1 0-6z"),
        };

        /// <summary>
        /// This fallback is separate from SkillGlyphs.Unknown, so the two can draw different
        /// shapes.
        /// </summary>
        static readonly Geometry Unknown = G("M12 2a7 7 0 0 0-1.7 13.8V18h3.4v-2.2A7 7 0 0 0 12 2zm2.4 7.2-1.2.9v1.4h-2.4v-1.4l-1.2-.9V8.6h1v.8h1.6v-.8h1zM8.4 17h7.2v2H8.4z");
    }
}
