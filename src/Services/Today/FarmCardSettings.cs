using System;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Cards;
using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Services.Today;

/// The farm card's user settings, kept in the config.
public static class FarmCardSettings
{
    public const string EnabledKey = "FarmCardEnabled";
    public const string RegionKey = "FarmCardRegion";
    public const string LastShownDayKey = "FarmCardLastShownDay";

    /// Per game - one game's UID is not another's.
    public const string UidKeyPrefix = "ShowcaseUid_";

    /// The game the card serves, as the shared game profile names it.
    public static string GameId => GameRegionProfile.Get("Genshin").GameId;

    /// <summary>
    /// With no game set, Genshin is assumed.
    /// </summary>
    public static bool IsActiveGame() => IsGame(Config.Get<string>("Game", "Genshin"));
    /// <summary>
    /// Games are compared by profile GameId, so different names that map to the same profile all
    /// count as this game.
    /// </summary>
    public static bool IsGame(string? game)
        => !string.IsNullOrWhiteSpace(game)
           && string.Equals(GameRegionProfile.Get(game!).GameId, GameId, StringComparison.Ordinal);

    public static bool Enabled
    {
        // The card is on until the user turns it off.
        get => Config.Get(EnabledKey, true);
        set => Config.Set(EnabledKey, value);
    }

    /// The server region whose daily reset decides the day; stored as its id.
    public static FarmServer Region
    {
        // With no saved region, Europe's reset decides the day.
        get => ServerDay.Parse(Config.Get<string>(RegionKey, "europe"));
        set => Config.Set(RegionKey, ServerDay.Id(value));
    }

    /// The day the card was last shown - at most once a day.
    public static string? LastShownDay
    {
        get => Config.Get<string>(LastShownDayKey, null);
        set => Config.Set(LastShownDayKey, value);
    }

    /// The config key holding the saved UID for <paramref name="gameId"/>.
    public static string UidKey(string gameId) => UidKeyPrefix + GameRegionProfile.Get(gameId).GameId;

    /// This game's saved UID, or null when it holds none or an invalid one.
    public static string? Uid
    {
        get
        {
            // The value is trimmed before it is checked, so stray whitespace around a saved UID is
            // tolerated.
            string? uid = Config.Get<string?>(UidKey(GameId), null)?.Trim();
            return BuildCardLink.IsUid(uid) ? uid : null;
        }
    }

    /// Saves the UID for this game. A value that is not a UID is not saved
    /// and false is returned, so the caller can say so.
    public static bool SaveUid(string? uid)
    {
        uid = uid?.Trim();
        // An invalid value leaves the stored UID as it was.
        if (!BuildCardLink.IsUid(uid)) return false;
        Config.Set(UidKey(GameId), uid);
        return true;
    }

    /// Removes this game's saved UID.
    public static void ForgetUid()
    {
        // Only removes the key when it is there.
        if (Config.Has(UidKey(GameId))) Config.Remove(UidKey(GameId));
    }

    /// A UID to offer when none is saved yet - the one remembered for this
    /// game; none while a UID is already saved.
    public static string? SuggestedUid
    {
        get
        {
            // No suggestion while a valid UID is saved; an invalid saved value reads as none, so a
            // suggestion is offered.
            if (Uid != null) return null;
            return BuildCardMemory.Recall(GameId);
        }
    }
}
