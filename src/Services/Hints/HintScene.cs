/*
 * Geometry for placing hints: the client area, the dialogue box, blockers and the scale.
 */
using System.Drawing;

namespace GI_Subtitles.Services.Hints;

public readonly record struct HintScene(
    Rectangle Client,
    Rectangle Dialogue,
    IReadOnlyList<Rectangle> KeepClear,
    double Scale);
