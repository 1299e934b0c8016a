using System.Drawing;

namespace GI_Subtitles.Services.Detection;

/// <summary>
/// Decides, for the game's client area as the periodic check sees it, whether the current area can be read, must wait,
/// or should be placed anew.
/// </summary>
public sealed class DialogueAreaFollow
{
    /// <summary>
    /// Observations of the same client area in a row needed before an area is placed for it.
    /// </summary>
    public const int StillTicks = 5;

    private Rectangle? _placedFor;
    private Rectangle? _candidate;
    private int _still;

    /// <summary>Whether the game's area is in place: the one given through <see cref="MarkPlaced"/> for <paramref name="client"/>.</summary>
    public bool IsPlacedFor(Rectangle client) => _placedFor == client;

    /// <summary>
    /// What to do for the client area seen now. <paramref name="areaFitsClient"/> means the current area is known to fit it;
    /// otherwise the same client area must be seen <see cref="StillTicks"/> times in a row before an area is placed for it.
    /// </summary>
    public FollowStep Observe(Rectangle client, bool areaFitsClient)
    {
        // Seeing the client area already placed, or one the area fits, cancels any pending
        // candidate through MarkPlaced.
        if (_placedFor == client || areaFitsClient)
        {
            MarkPlaced(client);
            return FollowStep.Read;
        }
        // Any different client area restarts the count at 1. For example, five equal sightings in
        // a row give Place, and a change at the fourth starts over.
        if (_candidate == client) _still++;
        else
        {
            _candidate = client;
            _still = 1;
        }
        // Place keeps being returned on later equal sightings until MarkPlaced or Reset clears the
        // count.
        return _still >= StillTicks ? FollowStep.Place : FollowStep.Hold;
    }

    /// <summary>The client area the current area is known to fit.</summary>
    public void MarkPlaced(Rectangle client)
    {
        _placedFor = client;
        _candidate = null;
        _still = 0;
    }

    /// <summary>Forgets the placed client area and any candidate.</summary>
    public void Reset()
    {
        _placedFor = null;
        _candidate = null;
        _still = 0;
    }
}
