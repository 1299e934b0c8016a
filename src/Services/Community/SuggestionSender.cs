using System.IO;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Services.Data;
using GI_Subtitles.Services.Network;

namespace GI_Subtitles.Services.Community;

/// <summary>
/// Classify maps 409 Conflict to Sent, so a proposal the server already holds leaves the queue like
/// a fresh send.
/// </summary>
public enum SendOutcome
{
    /// <summary>The server has it (or already had it).</summary>
    Sent,

    /// <summary>Try later: not signed in, no network, timeout, HTTP 5xx, 401 or 429.</summary>
    RetryLater,

    /// <summary>HTTP 400/403/413/422: the server refused these bytes.  Drop, say why once.</summary>
    Rejected,
}

/// <summary>One send attempt's answer.</summary>
public readonly struct SendResult
{
    public static SendResult Sent => new(SendOutcome.Sent);
    public SendResult(SendOutcome outcome, string? error = null, TimeSpan? notBefore = null)
    {
        Outcome = outcome;
        // Error is never null, so callers can log or show it without a check.
        Error = error ?? "";
        NotBefore = notBefore;
    }
    public SendOutcome Outcome { get; }
    public string Error { get; }
    /// <summary>The earliest time to try again, when the answer named one.</summary>
    public TimeSpan? NotBefore { get; }
}

/// <summary>Sends a suggestion through the community API.</summary>
public sealed class ApiSuggestionSender : ISuggestionSender
{
    private readonly ICommunityApi _api;
    private readonly Func<string?> _session;
    public ApiSuggestionSender(ICommunityApi api, Func<string?> session)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public async Task<SendResult> SendAsync(PendingSuggestion suggestion, CancellationToken ct)
    {
        // The session is read on every send, so signing in after construction takes effect on the
        // next attempt.
        var jwt = _session();
        // A missing session fails before any network call, and the item stays queued rather than
        // dropped.
        if (string.IsNullOrEmpty(jwt)) return new SendResult(SendOutcome.RetryLater, "not signed in");
        // Every other failure goes through Classify, including an OperationCanceledException from
        // a timeout while ct is still live. SendAsync therefore throws only when ct is cancelled.
        try
        {
            await _api.SubmitSuggestionAsync(jwt, CommunitySuggestionRequest.From(suggestion), ct)
                .ConfigureAwait(false);
            return SendResult.Sent;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // shutdown / superseded: propagate so the caller stops, not parks the item as retryable.
        }
        catch (Exception ex) { return Classify(ex); }
    }

    /// <summary>Which state each failure moves the item to.</summary>
    public static SendResult Classify(Exception ex) => ex switch
    {
        ApiValidationException v when (int)v.StatusCode is (int)System.Net.HttpStatusCode.Conflict
            => SendResult.Sent, // we already have this -- same end state as a fresh send.
        ApiValidationException v when (int)v.StatusCode is 429
            => new SendResult(SendOutcome.RetryLater, "HTTP 429",
                TimeSpan.FromMinutes(15)),
        ApiValidationException v when (int)v.StatusCode is (int)System.Net.HttpStatusCode.BadRequest
                                                        or (int)System.Net.HttpStatusCode.RequestEntityTooLarge
                                                        or (int)System.Net.HttpStatusCode.UnprocessableEntity
            => new SendResult(SendOutcome.Rejected, $"HTTP {(int)v.StatusCode}: {v.Message}"),
        ApiValidationException v => new SendResult(SendOutcome.RetryLater, $"HTTP {(int)v.StatusCode}"),
        ForbiddenException f => new SendResult(SendOutcome.Rejected, "HTTP 403: " + f.Message),
        UnauthorizedException => new SendResult(SendOutcome.RetryLater, "HTTP 401"),
        RateLimitedException r => new SendResult(SendOutcome.RetryLater, "rate limited", r.RetryAfter),
        ApiUnavailableException => new SendResult(SendOutcome.RetryLater, "offline or server error"),
        OperationCanceledException => new SendResult(SendOutcome.RetryLater, "timed out"),
        _ => new SendResult(SendOutcome.RetryLater, ex.GetType().Name + ": " + ex.Message),
    };
}

/// <summary>
/// Files queued suggestions for review.  Offline is normal: outcomes park in
/// <see cref="SuggestionQueue"/> and this retries on Submit, on startup, and from a timer aimed at
/// the soonest-due item.
/// </summary>
public sealed class SuggestionSubmitter
{
    private readonly SuggestionQueue _queue;
    private readonly ISuggestionSender _sender;
    private readonly Func<DateTimeOffset> _clock;
    private readonly bool _scheduleRetries;
    private System.Threading.Timer? _timer;
    private int _again;
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly object _timerGate = new();

