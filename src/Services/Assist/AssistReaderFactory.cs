using GI_Subtitles.Services.Games;

namespace GI_Subtitles.Services.Assist;

/// <summary>
/// Builds the reader a game declares under a name, or null when this build has none; passed to
/// <see cref="AssistSession.Build"/> so the session does not look readers up itself.
/// </summary>
public delegate IAssistReader? AssistReaderFactory(GameManifest game, string readerId, GameAssistReader spec);
