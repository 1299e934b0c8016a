using System.Drawing;

namespace GI_Subtitles.Services.Assist;

/// <summary>
/// One reader the in-game helper runs: where it looks, how often, and what it makes of the pixels it
/// is handed.
/// </summary>
public interface IAssistReader : IDisposable
{
    /// <summary>The reader's name in the game's declarations.</summary>
    string Id { get; }

    /// <summary>The reader's name in the log.</summary>
    string LogName { get; }

    /// <summary>The screen this reader runs on, or null for a reader with no screen of its own.</summary>
    string? Screen { get; }

    int PeriodSeconds { get; }

    bool BlacksOutOwnWindows { get; }

    /// <summary>The area of the game's client to copy for this reader.</summary>
    Rectangle Area(Rectangle client, bool fixedPlacesAllowed);

    /// <summary>Reads the copied area; <paramref name="read"/> is null when no text reader is at hand.</summary>
    AssistReading Look(AssistPixels pixels, Size client, DateTimeOffset capturedAt, AssistLineReader? read);
}
