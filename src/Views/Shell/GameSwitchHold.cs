using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Views.Shell;

/// <summary>The pure decisions behind the game switch's waiting hold. They use no UI, no timers and no OS.</summary>
public static class GameSwitchHold
{
    /// <summary>True when the saved game differs from the loaded one after both names are reduced to their
    /// registered game id. A name that resolves to the same game is not a switch.</summary>
    public static bool AwaitsRestart(string loadedGame, string savedGame) =>
        !string.Equals(Canonical(loadedGame), Canonical(savedGame), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether game-start should fire into the currently loaded translator. A pending switch owns
    /// the answer instead, so the result is settingOn AND not switchPending.</summary>
    public static bool AutoStartEnabled(bool settingOn, bool switchPending) => settingOn && !switchPending;

    private static string Canonical(string game)
    {
        // A blank name means the default game; a known name resolves to its registered game id.
        var name = string.IsNullOrWhiteSpace(game) ? "Genshin" : game.Trim();
        // An unknown name is compared as itself (trimmed), case-insensitively.
        return GameRegionProfile.Get(name).GameId ?? name;
    }
}
