namespace GI_Subtitles.Services.Codes;

/// <summary>What became of one read of the codes list, so the back-off, the log and the card agree.</summary>
public enum CodesFetchOutcome
{
    /// <summary>The list was read.</summary>
    Read,

    /// <summary>No game, or reads are off; nothing was asked.</summary>
    Skipped,

    /// <summary>Another read was already on the wire.</summary>
    Busy,

    /// <summary>The server asked to wait (429).</summary>
    RateLimited,

    /// <summary>The server failed (5xx).</summary>
    ServerFailed,

    /// <summary>The network failed or timed out.</summary>
    NetworkFailed,

    /// <summary>The answer could not be read.</summary>
    BadResponse,
}
