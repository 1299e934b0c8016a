using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Core.Config;

namespace GI_Subtitles.Services.QuickTranslate
{
    /// <summary>
    /// Persisted selection area for Quick Translate, stored in the config as
    /// "x,y,width,height" and validated against the virtual screen when loaded.
    /// </summary>
    public static class QuickTranslateArea
    {
        public const string ConfigKey = "QuickTranslateLastArea";
        public const int MinSide = 8;

        /// <summary>
        /// Invariant culture keeps the stored text free of locale digits and separators, so
        /// TryParse reads it back.
        /// </summary>
        public static string Format(Rectangle r)
            => string.Join(",", new[] { r.X, r.Y, r.Width, r.Height }
                .Select(v => v.ToString(CultureInfo.InvariantCulture)));

        /// <summary>False for anything malformed, smaller than MinSide, or outside the given screen bounds.</summary>
        public static bool TryParse(string s, Rectangle screenBounds, out Rectangle area)
        {
            area = Rectangle.Empty;
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }

            var parts = s.Split(',');
            // Every part must parse before any int.Parse runs, so the Parse on the next step
            // cannot throw.
            if (parts.Length != 4 || parts.Any(p => !int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
            {
                return false;
            }

            var v = parts.Select(p => int.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
            // Width and height below MinSide are rejected here, which also excludes zero and
            // negative sizes.
            if (v[2] < MinSide || v[3] < MinSide)
            {
                return false;
            }

            var rect = new Rectangle(v[0], v[1], v[2], v[3]);
            // The whole rectangle must lie inside the bounds. An area saved on a monitor that is
            // now disconnected is treated as absent.
            if (!screenBounds.Contains(rect))
            {
                return false;
            }

            area = rect;
            return true;
        }

        /// <summary>
        /// Silent conversion of the picker output. False when the pick is empty,
        /// non-finite or smaller than MinSide.
        /// </summary>
        public static bool TryFromPicker(System.Windows.Rect picked, out Rectangle selection)
        {
            selection = Rectangle.Empty;
            // NaN or infinite values would make the int casts meaningless, so they are rejected
            // first.
            if (picked.IsEmpty
                || !double.IsFinite(picked.X) || !double.IsFinite(picked.Y)
                || !double.IsFinite(picked.Width) || !double.IsFinite(picked.Height))
            {
                return false;
            }
            // Each component is rounded on its own. Example: X 10.6 and Width 7.6 give 11 and 8,
            // which passes MinSide.
            var rect = new Rectangle(
                (int)Math.Round(picked.X), (int)Math.Round(picked.Y),
                (int)Math.Round(picked.Width), (int)Math.Round(picked.Height));
            if (rect.Width < MinSide || rect.Height < MinSide)
            {
                return false;
            }
            selection = rect;
            return true;
        }

        public static void Save(Rectangle area)
        {
            // A save failure is only logged, so config errors never reach the caller.
            try
            {
                Config.Set(ConfigKey, Format(area));
            }
            catch (Exception ex)
            {
                Log.Warn("QuickTranslateArea save: " + ex.Message);
            }
        }

        /// <summary>Loads and validates against the virtual screen. Absent or stale geometry is not an error.</summary>
        public static bool TryLoad(out Rectangle area)
        {
            area = Rectangle.Empty;
            try
            {
                // The virtual screen spans every monitor, so an area on a secondary display stays
                // valid.
                return TryParse(Config.Get(ConfigKey, ""), System.Windows.Forms.SystemInformation.VirtualScreen, out area);
            }
            catch (Exception ex)
            {
                Log.Warn("QuickTranslateArea load: " + ex.Message);
                return false;
            }
        }
    }
}
