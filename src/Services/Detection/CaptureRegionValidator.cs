using System.Globalization;

namespace GI_Subtitles.Services.Detection;

/// <summary>
/// Reads a capture region as the key stores it: four whole numbers, x,y,width,height. Only the shape is
/// checked here; each caller judges the size itself.
/// </summary>
public static class CaptureRegionValidator
{
    /// <summary>Reads "x,y,width,height"; spaces around a number are allowed.</summary>
    public static bool TryParse(string? region, out int x, out int y, out int width, out int height) =>
        TryParse(region?.Split(','), out x, out y, out width, out height);

    /// <summary>The same reading, taking the four parts already split.</summary>
    public static bool TryParse(string[]? region, out int x, out int y, out int width, out int height)
    {
        x = y = width = height = 0;
        return region is { Length: 4 }
            && Part(region[0], out x) && Part(region[1], out y) && Part(region[2], out width) && Part(region[3], out height);
    }

    private static bool Part(string? text, out int value) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
}
