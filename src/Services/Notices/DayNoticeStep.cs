namespace GI_Subtitles.Services.Notices;

/// <summary>What <see cref="DayNoticeRule.Next"/> says to do with the day notice now.</summary>
public enum DayNoticeStep
{
    /// <summary>Nothing: off, no day, or the day already shown.</summary>
    Idle,

    /// <summary>The day was spent at startup.</summary>
    StartSpent,

    /// <summary>Hold back for now.</summary>
    Wait,

    /// <summary>Show it now.</summary>
    Show,
}
