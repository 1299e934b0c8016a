using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Stamina;

namespace GI_Subtitles.Services.Assist
{
    /// <summary>
    /// Everything this tool stores about a game, deleted together.
    /// </summary>
    /// <remarks>
    /// Reading history lives in <see cref="AssistStore.Default"/> and the two sample folders belong to <see cref="AssistSampleSaver"/> and <see cref="StaminaSampleSaver"/>, so deleting everything
    /// asks those instead of taking any one assistant's folder.
    /// </remarks>
    public static class AssistData
    {
        /// <summary>Deletes the game's settings, sample folders and reading history; true when all of it is gone.</summary>
        public static bool DeleteEverything(GameManifest game, AssistStore? store = null)
        {
            // A null game has nothing stored, so it counts as already gone.
            if (game == null) return true;
            StaminaSettings.Forget(game.Id);
            // Each delete is tried even if an earlier one failed, and the results are combined.
            var held = AssistSampleSaver.DeleteFolder(AssistSampleSaver.FolderFor(game.GameId));
            held &= AssistSampleSaver.DeleteFolder(StaminaSampleSaver.FolderFor(game.GameId));
            // Non-short-circuit & so the history is deleted even when a folder was held.
            return (store ?? AssistStore.Default).DeleteGame(game.GameId) & held;
        }
    }
}
