namespace GI_Subtitles.Services.Network;

/// <summary>
/// A published pack file as the server lists it: its version, the file's hash and size, and the
/// hash of the pack inside when one is published.
/// </summary>
public sealed record FileMetadata(string Version, string Sha256, long Size, string? ContentSha256);
