namespace GI_Subtitles.Services.Automation
{
    /// <summary>What translation is doing, as the auto-start controller sees it.</summary>
    public enum AutoStartState
    {
        Disabled,
        WaitingForGame,
        Blocked,
        Translating,
        PausedByUser
    }
}
