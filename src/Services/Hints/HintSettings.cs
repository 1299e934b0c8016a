using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using GI_Subtitles.Common;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Data;
using GI_Subtitles.Services.Games;
using GI_Subtitles.Services.Notices;

namespace GI_Subtitles.Services.Hints;

/// <summary>The hints' settings: the switch under Settings, the tips sheet's
/// pin and the saved state, all in config.json.</summary>
public static class HintSettings
{
    public const string EnabledKey = "Hints.Enabled";
    public const bool DefaultEnabled = true;

    public const string PinnedKey = "Hints.Pinned";

    /// <summary>Where one button's tip sits: a key of its own per button, as
    /// for every other setting, ending with the button's wire id.</summary>
    public const string PlaceKeyPrefix = "Hints.Place.";

    public const string StateKey = "Hints.State";

    /// <summary>Lets an E2E run show hints.</summary>
    public const string InE2EKey = "Hints.InE2E";

    public static event Action? Changed;

    /// <summary>Whether the hints and their echoes are asked for at all. Read
    /// from the config each time it is asked.</summary>
    public static bool Enabled
    {
        // A missing key yields null and so DefaultEnabled; a key that is present is read as saved.
        get => Resolve(Config.Has(EnabledKey) ? Config.Get(EnabledKey, DefaultEnabled) : null);
        set
        {
            // Writes and Changed fire only on a real change, so listeners do not loop when they
            // set the same value.
            if (Enabled == value) return;
            Config.Set(EnabledKey, value);
            Changed?.Invoke();
        }
    }

    public static bool Resolve(bool? saved) => saved ?? DefaultEnabled;

    /// <summary>The sheet stays up instead of hiding after stretches of its own.</summary>
    public static bool Pinned
    {
        get => Config.Get(PinnedKey, false);
        set
        {
            if (Pinned == value) return;
            Config.Set(PinnedKey, value);
            Changed?.Invoke();
        }
    }

    /// <summary>Where the hint for one button sits; Left when no id is given.</summary>
    public static HintPlace Place(string wireId) =>
        string.IsNullOrEmpty(wireId) ? HintPlace.Left
        : HintPlacement.ParsePlace(Config.Get<string?>(PlaceKeyPrefix + wireId, null));

    public static void SetPlace(string wireId, HintPlace place)
    {
        if (string.IsNullOrEmpty(wireId) || Place(wireId) == place) return;
        // Places are saved by name, one key per wire id, so an unknown or missing entry falls back
        // through ParsePlace.
        Config.Set(PlaceKeyPrefix + wireId, HintPlacement.NameOf(place));
        Changed?.Invoke();
    }

    /// <summary>Whether any hint may be shown in this mode: always outside E2E
    /// mode, in it only when the gate is set.</summary>
    public static bool AllowedInThisMode =>
        !E2EMode.IsActive || Config.Get(InE2EKey, false);

    public static HintState LoadState(bool newInstall, DateTimeOffset now)
    {
        // A saved state wins; a fresh one is only made when nothing loads, and it is saved at once
        // so KeysUsedBefore runs a single time.
        var loaded = HintState.FromJson(Config.Get<JsonNode?>(StateKey, null));
        if (loaded is not null) return loaded;

        loaded = HintState.Create(NoticeGate.DayOf(now), newInstall,
            KeysUsedBefore());
        SaveState(loaded);
        return loaded;
    }

    public static void SaveState(HintState? state)
    {
        if (state is not null) Config.Set(StateKey, state.ToJson());
    }

    /// <summary>Keys an earlier install already put to use: Quick-translate's
    /// last area, and own fixes kept with the game data. Read once, when the
    /// state is first made.</summary>
    private static List<int> KeysUsedBefore()
    {
        var used = new List<int>(2);
        // The ids added must match the KeyId of the teaching tips they mark as used, so those tips
        // are never taught.
        if (Config.Has("QuickTranslateLastArea"))
            used.Add(HintCatalog.KeyQuickTranslate);
        if (AnyOwnFixes()) used.Add(HintCatalog.KeyFixLine);
        return used;
    }

    private static bool AnyOwnFixes()
    {
        try
        {
            foreach (var g in GameRegistry.Current.Listed)
            {
                string dir = GameDataPaths.GameDir(g.GameId);
                if (Directory.Exists(dir) &&
                    Directory.EnumerateFiles(dir, "overrides.*.json").Any())
                    return true;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return false;
    }
}
