namespace GI_Subtitles.Services.Guess;
/// <summary>
/// The first rule a guess notice fails before it is shown, or <see cref="Show"/> when it passes them all.
/// </summary>
public enum GuessGateResult
{
	/// <summary>Every rule passes.</summary>
	Show,
	/// <summary>The notice is switched off.</summary>
	Disabled,
	/// <summary>A notice was already shown today.</summary>
	ShownToday,
	/// <summary>A translation is running.</summary>
	Translating,
	/// <summary>A game is in front.</summary>
	GameInFront,
	/// <summary>Windows does not accept notifications now.</summary>
	WindowsBusy,
}