    /// <summary>One per process, so every caller works on the same queue file.</summary>
    public static SuggestionSubmitter Shared => SharedValue.Value;
    /// <summary>
    /// Lazy's default mode builds one instance even when first touched from several threads. With
    /// no license service or activation the session is null, so sends wait as RetryLater.
    /// </summary>
    private static readonly Lazy<SuggestionSubmitter> SharedValue = new(() => new SuggestionSubmitter(
        new SuggestionQueue(Path.Combine(TranslationLayerRegistry.DataRoot, "community-queue.json"), null),
        new ApiSuggestionSender(new BelvarexApiClient(), () => App.LicenseService?.CurrentActivation?.DeviceSessionJwt),
        scheduleRetries: true));
    /// <summary>
    /// Floor for the retry timer, so an overdue item does not re-arm it at zero and spin.
    /// </summary>
    private static readonly TimeSpan MinTimer = TimeSpan.FromSeconds(5);

    public SuggestionSubmitter(SuggestionQueue queue, ISuggestionSender sender,
        bool scheduleRetries, Func<DateTimeOffset>? clock = null)
    {
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _sender = sender   ?? throw new ArgumentNullException(nameof(sender));
        _scheduleRetries = scheduleRetries;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The queue itself.</summary>
    public SuggestionQueue Queue => _queue;

    /// <summary>Fires after any queue change: submit, withdraw, or a send pass that moved an
    /// item.</summary>
    public event EventHandler? QueueChanged;

    /// <summary>Queue, then try.</summary>
    public void Submit(PendingSuggestion suggestion)
    {
        // Enqueue comes before Kick so the pass about to run sees the new item.
        _queue.Enqueue(suggestion);
        OnQueueChanged();
        Kick();
    }

    /// <summary>Pull this install's proposal for a line out of the queue.</summary>
    public void Withdraw(string game, string lang, string enText)
    {
        if (_queue.Withdraw(game, lang, enText)) OnQueueChanged();
    }

    /// <summary>Fire-and-forget send pass for due work.</summary>
    public void Kick()
    {
        // The pass runs on the thread pool without cancellation, and failures are only logged, so
        // Submit and the timer never throw from it.
        _ = Task.Run(async () =>
        {
            try { await FlushAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { Log.Warn("Fix suggestions: send pass failed: " + ex.Message); }
        });
    }

    /// <summary>Run one pass: every due item → sender → state transition.  Returns how many were
    /// sent.</summary>
    public async Task<int> FlushAsync(CancellationToken ct)
    {
        int sent = 0;
        do
        {
            // One pass at a time.  If another pass is running, ask it to go round once more.
            if (!await _flushGate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                Interlocked.Exchange(ref _again, 1);
                return sent;
            }

            try
            {
                // Cleared before sending, so a request that arrives during this pass causes one
                // more loop.
                Interlocked.Exchange(ref _again, 0);
                sent += await SendDueAsync(ct).ConfigureAwait(false);
            }
            finally { _flushGate.Release(); }
        } while (Interlocked.Exchange(ref _again, 0) != 0);

        // Only the caller that ran passes re-arms the timer; a cancellation thrown from
        // SendDueAsync skips it.
        ScheduleNext();
        return sent;
    }

    /// <summary>One pass over the due list; its callers hold <see cref="_flushGate"/>.</summary>
    private async Task<int> SendDueAsync(CancellationToken ct)
    {
        int sent = 0;
        bool changed = false;
        foreach (var item in _queue.Due())
        {
            // Cancellation is checked between items, so a pass stops without starting another
            // send.
            ct.ThrowIfCancellationRequested();
            SendResult r;
            try { r = await _sender.SendAsync(item, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // own the cancellation; never convert it to a parked retry.
            }
            catch (Exception ex) { r = ApiSuggestionSender.Classify(ex); }
            // Every outcome moves the item in the queue, so listeners must hear of it.
            changed = true;
            bool deferred = false;
            switch (r.Outcome)
            {
                case SendOutcome.Sent:
                    _queue.Complete(item.Id);
                    sent++;
                    break;
                case SendOutcome.Rejected:
                    _queue.Drop(item.Id, r.Error);
                    break;
                default:
                    var when = _queue.Retry(item.Id, r.Error, r.NotBefore);
                    // One failed send means nothing else is tried in this pass: everything waits
                    // until the same time.
                    _queue.DeferAll(when);
                    Log.Info($"Fix suggestions: will try again at {when.ToLocalTime():HH:mm} ({r.Error}).");
                    deferred = true;
                    break;
            }
            // A break inside the switch only leaves the switch; this flag carries the stop out of
            // the loop.
            if (deferred) break;
        }

        if (sent > 0) Log.Info($"Fix suggestions: {sent} sent for review.");
        // One notification per pass, not per item.
        if (changed) OnQueueChanged();
        return sent;
    }

    /// <summary>Re-arm a timer for the soonest-due item, so a queued retry happens without another
    /// Submit.</summary>
    private void ScheduleNext()
    {
        // Instances built with scheduleRetries false never start a timer; only Submit or Kick
        // drives them.
        if (!_scheduleRetries) return;
        var due = _queue.NextDue();
        if (due == null) return;
        // Negative when the item is already overdue; the clamps below keep it between 5 seconds
        // and SuggestionQueue.MaxRetry.
        var wait = due.Value - _clock.Invoke();
        if (wait < MinTimer) wait = MinTimer;
        if (wait > SuggestionQueue.MaxRetry) wait = SuggestionQueue.MaxRetry;
        lock (_timerGate)
        {
            // One timer, re-aimed: several passes must not leave several armed.
            _timer ??= new System.Threading.Timer(_ => Kick());
            // One-shot: the infinite period means each firing runs one Kick, and that pass re-aims
            // the timer.
            _timer.Change(wait, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnQueueChanged()
    {
        // A throwing listener is logged so it cannot abort Submit, Withdraw or a send pass.
        try { QueueChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { Log.Warn("Fix suggestions: a queue listener threw: " + ex.Message); }
    }
}

/// <summary>
/// Where a game's per-language translation fix files live, one cached object per game and language.
/// </summary>
public static class TranslationLayerRegistry
{
    public static TranslationLayers For(string? game, string language)
    {
        // A blank game name maps to the "Genshin" folder.
        var folder          = string.IsNullOrWhiteSpace(game) ? "Genshin" : game.Trim();
        var lang     = LangOf(language);
        // The cache ignores case, so "Genshin" and "genshin" share one object, whose paths use the
        // first caller's spelling.
        var key      = folder + "|" + lang;
        TranslationLayers layers;
        lock (Gate)
        {
            // A hit returns here, so the load below starts only once per key, when the entry is
            // created.
            if (Cache.TryGetValue(key, out layers!)) return layers;

            var dir = GameDataPaths.GameDir(folder);
            var test = TestRoot;
            if (test is not null)
                dir = Path.Combine(test, Path.GetFileName(dir));
            layers = new TranslationLayers(folder, WireGameOf(folder),
                lang,
                Path.Combine(dir, "overrides." + lang + ".json"),
                Path.Combine(dir, "community." + lang + ".json"));
            Cache[key] = layers;
        }
        // Load off the caller's thread.
        Task.Run(() =>
        {
            try { layers.EnsureLoaded(); }
            catch (Exception ex)
            { Log.Warn($"Translation fixes for {folder}/{lang} not loaded: {ex.Message}"); }
        });
        return layers;
    }

    /// <summary>Where every per-game sidecar lives.</summary>
    public static string DataRoot =>
        TestRoot ?? GameDataPaths.Root;

    /// <summary>Tests root here so writes never touch the real data folder.</summary>
    internal static string? TestRoot { get; set; }

    /// <summary>The game's id as sent to the server, lower-cased; falls back to the given name when
    /// no profile knows it.</summary>
    public static string WireGameOf(string? game)
    {
        var id = Detection.GameRegionProfile.Get(game)?.GameId;
        if (string.IsNullOrWhiteSpace(id)) id = game ?? "";
        // Example: an unknown " MyGame " becomes "mygame".
        return id.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The language code as used in file names: lower-cased, keeping only <c>a-z</c>, <c>0-9</c> and
    /// <c>-</c>, and never empty (falls back to <c>pl</c>).
    /// </summary>
    public static string LangOf(string? language)
    {
        var lang = (language ?? "").Trim().ToLowerInvariant();
        var sb = new System.Text.StringBuilder(lang.Length);
        foreach (var ch in lang)
        {
            // Lower-casing runs first, so "PT_BR" becomes "ptbr" and " zh-Hans " becomes
            // "zh-hans"; non-ASCII letters are dropped.
            if ((ch is >= 'a' and <= 'z') || char.IsAsciiDigit(ch) || ch == '-')
                sb.Append(ch);
        }
        return sb.Length != 0 ? sb.ToString() : "pl";
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, TranslationLayers> Cache = new(StringComparer.OrdinalIgnoreCase);
}
