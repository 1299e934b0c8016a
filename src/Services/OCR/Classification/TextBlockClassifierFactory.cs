using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Services.OCR.Classification
{
    public static class TextBlockClassifierFactory
    {
        public static ITextBlockClassifier Create(string game)
        {
            var profile = GameRegionProfile.Get(game);

            // The overlay-row games pick by where the strip's text sits: a row
            // on the side column is the speaker's, anything else is dialogue.
            // Geometry is checked first and wins when a profile asks for it.
            if (profile.UsesGeometryClassifier)
                return GeometryTextBlockClassifier.Instance;

            // Junk filtering only picks between the two shared instances; no classifier is built
            // per call.
            if (profile.UsesSpeakerRowClassifier)
                return profile.FiltersOcrJunk
                    ? SpeakerRowTextBlockClassifier.WithJunkFilter
                    : SpeakerRowTextBlockClassifier.Instance;

            // DropsSideRows is read only here, so the speaker-row classifier never sees it.
            return AccentColorTextBlockClassifier.For(profile.FiltersOcrJunk, profile.DropsSideRows);
        }
    }
}
