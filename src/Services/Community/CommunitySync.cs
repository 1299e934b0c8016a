using System;
using System.Threading;
using System.Threading.Tasks;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Network;

namespace GI_Subtitles.Services.Community
{
    /// <summary>
    /// Downloads the community layer of the <b>active</b> game and language - at
    /// start-up on a background thread, and again whenever the downloaded set
    /// goes stale.
    /// </summary>
    public static class CommunitySync
    {
        /// <summary>
        /// How long to wait after a failed refresh before trying again - the longer
        /// the run of failures, the longer the wait, up to two hours.
        /// </summary>
        public static TimeSpan RetryDelay(int failures)
            => TimeSpan.FromMinutes(Math.Min(120, 5 * Math.Pow(2, Math.Max(0, Math.Min(failures, 8) - 1))));

        /// <summary>
        /// Runs one synchronisation, skipped if the previous one is still running.
        /// Never throws; a failure leaves the cached layer exactly as it was.
        /// </summary>
        /// <param name="sessionJwt">The device session, or empty/null - no activation, no download.</param>
        /// <param name="game">Active game (any aliased spelling).</param>
        /// <param name="language">Active language - also the key of the game's files.</param>
        /// <param name="ct">Cancelled when the program shuts down.</param>
        public static Task SyncAsync(string sessionJwt, string game, string language,
            CancellationToken ct)
            => Task.Run((Func<Task>)(() => SyncCoreAsync(sessionJwt, game, language, ct)));

