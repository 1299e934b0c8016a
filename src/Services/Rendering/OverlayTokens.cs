using System;
using System.Collections.Generic;
using System.Linq;

namespace GI_Subtitles.Services.Rendering
{
    /// <summary>
    /// Named colour roles drawn from Tokens.xaml, shared by the overlay surfaces.
    /// </summary>
    public static class OverlayTokens
    {
        /// <summary>Width of the Kaption mark's artwork, in its own drawing units.</summary>
        public const double MarkUnits = 32;

        /// <summary>The Kaption mark artwork from Tokens.xaml, frozen; null when it cannot be loaded.</summary>
        public static System.Windows.Media.Drawing Mark => OwnMark.Value;

        /// <summary>
        /// Reads the mark from the same bundled Tokens.xaml as the colours; any failure ends in
        /// null, so callers must check before drawing.
        /// </summary>
        private static System.Windows.Media.Drawing LoadMark()
        {
            try
            {
                if (new System.Windows.ResourceDictionary
                        { Source = new System.Uri(OverlayFonts.PackBase, "Themes/Tokens.xaml") }["KaptionMark"]
                    is System.Windows.Media.DrawingImage image && image.Drawing is { } drawing)
                {
                    // CloneCurrentValue plus Freeze gives a read-only copy that can be drawn by
                    // any surface and from any thread, without touching the dictionary's instance.
                    System.Windows.Media.Drawing frozen = drawing.CloneCurrentValue();
                    frozen.Freeze();
                    return frozen;
                }
            }
            catch (Exception)
            {
                // The mark is decoration; a failed artwork load must not take a surface down.
            }
            return null;
        }

        /// <summary>
        /// Colour roles: the live application theme first, then the bundled Tokens.xaml,
        /// then the compiled default.
        /// </summary>
        public static System.Windows.Media.Color Panel => Get("OverlayPanelColor", System.Windows.Media.Colors.Black);
        public static System.Windows.Media.Color Text => Get("OverlayTextColor", System.Windows.Media.Colors.White);
        public static System.Windows.Media.Color Outline => Get("OverlayOutlineColor", System.Windows.Media.Color.FromArgb(0xD9, 0x00, 0x00, 0x00));
        public static System.Windows.Media.Color Shadow => Get("OverlayShadowColor", System.Windows.Media.Color.FromArgb(0x73, 0x00, 0x00, 0x00));

        // Card-internal roles.
        public static System.Windows.Media.Color NameFill => Get("OverlayNameFillColor", System.Windows.Media.Color.FromArgb(0x29, 0xFF, 0xFF, 0xFF));
        public static System.Windows.Media.Color NameText => Get("OverlayNameTextColor", System.Windows.Media.Color.FromRgb(0xF2, 0xF4, 0xF8));
        public static System.Windows.Media.Color Answer => Get("OverlayAnswerColor", System.Windows.Media.Color.FromArgb(0xB0, 0xE8, 0xD8, 0xA0));
        public static System.Windows.Media.Color Separator => Get("OverlaySeparatorColor", System.Windows.Media.Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF));
        public static System.Windows.Media.Color PreviewBand => Get("OverlayPreviewBandColor", System.Windows.Media.Color.FromArgb(0x8C, 0x0B, 0x0D, 0x17));
        public static System.Windows.Media.Color PreviewBandLine => Get("OverlayPreviewBandLineColor", System.Windows.Media.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));

        /// <summary>Resolve a theme colour: the live application resources when reachable from
        /// this thread, then the bundled tokens, then <paramref name="fallback"/>.</summary>
        public static System.Windows.Media.Color Get(string key, System.Windows.Media.Color fallback)
        {
            // Application.Current can be null, and its resources belong to the UI thread; off that
            // thread the live theme is skipped, not marshalled.
            try
            {
                System.Windows.Application app = System.Windows.Application.Current;
                if (app != null && app.Dispatcher.CheckAccess()
                    && app.TryFindResource(key) is System.Windows.Media.Color live)
                    return live;
            }
            catch (Exception)
            {
                // A failed theme lookup falls back to the bundled tokens.
            }
            // Only keys starting with "Overlay" or "Game" are bundled, so any other key always
            // resolves to the fallback.
            return Own.Value.TryGetValue(key, out System.Windows.Media.Color c) ? c : fallback;
        }

        public static System.Windows.Media.SolidColorBrush Brush(System.Windows.Media.Color c)
        {
            // Frozen brushes can be shared across elements and threads and are never changed
            // afterwards.
            var b = new System.Windows.Media.SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Keeps the colour's RGB and replaces its alpha; for example, Panel with 176 gives a panel
        /// about 69% opaque.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush Brush(System.Windows.Media.Color c, byte alpha) =>
            Brush(System.Windows.Media.Color.FromArgb(alpha, c.R, c.G, c.B));

        private static IReadOnlyDictionary<string, System.Windows.Media.Color> LoadColors()
        {
            var colors = new Dictionary<string, System.Windows.Media.Color>(StringComparer.Ordinal);
            // Loaded once through the Lazy below; a parse or resource fault leaves an empty map,
            // and every role then uses its compiled default.
            try
            {
                var tokens = new System.Windows.ResourceDictionary
                    { Source = new System.Uri(OverlayFonts.PackBase, "Themes/Tokens.xaml") };
                foreach (object k in tokens.Keys)
                {
                    // Non-string keys and non-Color values are skipped; a later duplicate key
                    // overwrites an earlier one.
                    if (k is string key
                        && (key.StartsWith("Overlay", StringComparison.Ordinal) || key.StartsWith("Game", StringComparison.Ordinal))
                        && tokens[key] is System.Windows.Media.Color color)
                        colors[key] = color;
                }
            }
            catch (Exception)
            {
                // Missing tokens leave the compiled defaults in charge.
            }
            return colors;
        }

        /// <summary>
        /// Lazy with default thread safety: the dictionary is parsed at most once, on first colour
        /// request.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<string, System.Windows.Media.Color>> Own = new(LoadColors);

        private static readonly Lazy<System.Windows.Media.Drawing> OwnMark = new(LoadMark);
    }
}
