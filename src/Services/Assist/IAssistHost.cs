using System.Drawing;
using GI_Subtitles.Services.Capture;

namespace GI_Subtitles.Services.Assist;

/// <summary>
/// What <see cref="AssistWatch"/> needs from the program that runs it: the game, the capture, our
/// own windows and the UI thread.
/// </summary>
public interface IAssistHost
{
    /// <summary>The game chosen now, or null.</summary>
    string? SelectedGame { get; }

    /// <summary>The running capture, or null when there is none.</summary>
    IScreenCapture? Capture { get; }

    /// <summary>The serial of the last captured frame.</summary>
    long FrameSerial { get; }

    /// <summary>The text reader for this look, or null when none is at hand.</summary>
    AssistLineReader? LineReader { get; }

    /// <summary>The game's client area on screen; false when it is not known.</summary>
    bool TryGetGameClient(out Rectangle client);

    /// <summary>The screen areas our own windows cover.</summary>
    IReadOnlyList<Rectangle> OwnWindowAreas();

    /// <summary>Runs the work on the UI thread; false when it can no longer be posted.</summary>
    bool Post(Action work);
}
