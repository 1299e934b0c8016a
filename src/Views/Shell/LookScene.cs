using System.Windows;
using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Views.Shell;

/// <summary>What the "What the translator looks at" control renders. It holds the screen the game is drawn
/// over (Monitor), where the game's frame sits inside it (Frame), the text line for the control (Label), and
/// the game-declared dialogue area (Area). All rectangles are in physical virtual-screen pixels with a
/// top-left origin. This is pure data plus pure factories, so the presenter can be tested without UI or OS.</summary>
public sealed record LookScene(Rect Frame, Rect Monitor, Rect Area, string Label, bool IsGameWindow)
{
    /// <summary>The default when no screen is known: the game's profile over a full HD screen, with no label.</summary>
    public static LookScene Fallback(string game) =>
        FromProfile(new Rect(0, 0, 1920, 1080), game, string.Empty);

    /// <summary>The whole monitor as the frame, with the game's declared dialogue area scaled into it.</summary>
    public static LookScene FromProfile(Rect monitor, string game, string label)
    {
        var p = GameRegionProfile.Get(game);
        // The declared dialogue area, scaled to the monitor: what the translator actually reads.
        var area = new Rect(
            monitor.X + p.DialogueXPct * monitor.Width,
            monitor.Y + p.DialogueYPct * monitor.Height,
            p.DialogueWPct * monitor.Width,
            p.DialogueHPct * monitor.Height);
        // Frame and Monitor are both the whole monitor, and IsGameWindow is false, because no game
        // window bounds are known here.
        return new LookScene(monitor, monitor, area, label, false);
    }
}
