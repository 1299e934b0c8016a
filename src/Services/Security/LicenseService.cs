using GI_Subtitles.Services.Network;
using GI_Subtitles.Views.Shell;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Security;

/// <summary>What the licence route hands a signed-in device: its session for every call behind the licence.</summary>
public sealed record LicenseActivation(string DeviceSessionJwt);

/// <summary>
/// Holds this device's activation. Only the server's licence route creates one, through
/// <see cref="ActivateAsync"/>; until then <see cref="CurrentActivation"/> is null and everything
/// behind it (community sync, suggestions, the device key) waits.
/// </summary>
public sealed class LicenseService
{
    public LicenseActivation? CurrentActivation { get; private set; }

    /// <summary>
    /// The device key as the server issued it, kept for this process like the activation. Nothing
    /// decodes with it: protected files stay unread (see <see cref="FileProtectionFactory"/>).
    /// </summary>
    public (byte[] Secret, long? IssuedAt, long? ExpiresAt, int Version, int PbkdfIterations)? FileProtectionKey { get; private set; }

    /// <summary>
    /// The onboarding's sign-in step: asks the licence route, and on an activation fetches the device
    /// key. Null when both went through; otherwise a user-facing message run through <paramref name="L"/>.
    /// </summary>
    public async Task<string?> ActivateAsync(string email, string password, Func<string, string?, string> L,
        CancellationToken ct = default)
    {
        LicenseActivation? activation;
        try
        {
            activation = await new BelvarexApiClient().ActivateAsync(email, password, ct).ConfigureAwait(true);
        }
        catch (ApiUnavailableException e)
        {
            Log.Warn($"Sign-in: no answer from the licence route ({e.Message}).");
            return L("shell_Protect_Err_Generic", "Check your internet connection and try again.");
        }
        catch (ApiException e)
        {
            Log.Warn($"Sign-in refused: {e.Message}");
            return L("shell_SignIn_Err_Refused", "Sign-in was refused. Check your email and password.");
        }
        if (string.IsNullOrEmpty(activation?.DeviceSessionJwt))
            return L("shell_Protect_Err_Generic", "Check your internet connection and try again.");

        CurrentActivation = activation;
        return await DeviceKeyBootstrap.FetchAsync(this, activation.DeviceSessionJwt, L, ct).ConfigureAwait(true);
    }

    /// <summary>False when there is no activation to keep the key with.</summary>
    public bool SetFileProtectionSecret(byte[] secret, long? issuedAt, long? expiresAt, int version, int pbkdfIterations)
    {
        if (CurrentActivation is null) return false;
        FileProtectionKey = (secret, issuedAt, expiresAt, version, pbkdfIterations);
        return true;
    }
}
