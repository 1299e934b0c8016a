using System;
using GI_Subtitles.Views.Shell;

namespace GI_Subtitles.Services.Hints;

/// <summary>
/// What the hint core has already said on the run still in progress — which is what stops it
/// repeating itself.
/// </summary>
public sealed record HintRun(DateTimeOffset StartedAt)
{
    /// <summary>
    /// Every property is init-only, so recording that something was said means building a new run
    /// with "with", not changing this one.
    /// </summary>
    public bool WelcomeShown { get; init; }
    public bool NoDialogueShown { get; init; }
    public bool NoMatchShown { get; init; }

    /// <summary>
    /// How many times this run has said the area is held.
    /// </summary>
    public int AreaHeldSaid { get; init; }

    /// <summary>
    /// How many times this run has said that subtitles are hidden.
    /// </summary>
    public int SubtitlesHiddenTips { get; init; }

    /// <summary>
    /// When <see cref="SubtitlesHiddenTips"/> last ticked.
    /// </summary>
    public DateTimeOffset? SubtitlesHiddenTipAt { get; init; }

    /// <summary>
    /// How many times this run has taught the trigger.
    /// </summary>
    public int TeachingTries { get; init; }

    /// <summary>
    /// The <see cref="SessionCheckKind"/> flags this run has left to the tray — a bitmask, one
    /// bit per kind, checked by <see cref="LeftToTray"/>.
    /// </summary>
    public int ChecksLeftToTray { get; init; }

    /// <summary>
    /// Kind values must lie from 0 to 31. C# masks an int shift count to five bits, so kind 32
    /// would test the same bit as kind 0. For example, kind 3 tests mask 8.
    /// </summary>
    public bool LeftToTray(SessionCheckKind kind) => (ChecksLeftToTray & (1 << (int)kind)) != 0;

    /// <summary>
    /// A fresh run starts with every flag false and every count zero, so nothing counts as already
    /// said.
    /// </summary>
    public static HintRun Start(DateTimeOffset now) => new(now);
}
