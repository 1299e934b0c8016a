using System;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Core.Config;

namespace GI_Subtitles.Services.Capture
{
    /// <summary>
    /// What other programs can see of Belvarex's overlay: the "Show in recordings" decision, the
    /// subtitle placement, and the status text that reports them.
    /// </summary>
    public static class CaptureVisibility
    {
        /// <summary>
        /// The key that holds the "Show in recordings" choice.
        /// </summary>
        public const string ShowInRecordingsKey = "ShowInRecordings";

        /// <summary>
        /// Where subtitles draw. The value is read case-insensitively.
        /// </summary>
        public const string PlacementKey = "Overlay.Placement";

        /// <summary>The value that keeps subtitles over the game window.</summary>
        public const string OverTextValue = "OverText";

        /// <summary>
        /// Off means a missing key keeps subtitles out of recordings.
        /// </summary>
        public const bool DefaultShowInRecordings = false;

        /// <summary>
        /// How long to wait before hiding the window after a hide is asked for.
        /// </summary>
        public const int HideSettleMs = 500;

        /// <summary>
        /// What the saved subtitle placement asks the overlay to draw. A missing, empty or
        /// unrecognised value is Beside.
        /// </summary>
        public static SubtitlePlacement Placement =>
            ResolvePlacement(Config.Has(PlacementKey) ? Config.Get<string>(PlacementKey, null) : null);

        /// <summary>
        /// Strict and case-insensitive: only "OverText" means OverText, anything else is Beside.
        /// </summary>
        public static SubtitlePlacement ResolvePlacement(string saved)
        {
            // The value is trimmed before comparing, so " overtext " counts as OverText. Null also
            // gives Beside.
            return string.Equals(saved?.Trim(), OverTextValue, System.StringComparison.OrdinalIgnoreCase)
                ? SubtitlePlacement.OverText
                : SubtitlePlacement.Beside;
        }

        /// <summary>
        /// Whether a placement leaves this window out of duplication: only OverText with
        /// "Show in recordings" off does.
        /// </summary>
        public static bool LeavesOutOfDuplication(SubtitlePlacement placement, bool showInRecordings)
        {
            // Beside always stays in duplication, whatever "Show in recordings" says.
            return placement == SubtitlePlacement.OverText && !showInRecordings;
        }

        /// <summary>
        /// Whether subtitles appear in recordings, screenshots and captures. A missing key means
        /// the default (off).
        /// </summary>
        public static bool ShowInRecordings
        {
            get
            {
                // Has is checked first so that Resolve sees a missing key as null rather than as a
                // stored value.
                bool? saved = Config.Has(ShowInRecordingsKey)
                    ? Config.Get<bool>(ShowInRecordingsKey, DefaultShowInRecordings)
                    : (bool?)null;
                return Resolve(saved);
            }
        }

        /// <summary>
        /// A missing value falls back to our own default.
        /// </summary>
        public static bool Resolve(bool? saved)
        {
            return saved ?? DefaultShowInRecordings;
        }

        /// <summary>
        /// Whether Windows is asked to hide the subtitles from capture.
        /// </summary>
        public static bool AsksWindowsToHide(bool showInRecordings)
        {
            return !showInRecordings;
        }

        /// <summary>
        /// Whether the overlay should be masked: unless the subtitles are meant to stay out of
        /// recordings, Windows accepted the hide, and the backend honours it.
        /// </summary>
        public static bool MasksOverlay(
            bool showInRecordings,
            WindowsHideAnswer answer,
            bool backendHonoursHiding)
        {
            // Any one of the three conditions masks the overlay. With recording off and the answer
            // Refused, the overlay is masked.
            return showInRecordings || answer != WindowsHideAnswer.Hidden || !backendHonoursHiding;
        }

        /// <param name="windowsAccepted">Whether Windows accepted the request.</param>
        /// <param name="before">What the answer was before this call.</param>
        public static WindowsHideAnswer AfterAskingToShow(bool windowsAccepted, WindowsHideAnswer before)
        {
            // A refused show after a hide stays StillHidden, so the status can ask for a restart.
            // Every other case resets to NotAsked, including a refusal when nothing was hidden.
            if (!windowsAccepted && (before == WindowsHideAnswer.Hidden || before == WindowsHideAnswer.StillHidden))
            {
                return WindowsHideAnswer.StillHidden;
            }

            return WindowsHideAnswer.NotAsked;
        }

        /// <summary>
        /// The capture status for the current choice and Windows' answer.
        /// </summary>
        public static CaptureStatus Status(bool showInRecordings, WindowsHideAnswer answer)
        {
            // With recording wanted, only StillHidden is reported as a problem; any other answer
            // reads as Shown.
            if (showInRecordings)
            {
                return answer == WindowsHideAnswer.StillHidden
                    ? CaptureStatus.HiddenWindowsRefused
                    : CaptureStatus.Shown;
            }

            // With recording off, both NotAsked and StillHidden fall to Unknown.
            return answer switch
            {
                WindowsHideAnswer.Hidden => CaptureStatus.Hidden,
                WindowsHideAnswer.Refused => CaptureStatus.ShownWindowsRefused,
                _ => CaptureStatus.Unknown
            };
        }

        /// <summary>
        /// Resource key for the status text; <see cref="StatusFallback"/> holds the English
        /// fallback.
        /// </summary>
        public static string StatusKey(CaptureStatus status)
        {
            // Unknown has no key, and callers get null for it.
            return status switch
            {
                CaptureStatus.Shown => "look_Recording_Status_Shown",
                CaptureStatus.Hidden => "look_Recording_Status_Hidden",
                CaptureStatus.ShownWindowsRefused => "look_Recording_Status_Refused",
                CaptureStatus.HiddenWindowsRefused => "look_Recording_Status_StillHidden",
                _ => null
            };
        }

        /// <summary>
        /// This is the English fallback for StatusKey. Unknown has neither a key nor a text.
        /// </summary>
        public static string StatusFallback(CaptureStatus status)
        {
            return status switch
            {
                CaptureStatus.Shown =>
                    "Visible to screen capture. OBS game capture shows only the game: use display capture.",
                CaptureStatus.Hidden =>
                    "Hidden from recordings, streams and screenshots on this PC.",
                CaptureStatus.ShownWindowsRefused =>
                    "Windows can't hide the subtitles on this PC, so screen capture still shows them.",
                CaptureStatus.HiddenWindowsRefused =>
                    "Windows didn't let the subtitles back into screen capture. Restart Belvarex to show them.",
                _ => null
            };
        }
    }
}
