namespace GI_Subtitles.Services.Games;

/// <summary>
/// One game, as the client knows it: how to find the game (<see cref="Detect"/>), where its dialogue sits
/// (<see cref="Desktop"/>), what the overlay should look like (<see cref="Look"/>), which site its links
/// open (<see cref="Site"/>), where its community translation comes from (<see cref="Source"/>), and
/// whether it appears in the picker at all (<see cref="Status"/>).
/// </summary>
/// <remarks>
/// Coordinates are fractions of the surface they land on, not pixels, so the same manifest works at every
/// resolution and window size.
/// </remarks>
public sealed class GameManifest
{
    public const string StatusPlanned = "planned";
    public const string StatusBeta = "beta";
    public const string StatusLive = "live";

    /// <summary>A game that is no longer offered.</summary>
    public const string StatusWithdrawn = "withdrawn";

    /// <summary>Manifest schema version; <c>GameManifestLoader</c> skips a manifest it does not understand.</summary>
    public int Schema { get; set; }

    /// <summary>Stable lowercase identifier; must equal <see cref="GameId"/> lower-cased.</summary>
    public string Id { get; set; }

    /// <summary>The game's identity as the Guess worker names it.</summary>
    public string GameId { get; set; }

    /// <summary>The display name (<c>Genshin Impact</c>, <c>Where Winds Meet</c>).</summary>
    public string Name { get; set; }

    /// <summary>Compact display name.</summary>
    public string ShortName { get; set; }

    /// <summary>Optional publisher line (<c>miHoYo</c>, <c>NetEase</c>).</summary>
    public string Publisher { get; set; }

    /// <summary><see cref="StatusPlanned"/> / <see cref="StatusBeta"/> / <see cref="StatusLive"/> /
    /// <see cref="StatusWithdrawn"/>.</summary>
    public string Status { get; set; }

    /// <summary>Picker order among the shown games.</summary>
    public int Order { get; set; }

    /// <summary>Extra spellings that must resolve to this game, such as a former display name a stored
    /// setting may still carry.</summary>
    public string[] Aliases { get; set; }

    /// <summary>Older game-ID spellings kept readable.</summary>
    public string[] LegacyIds { get; set; }

    /// <summary>Optional Steam app id.</summary>
    public long? SteamAppId { get; set; }

    /// <summary>How the client finds the running game. See <see cref="GameDetect"/>.</summary>
    public GameDetect Detect { get; set; }

    /// <summary>Where the game's dialogue and answer rows sit on screen. See <see cref="GameDesktop"/>.</summary>
    public GameDesktop Desktop { get; set; }

    /// <summary>The game's own palette and ambience. See <see cref="GameLookSpec"/>.</summary>
    public GameLookSpec Look { get; set; }

    /// <summary>Which website the links open. See <see cref="GameSite"/>.</summary>
    public GameSite Site { get; set; }

    /// <summary>Which repository serves this game's community translation. See <see cref="GameSource"/>.</summary>
    public GameSource Source { get; set; }

    /// <summary>Which translation targets and sources the game lists. See <see cref="GameTranslation"/>.</summary>
    public GameTranslation Translation { get; set; }

    /// <summary>How this game's codes surface is read; null for a game with none. See <see cref="GameNews"/>.</summary>
    public GameNews News { get; set; }

    /// <summary>The game's stamina budget; null for a game with none.</summary>
    public GameStamina Stamina { get; set; }

    /// <summary>The daily and weekly resets, and the servers they are kept on. See
    /// <see cref="GameResets"/>.</summary>
    public GameResets Resets { get; set; }

    /// <summary>Whether this game appears in the game picker (<see cref="StatusBeta"/> and <see cref="StatusLive"/>).</summary>
    public bool IsListed => Status is StatusBeta or StatusLive;
}

/// <summary>The game's own colours and ambience.</summary>
public sealed class GameLookSpec
{
    /// <summary>
    /// Colour and ambience values as the manifest writes them; only Accent is required by the
    /// loader.
    /// </summary>
    public string Accent { get; set; }
    public string AccentDark { get; set; }
    public string Glow { get; set; }
    public string Signal { get; set; }
    public string Ambience { get; set; }
    public Dictionary<string, string> ElementHues { get; set; }
}

/// <summary>Which website and names the game's links use.</summary>
public sealed class GameSite
{
    public string Hub { get; set; }
    public string GuideKey { get; set; }
    public string GuessName { get; set; }
    public string Mark { get; set; }
    public string Motif { get; set; }
}

/// <summary>Where the game's community translation is served from.</summary>
public sealed class GameSource
{
    public string Kind { get; set; }
    public string Host { get; set; }
    public string Repo { get; set; }
    public string Branch { get; set; }
    public string KeySpace { get; set; }
}

/// <summary>The translation targets a game lists, and the sources it takes them from.</summary>
public sealed class GameTranslation
{
    public const string SourceAuto = "auto";
    public const string SourceCommunity = "community";

    public string[] Targets { get; set; }
    public string[] Sources { get; set; }

    /// <summary>True when the community is one of the sources and the language is one of the targets.</summary>
    public bool TakesCommunityFixes(string lang) =>
        lang != null && Sources != null && Targets != null
        && Array.IndexOf(Sources, SourceCommunity) >= 0
        && Array.IndexOf(Targets, lang) >= 0;
}

/// <summary>The game's news surfaces.</summary>
public sealed class GameNews
{
    public GameCodes Codes { get; set; }
}

/// <summary>How the game's redemption codes are found and redeemed.</summary>
public sealed class GameCodes
{
    public const string KindHoyolab = "hoyolab";
    public const string KindInGame = "ingame";
    /// <summary>Stands for the code inside <see cref="RedeemUrl"/>.</summary>
    public const string CodePlaceholder = "{code}";

    public string Kind { get; set; }
    public string RedeemUrl { get; set; }
    public GameRedeemHow RedeemHow { get; set; }
}

/// <summary>The in-game path to the redemption screen, and what unlocks it.</summary>
public sealed class GameRedeemHow
{
    public string[] Path { get; set; }
    public string Unlock { get; set; }
}

/// <summary>The game's daily and weekly resets and the servers they are kept on.</summary>
public sealed class GameResets
{
    public GameResetServer[] Servers { get; set; }
    public int DailyHour { get; set; }
    public int WeeklyDay { get; set; }

    /// <summary>The server with the given id (case-insensitively), else the first server, else null.</summary>
    public GameResetServer Server(string id)
    {
        if (Servers == null) return null;
        foreach (var server in Servers)
        {
            // The requested id is trimmed but the server's own id is not, so stored ids must carry
            // no spaces.
            if (server != null && string.Equals(server.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase))
                return server;
        }
        // An unknown or null id falls back to the first server; only a missing or empty list gives
        // null.
        return Servers.Length == 0 ? null : Servers[0];
    }
}

/// <summary>One game server and its offset from UTC.</summary>
public sealed class GameResetServer
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int UtcOffset { get; set; }
}
