namespace GI_Subtitles.Services.Guess
{
    /// <summary>
    ///     Optional overrides of the standing poll's timings; each one left null keeps the default.
    /// </summary>
    public sealed record GuessPollPins(int? FirstDelaySeconds, int? PollMinutes, int? IdlePollMinutes,
        int? NoSessionRecheckMinutes, IReadOnlyList<int>? RetryMinutes, int? GateRetrySeconds)
    {
        /// <summary>Nothing pinned.</summary>
        public static readonly GuessPollPins None = new(null, null, null, null, null, null);
    }
}
