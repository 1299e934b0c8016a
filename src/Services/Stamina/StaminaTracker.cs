namespace GI_Subtitles.Services.Stamina;

/// <summary>
/// Turns recognitions into readings. A value that differs from what the clock expects
/// is accepted only after it has been seen enough times in agreement; a refill needs
/// more confirmations than an ordinary change.
/// </summary>
public sealed class StaminaTracker
{
    private readonly Games.GameStamina _stamina;
    private readonly int _confirmations;
    private readonly int _refillConfirmations;
    private readonly TimeSpan _agreeWithin;

    private int _candidateBase;
    private int _candidateValue;
    private int _candidateLooks;
    private DateTimeOffset _candidateAt;
    private DateTimeOffset? _candidateTickAt;

    /// <summary>
    /// Stays null until a read matches the clock or is accepted.
    /// </summary>
    private int? _seenValue;
    private DateTimeOffset _seenAt;

    public StaminaReading? Reading { get; private set; }
    public StaminaChange LastChange { get; private set; }

    /// <summary>When the bar was last seen with an expected or accepted value.</summary>
    public DateTimeOffset? LastSeenAt => _seenValue is null ? null : _seenAt;

    public StaminaTracker(
        Games.GameStamina stamina, int confirmations, int refillConfirmations, TimeSpan agreeWithin,
        StaminaReading? known = null)
    {
        _stamina = stamina ?? throw new ArgumentNullException(nameof(stamina));
        _confirmations = Math.Max(1, confirmations);
        // A refill never needs fewer confirmations than an ordinary change.
        _refillConfirmations = Math.Max(_confirmations, refillConfirmations);
        _agreeWithin = agreeWithin;
        Reading = known;
    }

    /// <summary>Offer a recognised value.</summary>
    public StaminaVerdict Offer(int value, DateTimeOffset now)
    {
        int? expected = Reading is null ? null : StaminaClock.ValueAt(_stamina, Reading, now);
        // A read matching the clock drops any pending candidate.
        if (expected == value)
        {
            _candidateLooks = 0;
            Saw(value, now);
            return StaminaVerdict.AsExpected;
        }

        // A candidate older than agreeWithin no longer counts, and the read starts a new one.
        bool agreeing = _candidateLooks > 0 && now - _candidateAt <= _agreeWithin;
        bool sameValue = agreeing && value == _candidateValue;
        // One above the first read of this candidate: the bar ticked while it was being confirmed.
        bool wentAheadOfTime = agreeing && value == _candidateValue + 1
            && value == _candidateBase + 1 && value <= _stamina.Max;

        if (sameValue || wentAheadOfTime)
        {
            _candidateLooks++;
            if (wentAheadOfTime) _candidateTickAt = now;
        }
        else
        {
            _candidateBase = value;
            _candidateLooks = 1;
            // A read one above the last seen value, soon after it, marks the moment of the tick.
            _candidateTickAt = _seenValue is int seen && value == seen + 1 && value <= _stamina.Max
                && now - _seenAt <= _agreeWithin ? now : (DateTimeOffset?)null;
        }
        _candidateValue = value;
        _candidateAt = now;

        // Only a jump of two or more counts as a refill: expecting 150, a read of 152 is a refill,
        // but 151 is an ordinary change.
        bool refill = expected.HasValue && value > expected.Value + 1;
        if (_candidateLooks < (refill ? _refillConfirmations : _confirmations))
            return StaminaVerdict.Waiting;

        LastChange = expected is null ? StaminaChange.Discovered
            : refill ? StaminaChange.Refilled
            : value < expected.Value - 1 ? StaminaChange.Spent
            : StaminaChange.Changed;

        // After a seen tick this is RegenSeconds minus the time since the tick, clamped to
        // 1..RegenSeconds. With 480 and a tick 30 s ago it gives 450.
        double phase = _candidateTickAt is { } t
            ? Math.Clamp(_stamina.RegenSeconds - (now - t).TotalSeconds, 1, _stamina.RegenSeconds)
            : StaminaClock.UnknownPhase(_stamina);

        // The reading is dated at the confirming read, not at the candidate's first read.
        Reading = new StaminaReading(value, now, phase);
        _candidateLooks = 0;
        Saw(value, now);
        return StaminaVerdict.Accepted;
    }

    private void Saw(int value, DateTimeOffset now)
    {
        _seenValue = value;
        _seenAt = now;
    }
}
