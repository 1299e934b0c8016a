using System.IO;
using System.Text.Json;
using GI_Subtitles.Services.Data;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Translation;

/// <summary>
/// The translation data's files in a game's folder: the game's English text and each language's
/// translation (text id to line, both), and the dialogue graph.
/// </summary>
public static class GameText
{
    public static string TextFile(string game, string lang) =>
        Path.Combine(GameDataPaths.GameDir(game), "text." + lang.Trim().ToLowerInvariant() + ".json");

    public static string GraphFile(string game) => Path.Combine(GameDataPaths.GameDir(game), "dialogue.json");

    /// <summary>One text file; a missing or unreadable file reads as empty, so the program runs with whatever is in place.</summary>
    public static Dictionary<string, string> Read(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warn($"Game text {path} not read: {ex.Message}");
        }
        return new();
    }
}
