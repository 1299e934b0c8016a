using System.Text.Json;
using OpenCvSharp;

namespace GI_Subtitles.Services.Detection
{
    // The subtitle band, over any frame, as fractions of its size
    public readonly record struct RegionFraction(
        double X, double Y, double W, double H);
}
