using System;
using System.IO;

namespace GI_Subtitles.Services.Data
{
    /// <summary>
    /// Where the program keeps its files: settings, logs and each game's data. KAPTION_DATA_DIR
    /// moves the whole tree, so tests and trial runs never touch a real profile.
    /// </summary>
    public static class GameDataPaths
    {
        public const string RootVariable = "KAPTION_DATA_DIR";

        public static string Root
        {
            get
            {
                string? moved = Environment.GetEnvironmentVariable(RootVariable);
                return !string.IsNullOrWhiteSpace(moved)
                    ? Path.GetFullPath(moved)
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        typeof(GameDataPaths).Assembly.GetName().Name ?? "Kaption");
            }
        }

        /// <summary>One folder per game, named by its id.</summary>
        public static string GameDir(string game) => Path.Combine(Root, game);

        public static string CharactersJson(string game) => Path.Combine(GameDir(game), "characters.json");
    }
}
