using System;
using System.Globalization;

namespace GI_Subtitles.Views.Shell
{
    /// <summary>
    /// Builds the dashboard "What's new" block's title from one
    /// <c>/api/app/release-notes</c> bundle. Pure formatting — the three format strings are the
    /// shell's localized resources, passed in so no resource lookup runs inside the formatter.
    /// <para>When kind is new_version, the tagline takes the title slot; otherwise the
    /// revision copy does. An empty/missing tagline on a new-version bundle falls back to the
    /// new-version format without a tagline.</para>
    /// </summary>
    public static class ReleaseNoteTitle
    {
        /// <summary>
        /// <paramref name="kind"/> is the release-note bundle's kind (e.g. <c>new_version</c> or
        /// <c>revision</c>). <paramref name="tagline"/> is the bundle's tagline content (null/empty
        /// yields the format without a tagline).
        /// </summary>
        public static string Build(string gameName, string gameVersion, string? kind, string? tagline,
            string newVersionFormat, string newVersionNoTaglineFormat, string revisionFormat)
        {
            var isNewVersion = string.Equals(kind, "new_version", StringComparison.OrdinalIgnoreCase);
            // A new_version bundle with a blank tagline uses the no-tagline format, not the
            // revision format.
            if (isNewVersion && !string.IsNullOrWhiteSpace(tagline))
            {
                return string.Format(CultureInfo.CurrentCulture, newVersionFormat, gameName, gameVersion, tagline.Trim());
            }
            return string.Format(CultureInfo.CurrentCulture, isNewVersion ? newVersionNoTaglineFormat : revisionFormat,
                gameName, gameVersion);
        }
    }
}
