using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Network;
using GI_Subtitles.Services.Security;

namespace GI_Subtitles.Views.Shell
{
    /// <summary>Fetch-and-persist the device secret with a retry/back-off policy; self-contained (one
    /// async call + persist + log) with nothing of the app's WPF surface beyond the localizer passed in.</summary>
    public static class DeviceKeyBootstrap
    {
        /// <summary>Null on success; otherwise a user-facing message already run through <paramref name="L"/>.
        /// Never throws on transient network/HTTP failures (returns a message instead), but lets a
        /// caller-cancelled <paramref name="ct"/> propagate as <see cref="OperationCanceledException"/>.</summary>
        /// <remarks>
        /// Tried bare first, then with a back-off between transient failures (timeout, server/network
        /// error) — three attempts in all. An expired sign-in, an unregistered device, a rate limit and
        /// a failed save get their own messages and end the attempts.
        /// </remarks>
        public static async Task<string?> FetchAsync(LicenseService license, string deviceSessionJwt, Func<string, string?, string> L, CancellationToken ct = default)
        {
            if (license is null)
            {
                throw new ArgumentNullException(nameof(license));
            }
            // One-to-one with the attempts that may follow a failure: attempt N waits backoffMs[N] after it fails.
            var backoffMs = new[] { 1_000, 3_000 };
            var maxAttempts = backoffMs.Length + 1;
            string? lastError = null;
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    // Linking to ct means the caller's cancellation also cancels the current
                    // attempt. The ten-second CancelAfter applies to this attempt only.
                    using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    attemptCts.CancelAfter(TimeSpan.FromSeconds(10));
                    // ConfigureAwait(true) returns to the caller's context, which lets L and the
                    // later steps run on the UI thread.
                    var keyResp = await new BelvarexApiClient().FetchFileProtectionKeyAsync(deviceSessionJwt, attemptCts.Token).ConfigureAwait(true);
                    // An empty key response counts as transient and is retried like a network
                    // error.
                    if (keyResp is null || string.IsNullOrEmpty(keyResp.DeviceSecretB64))
                    {
                        lastError = L("shell_Protect_Err_Generic", "Check your internet connection and try again.");
                    }
                    else if (!Persist(license, keyResp))
                    {
                        Logger.Log.Error("DeviceKeyBootstrap: Persist returned false; the activation went missing during bootstrap.");
                        // A failed save ends the attempts straight away, because retrying the
                        // fetch would not change local storage.
                        return L("shell_Protect_Err_Store", "Couldn't save the key on this PC. Restart Belvarex and sign in again.");
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The caller's own cancellation (app shutdown) propagates; a per-attempt timeout
                    // falls through to the retry arm below.
                    throw;
                }
                catch (UnauthorizedException e)
                {
                    Logger.Log.Warn($"DeviceKeyBootstrap: unauthorised: {e.Message}");
                    return L("shell_Protect_Err_Expired", "Your sign-in expired. Restart Belvarex to sign in again.");
                }
                catch (FileProtectionKeyUnavailableException e)
                {
                    Logger.Log.Warn($"DeviceKeyBootstrap: device not registered: {e.Message}");
                    return L("shell_Protect_Err_Device", "This PC isn't registered. Restart Belvarex to sign in again.");
                }
                catch (RateLimitedException e)
                {
                    // A rate limit is a wait, not a failure: no retry here, the next sign-in attempts
                    // again after the window.
                    Logger.Log.Warn($"DeviceKeyBootstrap: rate limited (retry-after {e.RetryAfter.TotalSeconds:N0}s)");
                    // The wait is shown as at least 1 s. For example, a retry-after of 0.4 s reads
                    // "1 s".
                    return string.Format(CultureInfo.CurrentCulture, L("shell_Protect_Err_Busy_Format", "The server is busy. Try again in {0} s."), Math.Max(1, (int)e.RetryAfter.TotalSeconds));
                }
                catch (Exception e)
                {
                    lastError = L("shell_Protect_Err_Generic", "Check your internet connection and try again.");
                    Logger.Log.Warn($"DeviceKeyBootstrap: attempt {attempt + 1}/{maxAttempts} failed ({e.GetType().Name}: {e.Message})");
                }
                if (attempt + 1 < maxAttempts)
                {
                    // A per-attempt timeout reaches this point through the general catch. No wait
                    // follows the last attempt.
                    await Task.Delay(backoffMs[attempt], ct).ConfigureAwait(true);
                }
            }
            return lastError;
        }

        private static bool Persist(LicenseService license, FileProtectionKeyResponse resp)
        {
            var secret = BelvarexApiClient.DecodeBase64Url(resp.DeviceSecretB64);
            var persisted = license.SetFileProtectionSecret(secret, ParseIso(resp.IssuedAt), ParseIso(resp.ExpiresAt), resp.Version, resp.PbkdfIterations);
            Logger.Log.Info($"DeviceKeyBootstrap: secret stored (len={secret.Length}, version={resp.Version}, iters={resp.PbkdfIterations}, persisted={persisted}).");
            return persisted;
        }

        internal static long? ParseIso(string? iso)
        {
            if (string.IsNullOrEmpty(iso))
            {
                return null;
            }
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
            {
                return null;
            }
            // A timestamp with no zone is taken as UTC, not local time. For example,
            // "2020-01-01T00:00:00" gives 1577836800000.
            var utc = dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime();
            return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
        }
    }
}
