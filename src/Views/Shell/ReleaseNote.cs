using System;

namespace GI_Subtitles.Views.Shell;

/// <summary>The newest release headline for the dashboard's "What's new" block.</summary>
public sealed class ReleaseNote
{
    public string? ReleaseId { get; init; }
    public string? Slug { get; init; }
    public string? Game { get; init; }
    public string? GameVersion { get; init; }
    public string? Kind { get; init; }
    public string? Tagline { get; init; }
    public long NewLines { get; init; }
    /// <summary>MinValue when the date is unknown.</summary>
    public DateTimeOffset PublishedAt { get; init; }
}
