using System;
using System.Drawing;

namespace GI_Subtitles.Services.Capture;

/// <summary>
/// A running screen capture as the in-game helper uses it: copies regions out of the last captured
/// frame.
/// </summary>
public interface IScreenCapture
{
    /// <summary>Whether the capture keeps its own last frame, so copying regions out of it is cheap.</summary>
    bool HoldsFrame { get; }

    /// <summary>Copies the regions out of the last frame into <paramref name="destination"/>, back to back at four bytes per pixel.</summary>
    FrameCopy TryCopyFromLastFrame(ReadOnlySpan<Rectangle> regions, byte[] destination);
}
