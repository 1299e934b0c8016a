/*
 * Builds the shown subtitle from a resolution. Pack content may be replaced through translation
 * layers, falls back to a predicted line when nothing resolved and no OCR text was read, and then
 * has player-name tokens replaced with the player's name. ComposedSubtitle keeps the raw pack text
 * and the layered text before name substitution, while Content holds the displayed form.
 */
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Translation;

public readonly struct ComposedSubtitle
{
    public ComposedSubtitle(string key, string packText, string layered,
                            string header, string content, bool isPrediction)
    {
        Key = key;
        PackText = packText;
        Layered = layered;
        Header = header;
        Content = content;
        IsPrediction = isPrediction;
    }

    public string Key { get; }
    public string PackText { get; }
    public string Layered { get; }
    public string Header { get; }
    public string Content { get; }
    public bool IsPrediction { get; }

    /// A keyed, non-predicted line with text is worth recording.
    public bool Records => !IsPrediction && !string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(Layered);
}

public static class SubtitleComposer
{
    public static ComposedSubtitle Compose(in SubtitleResolution resolution,
                                           bool hasOcrText, string? predicted,
                                           TranslationLayers? layers, string? playerName,
                                           IReadOnlyList<string>? nameTokens = null)
    {
        var key = resolution.Key ?? "";
        var header = resolution.Header ?? "";
        var packText = resolution.Content ?? "";
        var content = packText;

        // Layers apply only when there is both a key and pack content; otherwise content stays the
        // pack text.
        if (key.Length > 0 && content.Length > 0 && layers is not null)
            content = layers.Resolve(key, content);

        bool isPrediction = false;
        if (content.Length == 0)
        {
            // An empty result clears the header even if the resolution supplied one.
            header = "";
            // A prediction is used only when OCR produced no text.
            if (!hasOcrText &&
                !string.IsNullOrEmpty(predicted))
            {
                content = predicted;
                isPrediction = true;
            }
        }

        return new ComposedSubtitle(
            key, packText, content, header, WithPlayerName(content, playerName, nameTokens)!, isPrediction);
    }

    public static string? Prediction(TranslationLayers? layers, string? enText, string? translation)
    {
        // With layers, Resolve maps the English text and translation; without them the translation
        // passes through as is.
        if (layers is not null)
            return layers.Resolve(enText, translation);
        return translation;
    }

    public static string? WithPlayerName(string? content, string? playerName,
                                         IReadOnlyList<string>? tokens = null)
    {
        if (string.IsNullOrEmpty(playerName)
            || string.IsNullOrEmpty(content))
            return content;
        // Each non-empty token is replaced in turn, ordinally; e.g. tokens ["{NICKNAME}"] with
        // name Kai turn "Hi {NICKNAME}" into "Hi Kai".
        foreach (var token in tokens ?? GameDesktop.DefaultPlayerNameTokens)
        {
            if (!string.IsNullOrEmpty(token))
                content = content.Replace(token, playerName, StringComparison.Ordinal);
        }
        return content;
    }

}
