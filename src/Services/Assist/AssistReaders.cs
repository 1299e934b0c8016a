using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Stamina;

namespace GI_Subtitles.Services.Assist
{
    /// <summary>
    /// Builds the standard readers from a game's declarations, and is the one place a declaration turns into a class.
    /// </summary>
    /// <remarks>
    /// Returns null for anything it does not recognise.
    /// </remarks>
    public static class AssistReaders
    {
        /// <summary>The reader for one declaration of one game, or null where the declaration is not recognised.</summary>
        public static IAssistReader? Create(GameManifest game, string readerId, GameAssistReader spec)
        {
            if (game == null || spec == null) return null;
            // Only this exact combination of kind, locate, spec and cap is recognised; a
            // declaration differing in any field yields no reader.
            if (spec.Kind == "fraction" && spec.Locate == "search" && spec.Spec == "staminaScreen" && spec.Cap == "stamina.max")
                return StaminaAssistReader.ForGame(game, readerId);
            return null;
        }
    }
}
