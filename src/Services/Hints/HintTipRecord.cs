using System;

namespace GI_Subtitles.Services.Hints;

/// <summary>How often a tip was shown, and when last.</summary>
public readonly record struct HintTipRecord(int Count, DateTimeOffset? Last);
