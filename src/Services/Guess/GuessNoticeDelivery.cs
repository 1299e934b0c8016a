using GI_Subtitles.Services.Notices;
namespace GI_Subtitles.Services.Guess;
/// <summary>
/// How a notice gets to the player once it has been worked out: one bubble a day, or none on a fullscreen game, a
/// running translation, or a bubble already shown today. The day it was worked out is remembered, so a notice from
/// yesterday is dropped rather than shown today.
/// </summary>
public sealed class GuessNoticeDelivery
{
	/// <summary>The last standing read.</summary>
	public GuessStanding? Standing { get; private set; }
	/// <summary>The notice waiting to be shown, if any.</summary>
	public GuessNotice? Notice { get; private set; }
	/// <summary>Whether the notice has not been shown yet.</summary>
	public bool Undelivered { get; private set; }
	/// <summary>The day the notice was worked out.</summary>
	public string? PendingDay { get; private set; }
	/// <summary>What the overtake rule said last.</summary>
	public GuessOvertakeRule.Outcome LastOutcome { get; private set; }

	/// <summary>Reads a standing with no day shown before.</summary>
	public GuessBaselines Read(GuessBaselines? baselines, GuessStanding? standing, string gameBoard, string today, Func<GuessOvertake, GuessNotice?>? build, out GuessOvertake? candidate)
		=> Read(baselines, standing, gameBoard, today, null, build, out candidate);

	/// <summary>
	/// Reads a standing, works out a notice from it if one is due, and returns the baselines to keep.
	/// </summary>
	public GuessBaselines Read(GuessBaselines? baselines, GuessStanding? standing, string gameBoard, string today, string? lastShownDay, Func<GuessOvertake, GuessNotice?>? build, out GuessOvertake? candidate)
	{
		candidate = null;
		if (standing is null) return baselines ?? GuessBaselines.Empty;
		Standing = standing;
		var outcome = GuessOvertakeRule.Evaluate(baselines, standing, gameBoard, lastShownDay, null);
		LastOutcome = outcome;
		candidate = outcome.Candidate;
		var notice = candidate is null ? null : build?.Invoke(candidate);
		// No candidate, or a builder that returns null, drops any notice still pending from
		// before.
		if (notice is null)
		{
			Clear();
			return outcome.Baselines;
		}
		Notice = notice;
		Undelivered = true;
		// The pending day is the day of this read, not of the standing, so expiry counts from when
		// it was worked out.
		PendingDay = today;
		return outcome.Baselines;
	}

	/// <summary>The next step for the pending notice, from the gate's own checks.</summary>
	public GuessDeliveryDecision Next(string today, bool enabled, string? lastShownDay, bool translating, bool gameInFront, int quns)
	{
		// With nothing pending the step is Idle whatever else holds.
		if (Notice is null || !Undelivered) return new GuessDeliveryDecision(GuessDeliveryStep.Idle, GuessGateResult.Show);
		if (!enabled) return new GuessDeliveryDecision(GuessDeliveryStep.Disabled, GuessGateResult.Disabled);
		// A notice worked out on an earlier day is reported expired, not shown, even if every
		// other rule passes.
		if (!string.Equals(today, PendingDay, StringComparison.Ordinal)) return new GuessDeliveryDecision(GuessDeliveryStep.Expired, GuessGateResult.Show);
		// enabled is passed as true because the switch was already checked above.
		var gate = GuessNoticeGate.Check(true, lastShownDay, today, translating, gameInFront, quns);
		return gate switch
		{
			GuessGateResult.Show => new GuessDeliveryDecision(GuessDeliveryStep.ShowBalloon, gate),
			GuessGateResult.ShownToday => new GuessDeliveryDecision(GuessDeliveryStep.CappedToday, gate),
			_ => new GuessDeliveryDecision(GuessDeliveryStep.Wait, gate),
		};
	}

	/// <summary>The next step for the pending notice, from the shared notice gate.</summary>
	public GuessDeliveryDecision Next(string today, bool enabled, NoticeGateResult gate)
	{
		if (Notice is null || !Undelivered) return new GuessDeliveryDecision(GuessDeliveryStep.Idle, GuessGateResult.Show);
		// A shared gate saying Disabled ends the notice the same as the local switch being off.
		if (!enabled || gate == NoticeGateResult.Disabled) return new GuessDeliveryDecision(GuessDeliveryStep.Disabled, GuessGateResult.Disabled);
		if (!string.Equals(today, PendingDay, StringComparison.Ordinal)) return new GuessDeliveryDecision(GuessDeliveryStep.Expired, GuessGateResult.Show);
		return gate switch
		{
			NoticeGateResult.Show => new GuessDeliveryDecision(GuessDeliveryStep.ShowBalloon, GuessGateResult.Show),
			NoticeGateResult.KindShownToday or NoticeGateResult.CapReached => new GuessDeliveryDecision(GuessDeliveryStep.CappedToday, GuessGateResult.ShownToday),
			NoticeGateResult.Translating => new GuessDeliveryDecision(GuessDeliveryStep.Wait, GuessGateResult.Translating),
			NoticeGateResult.GameInFront => new GuessDeliveryDecision(GuessDeliveryStep.Wait, GuessGateResult.GameInFront),
			_ => new GuessDeliveryDecision(GuessDeliveryStep.Wait, GuessGateResult.WindowsBusy),
		};
	}

	/// <summary>Marks the notice shown and returns the baselines to keep.</summary>
	public GuessBaselines Delivered(GuessBaselines baselines, string gameBoard)
	{
		// The notice stays set after delivery, so Next returns Idle through Undelivered alone.
		Undelivered = false;
		return GuessOvertakeRule.Delivered(baselines, Standing, gameBoard, Notice?.Board);
	}

	/// <summary>Treats the notice as seen because the lobby opened, and drops it.</summary>
	public GuessBaselines LobbyOpened(GuessBaselines baselines, string gameBoard)
	{
		// The baselines are advanced as if delivered before the notice is cleared, since Clear
		// drops the board they need.
		var result = GuessOvertakeRule.Delivered(baselines, Standing, gameBoard, Notice?.Board);
		Clear();
		return result;
	}

	/// <summary>Drops the pending notice.</summary>
	public void Clear()
	{
		Notice = null;
		Undelivered = false;
		PendingDay = null;
	}
}
