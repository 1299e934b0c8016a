namespace GI_Subtitles.Services.Automation
{
    /// <summary>
    /// What the auto-start controller asks of the app: whether translation runs, which gate is
    /// closed, and starting or stopping it. Kept as an interface so the controller never names a gate's meaning.
    /// </summary>
    public interface IAutoStartHost
    {
        bool IsTranslationRunning { get; }

        StartGate FirstClosedGate();

        /// <summary>Starts translation if every gate lets it; false when it did not start.</summary>
        bool StartThroughGates();

        void StopTranslation();
    }
}
