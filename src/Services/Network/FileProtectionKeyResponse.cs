namespace GI_Subtitles.Services.Network;

/// <summary>The device's file-protection key as the API hands it out: the secret (base64url), its dates (ISO 8601),
/// its version and the PBKDF iteration count.</summary>
public sealed class FileProtectionKeyResponse
{
    public string? DeviceSecretB64 { get; init; }
    public string? IssuedAt { get; init; }
    public string? ExpiresAt { get; init; }
    public int Version { get; init; }
    public int PbkdfIterations { get; init; }
}