        /// <summary>
        /// No exception leaves this method, as SyncAsync promises. A cancellation ends it silently.
        /// </summary>
        private static async Task SyncCoreAsync(string sessionJwt, string game, string language,
            CancellationToken ct)
        {
            try
            {
                // Sends out suggestions that are still waiting.
                SuggestionSubmitter.Shared.Kick();

                TranslationLayers layers = TranslationLayerRegistry.For(game, language);
                // The claim is taken last, only after the session and offer checks pass. Once
                // taken it has to reach RunClaimedAsync, whose finally ends it.
                if (string.IsNullOrEmpty(sessionJwt))
                {
                    Logger.Log.Info("Community fixes: no activation, nothing downloaded.");
                    return;
                }
                if (!Offered(layers)
                    || !layers.TryBeginOverlayFetch(DateTime.UtcNow,
                            force: true, RefreshInterval))
                    return;

                // A failed download is retried later.
                await RunClaimedAsync(new BelvarexApiClient(), sessionJwt, layers,
                    retryLater: true, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.Log.Warn("Community fixes: sync step failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks for new community fixes once the downloaded set goes stale, never two
        /// at a time. Returns at once; the download runs behind it.
        /// </summary>
        /// <param name="session">The device session, or null - no activation, nothing is sent.</param>
        public static void RefreshIfStale(TranslationLayers layers, Func<string?>? session)
        {
            if (layers == null || !Offered(layers))
                return;
            // The session is read at refresh time, so a retry scheduled earlier uses whatever
            // session is current by then.
            string? jwt = session?.Invoke();
            if (string.IsNullOrEmpty(jwt)
                || !layers.TryBeginOverlayFetch(DateTime.UtcNow, force: false, RefreshInterval))
                return;
            // Nothing awaits this task. The catch keeps an exception from being left unobserved on
            // it.
            _ = Task.Run(async () =>
            {
                try
                {
                    await RunClaimedAsync(new BelvarexApiClient(), jwt, layers,
                        retryLater: true, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Log.Warn("Community fixes: refresh failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Downloads the community set on request, without a later retry. Returns
        /// how many lines changed; 0 when nothing was asked for or nothing changed.
        /// </summary>
        public static async Task<int> RefreshOverlayAsync(ICommunityApi api, string sessionJwt,
            TranslationLayers layers, CancellationToken ct)
        {
            // These checks return before the claim, so a refused request never leaves the
            // timestamp claimed.
            if (api == null || layers == null || string.IsNullOrEmpty(sessionJwt) || !Offered(layers))
                return 0;
            // Forced past the rest, this still returns 0 when a fetch is already running.
            if (!layers.TryBeginOverlayFetch(DateTime.UtcNow, force: true, RefreshInterval))
                return 0;
            // Item2 is the changed-line count. NotOffered and Failed both carry 0.
            return (await RunClaimedAsync(api, sessionJwt, layers,
                retryLater: false, ct).ConfigureAwait(false)).Item2;
        }

        /// <summary>
        /// Only games and languages that take community suggestions are asked for fixes.
        /// </summary>
        private static bool Offered(TranslationLayers layers)
            => SuggestionRules.TakesSuggestions(layers.WireGame, layers.Lang);

        /// <summary>
        /// How long a downloaded community set is trusted before it is asked for anew.
        /// </summary>
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Used by scheduled retries, which outlive the caller's session delegate. It gives null
        /// when there is no license service or activation, and RefreshIfStale then does nothing.
        /// </summary>
        private static readonly Func<string?> AppSession =
            () => App.LicenseService?.CurrentActivation?.DeviceSessionJwt;

        // Runs a fetch that already claimed the timestamp, and always ends the claim:
        // a failure is marked for a retry after a short delay, a success for the
        // regular refresh interval.
        private static async Task<(Outcome, int)> RunClaimedAsync(ICommunityApi api, string jwt,
            TranslationLayers layers, bool retryLater, CancellationToken ct)
        {
            (Outcome, int) result = (Outcome.Failed, 0);
            // result starts as Failed, so an exception out of FetchAsync, cancellation included,
            // still ends the claim as a failure before it propagates.
            try
            {
                result = await FetchAsync(api, jwt, layers, ct).ConfigureAwait(false);
            }
            finally
            {
                // Only a failed download is asked again: a set that came back empty
                // is what this game has - asking again would say the same thing.
                bool failed = result.Item1 == Outcome.Failed;
                // The int returned here is what RetryDelay receives below.
                int failures = layers.EndOverlayFetch(DateTime.UtcNow,
                    failed, failed ? RetryDelay(1) : RefreshInterval);

                // RetryDelay gives 5, 10, 20, 40 and 80 minutes for 1 to 5 failures (0 also gives
                // 5), then 120 from 6 on. The retry goes back through RefreshIfStale, so it
                // repeats the offer, session and claim checks.
                if (failed && retryLater && !ct.IsCancellationRequested)
                {
                    // The wait grows with the run of failures, up to two hours.
                    _ = Task.Delay(RetryDelay(failures)).ContinueWith(_ => RefreshIfStale(layers, AppSession),
                        TaskScheduler.Default);
                }
            }
            return result;
        }

        private static async Task<(Outcome, int)> FetchAsync(ICommunityApi api, string sessionJwt,
            TranslationLayers layers, CancellationToken ct)
        {
            layers.EnsureLoaded();
            CommunityOverlayPage page;
            try
            {
                page = await api.GetCommunityOverlayAsync(sessionJwt, layers.WireGame,
                    layers.Lang, layers.CommunitySince, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a shutdown cancellation propagates. An OperationCanceledException while ct
                // is not cancelled, such as an HTTP timeout, falls to the general catch and counts
                // as Failed.
                throw;
            }
            catch (ApiValidationException ex) when (
                // 404 and 400 are an answer, not a fault: nothing is offered for this
                // game and language, and what is cached stays in use.
                ex.StatusCode == System.Net.HttpStatusCode.NotFound
                || ex.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                Logger.Log.Info("Community fixes for " + layers.WireGame + "/" + layers.Lang
                    + ": none offered (HTTP " + (int)ex.StatusCode + "); keeping the cache.");
                // NotOffered is not Failed, so there is no quick retry and the claim ends with the
                // regular interval.
                return (Outcome.NotOffered, 0);
            }
            catch (Exception ex)
            {
                // Timeout, no connection, bad answer. Say it - a silent failure is
                // the same as this feature not working, with no way to find out why.
                Logger.Log.Warn("Community fixes for " + layers.WireGame + "/" + layers.Lang
                    + " not refreshed (" + ex.GetType().Name + ": " + ex.Message + "); keeping the cache.");
                return (Outcome.Failed, 0);
            }

            try
            {
                // Save errors count as Failed and get the retry. Any other exception propagates,
                // and RunClaimedAsync still records Failed.
                int changed = layers.ApplyOverlay(page);
                Logger.Log.Info("Community fixes for " + layers.WireGame + "/" + layers.Lang + ": "
                    + page.Entries.Count + " received" + (page.Full ? " (full set)" : "")
                    + ", " + changed + " lines changed, " + layers.CommunityCount + " in use.");
                return (Outcome.Applied, changed);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                Logger.Log.Warn("Community fixes for " + layers.WireGame + "/" + layers.Lang
                    + " could not be saved: " + ex.Message);
                return (Outcome.Failed, 0);
            }
        }

        private enum Outcome { Applied, NotOffered, Failed }
    }
}
