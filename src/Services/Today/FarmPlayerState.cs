namespace GI_Subtitles.Services.Today;

/// <summary>What the farm card can say about the player's own characters; every state but
/// <see cref="Rows"/> shows a note instead.</summary>
public enum FarmPlayerState
{
    /// <summary>No UID is saved.</summary>
    NoUid,

    /// <summary>No player has the saved UID.</summary>
    UnknownUid,

    /// <summary>The showcase could not be read.</summary>
    Unavailable,

    /// <summary>The showcase is empty or hidden.</summary>
    ShowcaseEmpty,

    /// <summary>The character data is not downloaded yet.</summary>
    CatalogMissing,

    /// <summary>Rows were planned for today.</summary>
    Rows,

    /// <summary>No showcase character needs today's books.</summary>
    NothingToday,
}
