using System.Text.Json.Serialization;

using GI_Subtitles.Services.Community;

namespace GI_Subtitles.Services.Network;

/// <summary>
/// One community suggestion, as it is sent to the server.
///
/// The names are camelCase and are written out per property rather than left to
/// a naming policy of the client's serializer, so a rename on this side cannot
/// change the body. An optional property with no text is set to null.
/// </summary>
public sealed class CommunitySuggestionRequest
{
    /// <summary>
    /// These five names and the three below are the wire contract. Changing a string here changes
    /// what the server receives, whatever the C# property is called.
    /// </summary>
    [JsonPropertyName("game")]        public string Game { get; init; }
    [JsonPropertyName("lang")]        public string Lang { get; init; }
    [JsonPropertyName("enText")]      public string EnText { get; init; }
    /// <summary>
    /// Always sent as a string. From turns a missing current text into "" rather than null.
    /// </summary>
    [JsonPropertyName("currentText")] public string CurrentText { get; init; }
    [JsonPropertyName("suggestedText")] public string SuggestedText { get; init; }

    /// <summary>
    /// The optional three are null when they hold no text, so the body never carries a blank
    /// speaker, context or note.
    /// </summary>
    [JsonPropertyName("speaker")]     public string? Speaker { get; init; }
    [JsonPropertyName("contextPrev")] public string? ContextPrev { get; init; }
    [JsonPropertyName("note")]        public string? Note { get; init; }

    /// <summary>Builds the body for a queued suggestion.</summary>
    public static CommunitySuggestionRequest From(PendingSuggestion s) => new()
    {
        Game = s.Game,
        Lang = s.Lang,
        EnText = s.EnText,
        CurrentText = s.CurrentText ?? "",
        SuggestedText = s.SuggestedText,
        Speaker = NullIfEmpty(s.Speaker),
        ContextPrev = NullIfEmpty(s.ContextPrev),
        Note = NullIfEmpty(s.Note),
    };

    /// <summary>
    /// Whitespace counts as empty here, so a note of only spaces is sent as null rather than as
    /// spaces.
    /// </summary>
    private static string? NullIfEmpty(string? v) => string.IsNullOrWhiteSpace(v) ? null : v;
}
