using System;
using System.Collections.Generic;

namespace GI_Subtitles.Services.Community;

/// <summary>
/// One page of the overlay — its entries, the timestamp backing them, and whether it came back full.
/// </summary>
public sealed class CommunityOverlayPage
{
    public CommunityOverlayPage(IReadOnlyList<CommunityEntry> entries, string until, bool full)
    {
        // A null list becomes an empty one, so callers can enumerate Entries without a null check.
        Entries = entries ?? Array.Empty<CommunityEntry>();
        // Blank or whitespace timestamps collapse to null, so "no timestamp" has one form only.
        Until = string.IsNullOrWhiteSpace(until) ? null : until;
        Full = full;
    }

    public IReadOnlyList<CommunityEntry> Entries { get; }

    /// <summary>The page's backing timestamp; null when none was given.</summary>
    public string? Until { get; }

    /// <summary>True when the page came back full.</summary>
    public bool Full { get; }

    /// <summary>
    /// Shared instance for "nothing came back": no entries, no timestamp, not full.
    /// </summary>
    public static readonly CommunityOverlayPage Empty = new(Array.Empty<CommunityEntry>(), null, false);
}
