namespace GI_Subtitles.Services.Guess;
/// <summary>
/// What to do with a pending notice now, and the gate's answer behind it.
/// </summary>
public sealed record GuessDeliveryDecision(GuessDeliveryStep Step, GuessGateResult Gate);
