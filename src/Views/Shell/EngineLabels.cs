using System;
using System.Globalization;

namespace GI_Subtitles.Views.Shell
{
    /// <summary>Dashboard readouts that name the running engines plainly: the OCR adapter, the
    /// GPU/CPU chip and the subtitles chip with its tooltip.</summary>
    public static class EngineLabels
    {
        /// <summary>Display name of the OCR adapter from its description, without the health payload's
        /// " (vendor …)" suffix. Null when there is no description.</summary>
        public static string? ProductName(string? adapterDescription)
        {
            if (string.IsNullOrWhiteSpace(adapterDescription))
            {
                return null;
            }
            var name = adapterDescription.Trim();
            // A match at index 0 is left alone, so the name is never cut down to empty.
            var vendor = name.IndexOf(" (vendor", StringComparison.OrdinalIgnoreCase);  // health payload suffix
            if (vendor > 0)
            {
                name = name[..vendor];
            }
            return name.Trim();
        }

        public static string Chip(bool onGpu, Func<string, string?, string> L) =>
            onGpu ? L("shell_Chip_Gpu", "GPU") : L("shell_Chip_Cpu", "CPU");

        public static string SubtitlesChip(bool loaded, bool packMissing, bool packComing, Func<string, string?, string> L)
            => loaded ? L("shell_Chip_Subtitles", "Subtitles ready")
                : packMissing && packComing ? L("shell_Chip_DictComing", "Subtitles on the way")
                : packMissing ? L("Dash_Status_TranslationDataMissing", "Translation data missing")
                : L("shell_Chip_SubtitlesLoading", "Loading subtitles");

        /// <summary>The game title and language are always shown; the line and index counts only in
        /// the advanced view.</summary>
        public static string SubtitlesTip(string gameDisplayName, string language, bool advanced, int lines, int indexEntries, CultureInfo culture, Func<string, string?, string> L)
        {
            var baseTip = gameDisplayName + " · " + language;  // title · language, locale name verbatim
            return advanced
                ? baseTip + "\n" + string.Format(culture, L("shell_Chip_Subtitles_AdvancedTip_Format", "{0:N0} lines · {1:N0} index entries"), lines, indexEntries)
                : baseTip;
        }
    }
}
