using System;

namespace GI_Subtitles.Services.Assist;

/// <summary>One value a reader read, tagged with the account it was read on and the screen it was on.</summary>
public sealed record AssistStoredReading(string Account, string ReaderId, string Value,
    string? Screen, DateTimeOffset SeenUtc);

/// <summary>
/// When a reader last found its screen, and how many sessions it has run since.
/// </summary>
public sealed record AssistReaderHealth(string ReaderId, DateTimeOffset? LastSeenUtc, int SessionsSinceSeen);
