using GI_Subtitles.Services.Detection;
using GI_Subtitles.Views.Shell;

namespace GI_Subtitles.Services.Hints;

/// <summary>
/// Everything the hint core needs to know, already reduced to what it does will or will not do.
/// Reading the signals is the WPF layer's job, because some of it — <c>Keyboard.IsKeyDown</c> and
/// <c>HotkeyManager.IsRecording</c> — cannot be read from anywhere else; deciding what it means
/// is not.
/// </summary>
public readonly record struct HintSignals
{
    /// <summary>
    /// Being a record struct, the default value has every flag false, every count zero and every
    /// optional time null, and two ticks with the same signals compare equal.
    /// </summary>
    public bool Enabled { get; init; }
    public bool Pinned { get; init; }
    public bool Blocked { get; init; }
    public bool Translating { get; init; }
    public bool GameInFront { get; init; }
    public bool OwnWindowUp { get; init; }
    public HintShowing Showing { get; init; }
    public HintEntry? ShowingEntry { get; init; }
    public HintEntry? LeavingEntry { get; init; }
    public HintRequest Request { get; init; }

    /// <summary>
    /// This tick has OCR'd subtitle lines.
    /// </summary>
    public bool LineUp { get; init; }

    /// <summary>Seconds since the last line was on screen; <see langword="null"/> when none is.</summary>
    public double? SecondsSinceLine { get; init; }

    /// <summary>
    /// Like SecondsSinceLine, these stay null when there is nothing to time, rather than reading as
    /// zero seconds.
    /// </summary>
    public double? HiddenByKeySeconds { get; init; }
    public double? SecondsSinceLineMatched { get; init; }
    public int LinesShown { get; init; }
    public SessionCheckKind Check { get; init; }

    /// <summary>
    /// What the tray-area channel saw this tick.
    /// </summary>
    public AreaHold AreaHold { get; init; }

    /// <summary>
    /// Spoken hints are switched on.
    /// </summary>
    public bool TeachingOn { get; init; }

    public HintBindings Bindings { get; init; }
}
