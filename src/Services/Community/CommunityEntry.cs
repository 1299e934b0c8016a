using System;
using System.Globalization;

namespace GI_Subtitles.Services.Community;

/// <summary>
/// One server fix: its English source, the accepted translation, and when it was accepted.
/// </summary>
public sealed class CommunityEntry
{
    public CommunityEntry(string en, string target, string acceptedAt)
    {
        En = (en ?? "").Trim();
        Target = target ?? "";
        AcceptedAt = acceptedAt ?? "";
    }

    public string En { get; }
    public string Target { get; }

    /// <summary>The accept moment as text; empty when none was given.</summary>
    public string AcceptedAt { get; }

    /// <summary>
    /// An empty or unparseable accept time sorts before every real one.
    /// </summary>
    internal DateTimeOffset AcceptedAtValue => ParseTime(AcceptedAt) ?? DateTimeOffset.MinValue;

    /// <summary>
    /// Text without an offset is read as UTC and the result is shifted to UTC; blank or unparseable
    /// text gives null rather than throwing.
    /// </summary>
    internal static DateTimeOffset? ParseTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t
            : (DateTimeOffset?)null;
    }

    /// <summary>The later of two timestamps; a candidate that does not parse keeps the current one.</summary>
    internal static string? Later(string? current, string? candidate)
    {
        var c = ParseTime(candidate);
        if (c == null) return current;
        var cur = ParseTime(current);
        // Ties keep the current value; a current value that does not parse is always replaced by a
        // candidate that does.
        return cur == null || c.Value > cur.Value ? candidate : current;
    }
}
