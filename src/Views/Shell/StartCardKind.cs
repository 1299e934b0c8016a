namespace GI_Subtitles.Views.Shell;

/// <summary>What the start card says, one kind per state it can explain.</summary>
public enum StartCardKind
{
    Stopped,
    WaitingForGame,
    AutoStartBlocked,
    Translating,
    FirstLinesPending,
    SessionFullScreen,
    SessionNoMatch,
    SessionNoDialogue,
    DeviceLimit,
    GameSwitchPending,
    Offline,
    Downloading,
    ReaderUnavailable,
    ReaderFailed,
    PackComing,
    PackMissing,
    BuildingIndex,
    StartingReader
}
