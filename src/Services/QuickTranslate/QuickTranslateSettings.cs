/*
 * Turns the stored close mode, timeout seconds and font size into an immutable settings object
 * whose values are always in range. Load reads the three keys from a settings store (the
 * config-backed instance when none is passed) and passes them to FromValues, which parses the mode
 * and clamps both numbers. Any exception while reading falls back to Auto mode with the default
 * seconds and font size.
 */
using System;
using GI_Subtitles.Core.Settings;

namespace GI_Subtitles.Services.QuickTranslate
{
    public enum QuickTranslateCloseMode
    {
        Auto,
        Timed,
        Manual
    }

    public sealed class QuickTranslateSettings
    {
        public const string CloseModeKey = "QuickTranslateCloseMode";
        public const string SecondsKey = "QuickTranslateSeconds";
        public const string FontSizeKey = "QuickTranslateFontSize";

        public const int DefaultSeconds = 8;
        public const int MinSeconds = 2;
        public const int MaxSeconds = 120;

        public const int DefaultFontSize = 16;
        public const int MinFontSize = 12;
        public const int MaxFontSize = 28;

        public QuickTranslateCloseMode CloseMode { get; }
        public int Seconds { get; }
        public int FontSize { get; }

        private QuickTranslateSettings(
            QuickTranslateCloseMode mode,
            int seconds,
            int fontSize)
        {
            CloseMode = mode;
            Seconds = seconds;
            FontSize = fontSize;
        }

        public static QuickTranslateSettings FromValues(string mode, int seconds, int fontSize)
        {
            // Enum.TryParse also accepts numeric strings that name no member, so IsDefined rejects
            // those; null, empty or unknown names fall back to Auto.
            if (!Enum.TryParse(mode ?? "", ignoreCase: true, out QuickTranslateCloseMode parsedMode) ||
                !Enum.IsDefined(typeof(QuickTranslateCloseMode), parsedMode))
            {
                parsedMode = QuickTranslateCloseMode.Auto;
            }

            // Out-of-range numbers are pulled to the nearest bound, e.g. seconds 500 becomes 120
            // and font size 10 becomes 12.
            return new QuickTranslateSettings(
                parsedMode,
                Math.Clamp(seconds, MinSeconds, MaxSeconds),
                Math.Clamp(fontSize, MinFontSize, MaxFontSize));
        }

        public static QuickTranslateSettings Load() => Load(ConfigSettingsStore.Instance);

        public static QuickTranslateSettings Load(ISettingsStore store)
        {
            try
            {
                return FromValues(
                    store.Get<string>(CloseModeKey, "Auto"),
                    store.Get<int>(SecondsKey, DefaultSeconds),
                    store.Get<int>(FontSizeKey, DefaultFontSize));
            }
            catch
            {
                // A null mode makes FromValues choose Auto.
                return FromValues(
                    null,
                    DefaultSeconds,
                    DefaultFontSize);
            }
        }
    }
}
