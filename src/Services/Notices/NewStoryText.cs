using System;
using System.Globalization;

namespace GI_Subtitles.Services.Notices;

/// <summary>
/// The new story notice's text helpers: the balloon's line, the
/// story page's address, and which release notes speak of the same story.
/// </summary>
public static class NewStoryText
{
    /// <summary>
    /// The only kind of release note a new story balloon may share the screen with — the one whose
    /// note is itself <em>about</em> a story's arrival, never a note about a change. Compared
    /// case-insensitively.
    /// </summary>
    public const string NewVersionKind = "new_version";

    /// <summary>The one place a story page may live — no relative form.</summary>
    public const string SiteOrigin = "https://story-site.example/";

    /// <summary>
    /// Builds one line — "{0} {1}" by default — and falls back to a plain join when a translation's
    /// format string does not fit its arguments.
    /// </summary>
    public static string Line(string format, string gameName, GameVersion version)
    {
        try
        {
            // A null format falls back to "{0} {1}"; a translation naming {2} or a broken brace
            // throws FormatException and gets the plain join.
            return string.Format(CultureInfo.InvariantCulture, format ?? "{0} {1}", gameName, version);
        }
        catch (FormatException)
        {
            return $"{gameName} {version}";
        }
    }

    /// <summary>The story's page under <paramref name="urlFormat"/>'s {0} — the game's own path segment.</summary>
    public static string PageUrl(string urlFormat, NewStoryNotice notice)
    {
        if (notice == null || string.IsNullOrWhiteSpace(urlFormat)) return null;
        string raw;
        try
        {
            // A format with an index beyond {0} throws here and yields no link.
            raw = string.Format(CultureInfo.InvariantCulture, urlFormat, notice.PageSlug);
        }
        catch (FormatException)
        {
            return null;
        }

        // The link is used only when it is absolute https on the site's host and begins with the
        // site origin; anything else is null.
        return raw.StartsWith(SiteOrigin, StringComparison.OrdinalIgnoreCase)
               && Uri.TryCreate(raw, UriKind.Absolute, out var uri)
               && uri.Scheme == Uri.UriSchemeHttps
               && string.Equals(uri.Host, "story-site.example", StringComparison.OrdinalIgnoreCase)
            ? raw
            : null;
    }

    /// <summary>
    /// True when a release note is <em>about</em> the story a balloon is about — same game, same
    /// version, and the same kind ("new_version"). A note for another game, a note for an older
    /// version of this game, or a note that is a change rather than the arrival does not match.
    /// Pure — the one place the matching is done.
    /// </summary>
    public static bool CoversReleaseNote(NewStoryNotice notice, string noteGame,
        string noteGameVersion, string noteKind)
    {
        if (notice == null) return false;
        if (!string.Equals(noteKind, NewVersionKind, StringComparison.OrdinalIgnoreCase))
            return false;
        // The note's game is trimmed and compared case-insensitively against the lower-cased
        // notice game; the version must be exactly equal, not merely older.
        return string.Equals(noteGame?.Trim(), notice.Game, StringComparison.OrdinalIgnoreCase)
               && GameVersion.TryParse(noteGameVersion, out var version)
               && version == notice.Version;
    }
}
