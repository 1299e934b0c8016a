namespace GI_Subtitles.Services.Guess;
/// <summary>
/// What to do with the pending guess notice now.
/// </summary>
public enum GuessDeliveryStep
{
	/// <summary>Nothing is pending.</summary>
	Idle,
	/// <summary>The notice is switched off.</summary>
	Disabled,
	/// <summary>The notice was worked out on an earlier day and is dropped.</summary>
	Expired,
	/// <summary>Show the balloon now.</summary>
	ShowBalloon,
	/// <summary>The day's notice was already shown.</summary>
	CappedToday,
	/// <summary>Hold the notice back for now.</summary>
	Wait,
}
