using GI_Subtitles.Services.Automation;
using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Views.Shell
{
    public sealed class StartCardInputs
    {
        public bool Translating { get; init; }
        public int LinesThisSession { get; init; }
        public bool Downloading { get; init; }
        public double? DownloadFraction { get; init; }                // 0–1, null = total size unknown (indeterminate bar)
        public long? DownloadBytesTotal { get; init; }
        public bool IndexBuilding { get; init; }
        public int IndexSeconds { get; init; }
        /// <summary>
        /// Compute checks Unavailable and Failed before Unknown, and reaches Unknown only when
        /// nothing above it applies.
        /// </summary>
        public ReaderState Reader { get; init; }
        public string? ReaderErrorCode { get; init; }                 // device-limit cases are routed to the DeviceLimit card (Kind), not here
        public bool ReaderOnCpu { get; init; }                        // GPU OCR unavailable → note on the card (translation still works)
        public bool Offline { get; init; }
        public bool PackOnDisk { get; init; }                         // offline with a local pack → app works without internet
        public bool PackMissing { get; init; }                        // pack for the active dictionary pair is not on disk
        public bool PackComing { get; init; }                         // ...but its language is announced → "Coming soon", not the pack prompt
        public bool DeviceLimit { get; init; }
        public bool WaitingForGame { get; init; }
        public string? GameName { get; init; }
        // Why auto-start is off, health-gated (StartGate). None = every gate passes.
        public StartGate AutoStartBlockedBy { get; init; }
        // Other titles have lost their translators since the last start → restart the app.
        public bool GameSwitchPending { get; init; }
        public string? LoadedGameName { get; init; }
        /// <summary>The note about the source region's automatic default (None when there is nothing
        /// to say); Failed when the automatic measurement found no window area.</summary>
        public RegionAutoFillNote RegionAutoFill { get; init; }
        /// <summary>Capture area set to Automatic: the app sizes and places the region itself.</summary>
        public bool AreaAutomatic { get; init; }
        public AreaHold AreaHold { get; init; }
        public SessionCheckKind SessionCheck { get; init; }           // evidence-based explanation when translating
        public bool FirstLineShown { get; init; }
    }
}
