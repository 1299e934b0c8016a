/*
 * Maps settings and a character count to how long a translation stays shown. Timed uses the
 * configured seconds, Manual returns null, and Auto grows with text length.
 */
using System;

namespace GI_Subtitles.Services.QuickTranslate
{
    /// <summary>
    /// Compute the dismissal timeout for a displayed translation.
    /// Null means manual dismissal (never expire).
    /// </summary>
    public static class ReadingTime
    {
        public const double BaseSeconds = 2.0;
        public const double CharsPerSecond = 15.0;
        public const double MinAutoSeconds = 4.0;
        public const double MaxAutoSeconds = 90.0;

        public static TimeSpan? Compute(int chars, QuickTranslateSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            switch (settings.CloseMode)
            {
                case QuickTranslateCloseMode.Timed:
                    return TimeSpan.FromSeconds(settings.Seconds);
                case QuickTranslateCloseMode.Manual:
                    return null;
                default:
                    // Negative counts count as zero. Example: 150 chars gives 2 + 150/15 = 12
                    // seconds; empty text gives 2, raised to the 4-second floor.
                    var raw = BaseSeconds + Math.Max(0, chars) / CharsPerSecond;
                    return TimeSpan.FromSeconds(Math.Clamp(raw, MinAutoSeconds, MaxAutoSeconds));
            }
        }
    }
}
