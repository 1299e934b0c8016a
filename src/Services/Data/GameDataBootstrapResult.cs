/*
 * Holds a readiness flag, three download flags and a failure reason, settable only within its own
 * assembly.
 */
namespace GI_Subtitles.Services.Data
{
    public sealed class GameDataBootstrapResult
    {
        public bool Ready { get; internal set; }
        public bool InputDownloaded { get; internal set; }
        public bool OutputDownloaded { get; internal set; }
        public bool GraphDownloaded { get; internal set; }
        public string FailureReason { get; internal set; }
    }
}
