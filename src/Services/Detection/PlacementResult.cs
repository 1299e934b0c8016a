using System.Drawing;

namespace GI_Subtitles.Services.Detection;

/// <summary>How an automatic area turned out.</summary>
public readonly record struct PlacementResult(PlacementStatus Status, Rectangle Area, Rectangle Text);
