/*
 * Records which side a hint card went to, whether it is compact, and its rectangle.
 */
using System.Drawing;

namespace GI_Subtitles.Services.Hints;

public readonly record struct HintPlaced(HintPlace Place, bool Compact, Rectangle Bounds);
