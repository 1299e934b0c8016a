/*
 * Keeps one character catalog per game name, with names compared case-insensitively. The first
 * GetAsync for a game loads its catalog on a thread-pool task and caches that task. Each load
 * records its outcome in a per-game state that StateOf reports. The first GetAsync with a usable
 * name also starts a file watcher on the data root. Any change to a characters.json there drops
 * that game's cached task through Invalidate, which raises CatalogChanged so listeners can ask
 * again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using static GI_Subtitles.Common.Logger;
using GI_Subtitles.Services.Data;
using GI_Subtitles.Services.Detection;
using GI_Subtitles.Services.Security;

namespace GI_Subtitles.Services.Characters
{
    public static class CharacterCatalogService
    {
        /// <summary>
        /// Callers racing in GetOrAdd all read Value from the one stored Lazy, so the disk load
        /// runs once per cached entry. A failed load caches CharacterCatalog.Empty until the entry
        /// is invalidated.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<CharacterCatalog>>> Cache =
            new ConcurrentDictionary<string, Lazy<Task<CharacterCatalog>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only LoadFromDisk writes this, and Invalidate leaves it alone. After a file change,
        /// StateOf still reports the previous load's outcome until the catalog is fetched again.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CatalogLoadState>  States =
            new ConcurrentDictionary<string, CatalogLoadState>(StringComparer.OrdinalIgnoreCase);

        public static CatalogLoadState StateOf(string game)
        {
            CatalogLoadState s;
            return game != null && States.TryGetValue(game, out s) ? s : CatalogLoadState.NotLoaded;
        }

        public static event Action<string> CatalogChanged;

        public static Task<CharacterCatalog> GetAsync(string game)
        {
            // A blank name returns the empty catalog without caching anything or starting the
            // watcher.
            if (string.IsNullOrWhiteSpace(game)) return Task.FromResult(CharacterCatalog.Empty);
            Watch();
            return Cache.GetOrAdd(game, g => new Lazy<Task<CharacterCatalog>>(() =>
                Task.Run(() => LoadFromDisk(g))))
                .Value;
        }

        public static void Invalidate(string game)
        {
            if (string.IsNullOrWhiteSpace(game)) return;
            Lazy<Task<CharacterCatalog>> _;
            // Removing the entry makes the next GetAsync read the disk again. Handlers run even
            // when nothing was cached, and a handler's exception is logged rather than reaching
            // the watcher callback or the caller.
            Cache.TryRemove(game, out _);
            try { CatalogChanged?.Invoke(game); }
            catch (Exception ex) { Log.Warn("CatalogChanged handler failed: " + ex.Message); }
        }

        // Held so the watcher lives as long as the cache; tried once.
        private static FileSystemWatcher? _watcher;
        private static bool _watchTried;

        /// <summary>
        /// Watches every game's characters.json under the data folder, so a catalog rewritten on
        /// disk is dropped from the cache and CatalogChanged reloads whoever shows it.
        /// </summary>
        private static void Watch()
        {
            lock (Cache)
            {
                if (_watchTried) return;
                // This is set before the attempt, so a watcher that fails to start is not tried
                // again.
                _watchTried = true;
                try
                {
                    // FileSystemWatcher rejects a missing directory, so the root is created first;
                    // that lets watching start before any game data exists.
                    string root = Directory.CreateDirectory(GameDataPaths.Root).FullName;
                    var watcher = new FileSystemWatcher(root, "characters.json") { IncludeSubdirectories = true };
                    // The game is the file's folder: <data root>/<game>/characters.json.
                    void Changed(string path) => Invalidate(Path.GetFileName(Path.GetDirectoryName(path)));
                    watcher.Changed += (s, e) => Changed(e.FullPath);
                    watcher.Created += (s, e) => Changed(e.FullPath);
                    watcher.Deleted += (s, e) => Changed(e.FullPath);
                    watcher.Renamed += (s, e) => Changed(e.FullPath);
                    watcher.EnableRaisingEvents = true;
                    _watcher = watcher;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    Log.Warn("Character data is not watched for changes: " + ex.Message);
                }
            }
        }

        private static CharacterCatalog LoadFromDisk(string game)
        {
            try
            {
                string path = GameDataPaths.CharactersJson(game);
                FileProtectionHelper fs = new FileProtectionHelper(FileProtectionFactory.Create());
                if (!fs.FileExists(path))
                {
                    States[game] = CatalogLoadState.Missing;

                    return CharacterCatalog.Empty;
                }
                using (Stream stream = fs.OpenForReading(path))
                {
                    // The catalog is checked against the region profile's game id. The game name
                    // itself is used when there is no profile or it has no id.
                    string expected = GameRegionProfile.Get(game)?.GameId ?? game;
                    CharacterCatalog c = CharacterCatalog.Load(stream, expected);
                    Log.Info($"Character data for {game}: {c.Characters.Count} characters (v{c.GameVersion}).");
                        // A file that parses to an empty catalog counts as Unreadable, not Loaded.
                        States[game] = c.IsEmpty ? CatalogLoadState.Unreadable : CatalogLoadState.Loaded;

                    return c;
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Character data for {game} not loaded: {ex.Message}");
                States[game] = CatalogLoadState.Unreadable;

                return CharacterCatalog.Empty;
            }
        }
    }
}
