namespace GI_Subtitles.Services.Network;

/// <summary>
/// The error body the server sends with a rejected request, so the exception can say what the
/// server said.
/// </summary>
public sealed record ApiError(string? Error, string? Message)
{
    /// <summary>The server's words, or null when it sent none.</summary>
    public string? Describe()
        => string.IsNullOrWhiteSpace(Message) ? (string.IsNullOrWhiteSpace(Error) ? null : Error)
            : string.IsNullOrWhiteSpace(Error) ? Message : Error + ": " + Message;
}
