namespace GI_Subtitles.Services.Automation
{
    /// <summary>The first health gate keeping an automatic start closed; None when every gate is open.</summary>
    public enum StartGate
    {
        None,
        GameRunning,
        Region
    }
}
