/*
 * Bundles a dialogue area mode and five flags into one immutable value.
 */
namespace GI_Subtitles.Services.Detection
{
    public readonly record struct PlaceContext(
        DialogueAreaMode Mode,
        bool KnownGame,
        bool HandDecided,
        bool DevSkipGameGate,
        bool CloudSession,
        bool Busy);
}
