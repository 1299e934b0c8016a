using System;

namespace GI_Subtitles.Services.OCR
{
    /// <summary>
    /// Shared scalar formulas for binary OCR frame change detection.
    /// The changed-pixel count is related to the larger foreground area (scaled),
    /// with a floor so a small caption in a large frame still registers, and the
    /// denominator never exceeds the frame size.
    /// </summary>
    public static class BinaryFrameMetrics
    {
        // Floor for the denominator, itself capped at the frame size.
        private const int MinimumReferencePixels = 8_192;
        private const int ForegroundScale = 5;

        public static double NormalizedChangeRatio(
            int changedPixels,
            int currentForegroundPixels,
            int previousForegroundPixels,
            int totalPixels)
        {
            if (changedPixels <= 0 || totalPixels <= 0)
                return 0;

            // long arithmetic keeps foreground times ForegroundScale from overflowing int.
            long largerForeground = Math.Max(currentForegroundPixels, previousForegroundPixels);
            // Example: frame 100000, foreground 500 gives max(8192, 2500) = 8192; foreground 4000
            // gives 20000.
            long denominator = Math.Max(
                Math.Min(totalPixels, MinimumReferencePixels),
                largerForeground * ForegroundScale);
            // The denominator is capped at the frame size and kept at least 1, so a tiny frame
            // cannot divide by zero.
            denominator = Math.Min(totalPixels, Math.Max(1, denominator));

            return (double)changedPixels / denominator;
        }
    }
}
