namespace GI_Subtitles.Services.Detection;

/// <summary>A game's first-run record: the area, how it was set, the capture shape, and what the first run made of it.</summary>
public sealed record FirstRunReport(
    string Area,
    string Mode,
    string Shape,
    bool MeasuredShape,
    bool PickerOpened,
    int Placements,
    int MatchedLines,
    string FirstLine,
    bool SessionCheckRaised);
