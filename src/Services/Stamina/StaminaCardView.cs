namespace GI_Subtitles.Services.Stamina;

/// <summary>The text and state of the Assist card, as <see cref="StaminaCardModel.Build"/> put it together.</summary>
public sealed record StaminaCardView(
    StaminaCardState State,
    string? PoolName,
    string? Number,
    string? Line,
    string? Fresh,
    string? TimerUrl,
    string? ToggleLabel,
    bool NoticeOn,
    string? NoticeHint)
{
    /// <summary>The card for a game whose screen cannot be read: not shown at all.</summary>
    public static readonly StaminaCardView None = new(StaminaCardState.Hidden, null, null, null, null, null, null, false, null);

    /// <summary>Whether the card is shown.</summary>
    public bool Visible => State != StaminaCardState.Hidden;

    /// <summary>Whether reading is turned on: waiting for the number or keeping its time.</summary>
    public bool On => State is StaminaCardState.Waiting or StaminaCardState.Tracking;
}
