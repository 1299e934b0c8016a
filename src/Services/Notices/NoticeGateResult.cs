namespace GI_Subtitles.Services.Notices;

/// <summary>The gate's answer to one ask, in the order <see cref="NoticeGate.Check"/> asks.</summary>
public enum NoticeGateResult
{
    /// <summary>The pop-up may be shown now.</summary>
    Show,

    /// <summary>The kind is switched off.</summary>
    Disabled,

    /// <summary>The kind was already shown today.</summary>
    KindShownToday,

    /// <summary>The day's limit is met.</summary>
    CapReached,

    /// <summary>The app is translating what is on screen.</summary>
    Translating,

    /// <summary>A game window is in front.</summary>
    GameInFront,

    /// <summary>Windows asks for quiet.</summary>
    WindowsBusy,

    /// <summary>A higher kind is waiting.</summary>
    Outranked,

    /// <summary>The previous pop-up was too recent.</summary>
    TooSoon,
}
