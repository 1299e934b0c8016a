using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Services.Games
{
    /// <summary>
    /// Lookup over the game manifests: spelling → the one the game uses, loose name → which
    /// install it is. Both resolvers walk the same list the controls show, so narrowing the
    /// list narrows every resolver behind it.
    /// </summary>
    public sealed class GameRegistry
    {
        // Wrapped in a Lazy so the registry is built on first use, not at class init.
        private static readonly Lazy<GameRegistry> Embedded = new Lazy<GameRegistry>(
            () => FromManifests(GameManifestLoader.LoadEmbedded()),
            LazyThreadSafetyMode.ExecutionAndPublication);

        // An installed override wins over the embedded registry.
        private static GameRegistry _override;

        /// <summary>The installed override if any, else the registry built from the embedded manifests.</summary>
        public static GameRegistry Current => Volatile.Read(ref _override) ?? Embedded.Value;

        /// <summary>
        /// Install a registry and get back the object to Dispose() to restore the previous one.
        /// </summary>
        public static IDisposable Use(GameRegistry registry)
        {
            // Exchange keeps the previous registry atomically, so nested Use calls restore in
            // reverse order when disposed in reverse order.
            var previous = Interlocked.Exchange(ref _override, registry);
            return new Restore(previous);
        }

        /// <summary>
        /// Puts back exactly the registry that was current at install time, not the embedded one.
        /// </summary>
        private sealed class Restore : IDisposable
        {
            private readonly GameRegistry _previous;
            private int _done;
            public Restore(GameRegistry previous) { _previous = previous; }
            public void Dispose()
            {
                // Only the first Dispose restores; later calls do nothing, so a double dispose
                // cannot undo a newer override.
                if (Interlocked.Exchange(ref _done, 1) == 0)
                    Volatile.Write(ref _override, _previous);
            }
        }

        public IReadOnlyList<GameManifest> Manifests { get; }
        public IReadOnlyList<GameManifest> Listed { get; }
        public IReadOnlyList<GameRegionProfile> Profiles { get; }

        /// <summary>
        /// Any spelling (GameId or alias) to the index in Listed, matched ignoring case.
        /// </summary>
        private readonly Dictionary<string, int> _bySpelling = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Manifest id to the index in Listed; also the duplicate test in the constructor.
        /// </summary>
        private readonly Dictionary<string, int> _byWireId = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are already lowered and stripped by LooseKey, so ordinal comparison is enough.
        /// </summary>
        private readonly Dictionary<string, int> _byLooseName = new Dictionary<string, int>(System.StringComparer.Ordinal);

        private GameRegistry(IReadOnlyList<GameManifest> manifests)
        {
            Manifests = manifests;
            var listed = new List<GameManifest>();
            var profiles = new List<GameRegionProfile>();
            // Unlisted manifests get no index, so every resolver answers null for them.
            foreach (var m in manifests.Where(m => m.IsListed))
            {
                // Duplicate ids are detected by ordinal-ignore-case, so "Foo" and "foo" count as
                // the same game.
                if (_byWireId.ContainsKey(m.Id))
                {
                    Logger.Log.Error($"Game manifest {m.Id} is listed twice; the first one is used.");
                    continue;
                }
                // The index is taken before Add so Listed, Profiles and every map share one
                // position per game.
                int i = listed.Count;
                listed.Add(m);
                profiles.Add(GameProfileBuilder.Build(m));
                _byWireId[m.Id] = i;
                foreach (var spelling in new[] { m.GameId }.Concat(m.Aliases ?? System.Array.Empty<string>()))
                    Claim(_bySpelling, spelling, i, m, "spelling");
                // loose names are matched after stripping everything but a-z0-9.
                foreach (var loose in new[] { m.Id, m.GameId, m.Name, m.ShortName }
                    .Concat(m.Aliases ?? System.Array.Empty<string>())
                    .Concat(m.LegacyIds ?? System.Array.Empty<string>()))
                    Claim(_byLooseName, LooseKey(loose), i, m, "loose name");
            }
            Listed = listed;
            Profiles = profiles;
            // Precomputed once: a manifest's targets never change after load.
            CommunityLanguages = Listed
                .Where(m => m.Translation is { Sources: { } s } && s.Contains("community", System.StringComparer.Ordinal))
                .SelectMany(m => m.Translation.Targets ?? System.Array.Empty<string>())
                .Distinct(System.StringComparer.Ordinal)
                .ToHashSet(System.StringComparer.Ordinal);
        }

        /// <summary>
        /// First claim wins; a key an earlier game already owns is logged and left alone. A game
        /// repeating its own key just rewrites the same index.
        /// </summary>
        private static void Claim(Dictionary<string, int> map, string key, int index, GameManifest m, string what)
        {
            // Blank names, and loose names that strip to empty, are never keys.
            if (string.IsNullOrWhiteSpace(key)) return;
            if (map.TryGetValue(key, out var owner) && owner != index)
                // two listed games cannot share a spelling silently.
                Logger.Log.Error($"Game manifest {m.Id}: {what} \"{key}\" already belongs to another game; ignored.");
            else
                map[key] = index;
        }

        /// <summary>
        /// Builds a registry from the given manifests, ordered by their order and then by id
        /// (ordinal). An empty set is legal: every resolver then answers null.
        /// </summary>
        public static GameRegistry FromManifests(IEnumerable<GameManifest> manifests)
            => new GameRegistry(manifests.Where(m => m != null).OrderBy(m => m.Order)
                                         .ThenBy(m => m.Id, System.StringComparer.Ordinal).ToList());

        /// <summary>
        /// The name lowered, keeping only the letters a-z and the digits 0-9.
        /// </summary>
        public static string LooseKey(string name)
        {
            // Null and empty both give the empty key, which every resolver treats as no match.
            if (string.IsNullOrEmpty(name)) return string.Empty;
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                // Lowering happens before the range test, so "Genshin Impact 2" becomes
                // "genshinimpact2"; accented and non-Latin letters are dropped entirely.
                var lower = char.ToLowerInvariant(c);
                if ((lower >= 'a' && lower <= 'z') || (lower >= '0' && lower <= '9')) sb.Append(lower);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unlike Find, the input is not trimmed here, so surrounding spaces give null.
        /// </summary>
        public GameRegionProfile ProfileOf(string gameIdOrAlias)
            => gameIdOrAlias != null && _bySpelling.TryGetValue(gameIdOrAlias, out var i) ? Profiles[i] : null;

        public GameManifest Find(string gameIdOrAlias)
        {
            // Trimmed first, so " gi " finds the same manifest as "gi".
            var s = gameIdOrAlias?.Trim();
            return !string.IsNullOrEmpty(s) && _bySpelling.TryGetValue(s, out var i) ? Listed[i] : null;
        }

        /// <summary>Only takes a manifest id; any other spelling answers null.</summary>
        public GameManifest FindByWireId(string wireId)
            => wireId != null && _byWireId.TryGetValue(wireId, out var i) ? Listed[i] : null;

        /// <summary>
        /// Matches any id, name, short name, alias or legacy id after LooseKey, e.g. "Star-Rail"
        /// and "star rail" both become "starrail".
        /// </summary>
        public GameManifest FindLoose(string name)
        {
            var key = LooseKey(name);
            return key.Length > 0 && _byLooseName.TryGetValue(key, out var i) ? Listed[i] : null;
        }

        /// <summary>
        /// The first listed game by order then id; null for an empty registry.
        /// </summary>
        public GameManifest Default => Listed.Count > 0 ? Listed[0] : null;

        /// <summary>
        /// Every language the <c>translation.targets</c> of a manifest taking community sources
        /// lists, ordinal-deduped. Precomputed in the ctor.
        /// </summary>
        public IReadOnlyCollection<string> CommunityLanguages { get; }

        /// <summary>
        /// Whether a game's community language files are to be followed for a language —
        /// i.e. the manifest with exactly this id opts in through its translation settings.
        /// </summary>
        public bool TakesCommunityFixes(string wireId, string lang)
        {
            // Lookup ignores case, so the ordinal check below also rejects a wire id differing
            // only in case.
            var m = FindByWireId(wireId);
            return m != null
                && System.StringComparer.Ordinal.Equals(m.Id, wireId)   // an alias wire id opts its own manifest, not the GameId's
                && (m.Translation?.TakesCommunityFixes(lang) ?? false);
        }

        /// <summary>The manifests' ids, for the places that enumerate the games we support.</summary>
        public IEnumerable<string> WireIds => Listed.Select(m => m.Id);

        /// <summary>
        /// Whether the game's manifest asks for the display mode tip; false when the game is
        /// unknown or the manifest leaves it unspecified.
        /// </summary>
        public static bool ShowsDisplayModeTip(string game)
             => Current.Find(game)?.Desktop?.DisplayModeTip ?? false;

        /// <inheritdoc cref="GameDesktop.PlayerNameTokens"/>
        public static IReadOnlyList<string> PlayerNameTokens(string game)
        {
            // An empty custom list falls back to the defaults, same as a missing one.
            string[] custom = Current.Find(game)?.Desktop?.PlayerNameTokens;
            return custom is { Length: > 0 } ? custom : GameDesktop.DefaultPlayerNameTokens;
        }

        /// <summary>True for games whose manifest status is "beta".</summary>
        public static bool IsBeta(string game) => Current.Find(game)?.Status == "beta";
    }
}
