namespace GI_Subtitles.Services.Detection;

/// <summary>Where a committed change of the area came from, as <see cref="AreaChange"/> carries it and the counts name it.</summary>
public enum AreaOrigin
{
    Placed,
    Followed,
    Widened,
    Drawn,
    Typed,
    Chosen,
    /// <summary>A widening taken back: the area it was widened from.</summary>
    Undone,
}
