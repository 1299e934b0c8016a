using System;
using System.Globalization;

namespace GI_Subtitles.Views.Shell
{
    /// <summary>
    /// Pack-update freshness evaluation and the pack size readout, kept free of WPF so they can be
    /// called and tested on their own.
    /// </summary>
    public static class PackStatus
    {
        /// <summary>Compares the installed pack version with the newest one: "major.minor[.build[.revision]]"
        /// with an optional "-r&lt;n&gt;" revision suffix on both sides.</summary>
        public static PackFreshness Compare(string? installed, string? latest)
        {
            if (string.IsNullOrWhiteSpace(installed))
            {
                return PackFreshness.NotInstalled;
            }
            if (string.IsNullOrWhiteSpace(latest))
            {
                return PackFreshness.Unknown;
            }

            if (TryParse(installed, out var l) && TryParse(latest, out var r))
            {
                return l.CompareTo(r) < 0 ? PackFreshness.UpdateAvailable : PackFreshness.UpToDate;
            }
            // Unparseable on either side: an exact equality check still gets the plainly-equal case
            // right; anything else counts as an update.
            return string.Equals(installed.Trim(), latest.Trim(), StringComparison.OrdinalIgnoreCase)
                ? PackFreshness.UpToDate
                : PackFreshness.UpdateAvailable;
        }

        private static bool TryParse(string s, out (Version V, int Rev) v)
        {
            v = default;
            var t = s.Trim();
            var dash = t.IndexOf("-r", StringComparison.OrdinalIgnoreCase);
            var main = dash >= 0 ? t[..dash] : t;
            var rev = 0;
            // NumberStyles.None rejects signs and spaces, so "1.2-r" or "1.2-r-1" make the parse
            // fail and fall back to exact string equality.
            if (dash >= 0 && !int.TryParse(t[(dash + 2)..], NumberStyles.None, CultureInfo.InvariantCulture, out rev))
            {
                return false;
            }
            // Version.TryParse wants at least major.minor; the bundle versions are dotted so
            // this matters only for hand-written metadata.
            if (!Version.TryParse(main.Contains('.') ? main : main + ".0", out var mainV))
            {
                return false;
            }
            // Build and Revision are -1 when absent. Clamping them to 0 makes "1.2" compare equal
            // to "1.2.0".
            v = (new Version(mainV.Major, mainV.Minor, Math.Max(0, mainV.Build), Math.Max(0, mainV.Revision)), rev);
            return true;
        }

        private static int CompareTo(this (Version V, int Rev) a, (Version V, int Rev) b)
        {
            var c = a.V.CompareTo(b.V);
            return c == 0 ? a.Rev.CompareTo(b.Rev) : c;
        }

        /// <summary>The card's "15 MB" / "2.4 GB" readout — one decimal under 10 units, integers
        /// above, 1048576 bytes per MB.</summary>
        public static string FormatSize(long bytes, CultureInfo culture)
        {
            // Zero or negative sizes read "0 MB".
            if (bytes <= 0)
            {
                return "0 MB";
            }
            var mb = bytes / 1_048_576d;
            // Example: 2,576,980,378 bytes is about 2457.6 MB, which gives "2.4 GB". 15,728,640
            // bytes gives "15 MB".
            if (mb >= 1024)
            {
                var gb = mb / 1024;
                return gb.ToString(gb >= 10 ? "0" : "0.0", culture) + " GB";
            }
            return mb.ToString(mb >= 10 ? "0" : "0.0", culture) + " MB";
        }
    }
}
