using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GI_Subtitles.Common;
using GI_Subtitles.Services.Community;
using GI_Subtitles.Services.Data;

namespace GI_Subtitles.Services.Assist
{
    /// <summary>
    /// The in-game helper's persistence: for each game the reader values its players have seen, kept in the game's own data folder and nowhere else.
    /// Whoever the reader recorded them for — local or signed in — is shown them; signed-in accounts are stored under a tag salted per game.
    ///
    /// Reading keeps no history: a new value replaces the old one, so the file holds the last value per reader rather than a timeline.
    /// When the game's data folder is removed, the file goes with it and nothing is left in a central file.
    /// </summary>
    public sealed class AssistStore
    {
        public const string FileName = "assist.json";

        /// <summary>The account value recorded for a device that is not signed in.</summary>
        public const string LocalAccount = "local";

        private sealed class GameFile
        {
            public int Version { get; set; } = 1;

            /// <summary>Account → reader id → the last value it showed, where it was recorded and when.</summary>
            public Dictionary<string, Dictionary<string, StoredReading>> Accounts { get; set; } = new();

            /// <summary>Reader id → when it was last seen, and how many sessions have started since.</summary>
            public Dictionary<string, StoredHealth> Health { get; set; } = new();

            /// <summary>The salt of this game's account tags; 32 hex characters, random.</summary>
            public string Salt { get; set; }
        }

        private sealed class StoredReading
        {
            public string Value { get; set; }
            public string Screen { get; set; }
            public DateTimeOffset SeenUtc { get; set; }
        }

        private sealed class StoredHealth
        {
            public DateTimeOffset? LastSeenUtc { get; set; }
            public int SessionsSinceSeen { get; set; }
        }

        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        /// <summary>How far apart two saves of the same reader's sighting may be and still be one.</summary>
        public static readonly TimeSpan SeenSaveEvery = TimeSpan.FromMinutes(10);

        /// <summary>How long to wait before trying again when a save has failed and there is nothing new to write.</summary>
        public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

        public static AssistStore Default { get; } = new(
            game => Path.Combine(GameDataPaths.GameDir(game), FileName),
            debounce: TimeSpan.FromSeconds(2));

        private readonly Func<string, string> _fileFor;
        private readonly TimeSpan _debounce;
        private readonly object _lock = new();
        private readonly Dictionary<string, GameFile> _games = new(StringComparer.Ordinal);
        private readonly HashSet<string> _dirty = new(StringComparer.Ordinal);
        private readonly HashSet<string> _sessions = new(StringComparer.Ordinal);

        /// <summary>Games whose file exists but could not be read when first asked for. Their readings are merged back in before anything is written, so a save while the game is closed cannot blank them.</summary>
        private readonly HashSet<string> _unread = new(StringComparer.Ordinal);
        private Timer _timer;

        /// <summary>Fires with the game id after its readings changed; the helper's window watches this.</summary>
        public event Action<string> Changed;

        public AssistStore(Func<string, string> fileFor, TimeSpan debounce)
        {
            _fileFor = fileFor ?? throw new ArgumentNullException(nameof(fileFor));
            _debounce = debounce < TimeSpan.Zero ? TimeSpan.Zero : debounce;
        }

        /// <param name="account">Who the reader recorded the value for. Absent is LocalAccount, an account name never is.</param>
        /// <param name="seenUtc">When the reader's value was last shown to a player.</param>
        public void Record(string gameId, string account, string readerId, string value, string screen, DateTimeOffset seenUtc)
        {
            // A null value is dropped, while an empty one is kept as a real reading; Clean
            // likewise removes readings whose Value is null.
            if (string.IsNullOrEmpty(gameId) || string.IsNullOrEmpty(readerId) || value is null)
                return;
            // An empty account is stored as LocalAccount, so "" and null land in the same bucket.
            account = string.IsNullOrEmpty(account) ? LocalAccount : account;
            lock (_lock)
            {
                var file = Load(gameId);
                if (!file.Accounts.TryGetValue(account, out var readings))
                    file.Accounts[account] = readings = new Dictionary<string, StoredReading>();
                readings[readerId] = new StoredReading
                {
                    Value = value,
                    Screen = screen ?? "",
                    SeenUtc = seenUtc.ToUniversalTime(),
                };
                // A recorded value is a sighting too, always saved so the value and its date
                // agree.
                Seen(file, readerId, seenUtc, force: true);
                MarkDirty(gameId);
            }
            // Raised outside the lock, so a handler that calls back into the store cannot
            // deadlock.
            Changed?.Invoke(gameId);
        }

        /// <summary>
        /// The reader was seen in this game.
        /// Saved only when the last saved sighting is older than <see cref="SeenSaveEvery"/>; anything in between carries the same date.
        /// </summary>
        public void MarkSeen(string gameId, string readerId, DateTimeOffset at)
        {
            if (string.IsNullOrEmpty(gameId) || string.IsNullOrEmpty(readerId))
                return;
            lock (_lock)
            {
                var file = Load(gameId);
                if (Seen(file, readerId, at, force: false))
                    MarkDirty(gameId);
            }
        }

        private static bool Seen(GameFile file, string readerId, DateTimeOffset at, bool force)
        {
            if (!file.Health.TryGetValue(readerId, out var health))
                file.Health[readerId] = health = new StoredHealth();
            // A sighting within SeenSaveEvery of the last saved one is dropped, unless a session
            // has been counted since; then the count is cleared now so the reader does not look
            // missing. With a 10-minute window, sightings at 12:00 and 12:07 save one date, and
            // 12:11 saves again.
            if (!force && health.SessionsSinceSeen == 0 && health.LastSeenUtc is { } last && at - last < SeenSaveEvery)
                return false;
            health.LastSeenUtc = at.ToUniversalTime();
            health.SessionsSinceSeen = 0;
            return true;
        }

        /// <summary>
        /// A game session started: counts a session against every given reader.
        /// Counted once per game while this store lives, so a second call for the same game does not count that session twice.
        /// </summary>
        public void SessionStarted(string gameId, IEnumerable<string> readerIds)
        {
            if (string.IsNullOrEmpty(gameId) || readerIds is null)
                return;
            lock (_lock)
            {
                // A second call for the same game while this store lives is ignored, so restarting
                // the helper window does not count one game session twice.
                if (!_sessions.Add(gameId))
                    return;
                var file = Load(gameId);
                var any = false;
                foreach (var reader in readerIds)
                {
                    if (string.IsNullOrEmpty(reader))
                        continue;
                    if (!file.Health.TryGetValue(reader, out var health))
                        file.Health[reader] = health = new StoredHealth();
                    health.SessionsSinceSeen++;
                    any = true;
                }
                if (any)
                    MarkDirty(gameId);
            }
        }

        /// <summary>Every account's stored readings for a game. Each carries the account it was recorded under, so the caller shows whose it was.</summary>
        public IReadOnlyList<AssistStoredReading> Readings(string gameId)
        {
            if (string.IsNullOrEmpty(gameId))
                return Array.Empty<AssistStoredReading>();
            lock (_lock)
            {
                var file = Load(gameId);
                // Newest first across all accounts; the list is a copy, so the caller may keep it
                // after the lock is released.
                return file.Accounts
                    .SelectMany(a => a.Value.Select(r => new AssistStoredReading(a.Key, r.Key, r.Value.Value, r.Value.Screen, r.Value.SeenUtc)))
                    .OrderByDescending(r => r.SeenUtc)
                    .ToList();
            }
        }

        public IReadOnlyList<AssistReaderHealth> Health(string gameId)
        {
            if (string.IsNullOrEmpty(gameId))
                return Array.Empty<AssistReaderHealth>();
            lock (_lock)
            {
                var file = Load(gameId);
                // Ordered by reader id so the list stays stable from one call to the next.
                return file.Health
                    .OrderBy(h => h.Key, StringComparer.Ordinal)
                    .Select(h => new AssistReaderHealth(h.Key, h.Value.LastSeenUtc, h.Value.SessionsSinceSeen))
                    .ToList();
            }
        }

        /// <summary>The tag an account is recorded under in this game. Only a keyed account is given one; the first one creates the game's salt.</summary>
        public string AccountTag(string gameId, string uid)
        {
            if (string.IsNullOrEmpty(gameId) || string.IsNullOrWhiteSpace(uid))
                return LocalAccount;
            lock (_lock)
            {
                var file = Load(gameId);
                if (string.IsNullOrEmpty(file.Salt))
                {
                    // 16 random bytes give the 32 hex characters the Salt comment describes. A
                    // salt is created only for a keyed account, so a game with local readings only
                    // never has one.
                    file.Salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    MarkDirty(gameId);
                }
                return TagFor(uid, file.Salt);
            }
        }

        internal static string TagFor(string uid, string salt)
        {
            // Trimming means " 123 " and "123" get the same tag; the "|" keeps salt and uid from
            // running together.
            var digest = SHA256.HashData(Encoding.UTF8.GetBytes(salt + "|" + uid.Trim()));
            // 5 bytes give 10 hex characters, such as "a-" followed by 10 lowercase hex digits.
            // That is short enough to show and still differs per game because of the salt.
            return "a-" + Convert.ToHexString(digest, 0, 5).ToLowerInvariant();
        }

        /// <returns>True when the stored readings are gone; False when the file is in use and was not deleted, so the caller can retry.</returns>
        public bool DeleteGame(string gameId)
        {
            if (string.IsNullOrEmpty(gameId))
                return true;
            var done = true;
            lock (_lock)
            {
                // An empty file stays cached rather than the entry being removed, so a later Load
                // does not read a file that failed to delete back into memory.
                _games[gameId] = new GameFile();
                _dirty.Remove(gameId);
                _unread.Remove(gameId);
                try
                {
                    var file = _fileFor(gameId);
                    if (File.Exists(file))
                        File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    done = false;
                    Logger.Log.Warn($"In-game helper: the stored readings of {gameId} were not deleted: {ex.Message}");
                    // The delete failed, so the empty file is marked to be saved over the old one
                    // instead; the caller is still told False so it can retry.
                    MarkDirty(gameId);
                }
            }
            Deleted?.Invoke(gameId);
            Changed?.Invoke(gameId);
            return done;
        }

        /// <summary>Fires with the game id once its stored readings have been deleted, so a helper window watching that game can be told to stop.</summary>
        public event Action<string> Deleted;

        /// <summary>Writes anything still waiting out its debounce. A file that refuses to save is tried again shortly.</summary>
        public void Flush()
        {
            lock (_lock)
            {
                foreach (var game in _dirty.ToArray())
                    if (Write(game))
                        _dirty.Remove(game);
                // Only a timer that already exists is rescheduled, so with a zero debounce a
                // failed save waits for the next change or Flush.
                if (_dirty.Count > 0 && _timer is not null)
                    _timer.Change(RetryAfter, Timeout.InfiniteTimeSpan);
            }
        }

        /// <remarks>The timer callback holds no state: each writes everything still marked dirty, so the debounce is shared across games. Changing the
        /// timeout before the pending callback has run pushes it out rather than queueing a second one.</remarks>
        private void MarkDirty(string gameId)
        {
            // A zero debounce writes at once, which tests rely on; a failed write stays dirty, but
            // no timer is started here to retry it.
            if (_debounce == TimeSpan.Zero)
            {
                if (Write(gameId))
                    _dirty.Remove(gameId);
                else
                    _dirty.Add(gameId);
                return;
            }
            _dirty.Add(gameId);
            // One timer serves every game, and each firing flushes all of them. Restarting it on
            // every change means a burst of changes gives one write, made a debounce after the
            // last change.
            _timer ??= new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
            _timer.Change(_debounce, Timeout.InfiniteTimeSpan);
        }

        /// <remarks>False when the file exists but refuses to be read, which is normal while the game has it open. What is in memory is kept for the next save;
        /// writing over a file that could not be read would lose what it held in anything that does not know about it.</remarks>
        private bool Write(string gameId)
        {
            try
            {
                // The file could not be read when this game was first loaded, so it is read again
                // here first; anything on disk is kept, and only what was recorded in memory since
                // is laid over it.
                if (_unread.Contains(gameId))
                {
                    var onDisk = Read(gameId, out var held);
                    // Still held by another process: nothing is written, and the game stays dirty
                    // so the retry timer comes back to it.
                    if (held)
                        return false;
                    _unread.Remove(gameId);
                    if (onDisk is not null)
                        _games[gameId] = Merge(Clean(onDisk), _games[gameId]);
                }
                var file = _fileFor(gameId);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // The whole game file is written each time, so what is in memory must already hold
                // everything on disk, which the merge above ensures.
                AtomicFile.WriteAllText(file, JsonSerializer.Serialize(_games[gameId], Json));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Logger.Log.Warn($"In-game helper: the readings of {gameId} were not saved, trying again later: {ex.Message}");
                return false;
            }
        }

        private GameFile Load(string gameId)
        {
            if (_games.TryGetValue(gameId, out var cached))
                return cached;
            var onDisk = Read(gameId, out var held);
            if (held)
            {
                // The cache entry is still made below, empty, so recordings can go on in memory
                // and be merged into the file later in Write.
                _unread.Add(gameId);
                Logger.Log.Warn($"In-game helper: the stored readings of {gameId} cannot be read right now; they are kept and read again before anything is saved.");
            }
            // A missing, unreadable or old-layout file starts as an empty one; the salt then stays
            // empty until AccountTag first needs it.
            onDisk = Clean(onDisk ?? new GameFile());
            _games[gameId] = onDisk;
            return onDisk;
        }

        private GameFile Read(string gameId, out bool held)
        {
            held = false;
            try
            {
                var file = _fileFor(gameId);
                // a save interrupted earlier left only its old copy beside it; started this way, that copy is what was stored, not nothing
                if (!File.Exists(file) && !AtomicFile.RecoverInterruptedSave(file))
                    return null;
                var parsed = JsonSerializer.Deserialize<GameFile>(File.ReadAllText(file), Json);
                // an older layout cannot be reliably re-labelled, so it is not guessed at; the next recording writes the current one
                return parsed is { Version: 1 } ? parsed : null;
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or NotSupportedException)
            {
                Logger.Log.Warn($"In-game helper: the stored readings of {gameId} do not read ({ex.GetType().Name}); starting empty.");
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // IO and access errors mean the file exists but is held, unlike parse errors,
                // which mean its contents are lost and starting empty is correct.
                held = true;
                return null;
            }
        }

        /// <summary>Drops what a hand-edited file cannot be relied on to contain; entries are grouped by key, so one with no key is invisible to everything else while it sits there.</summary>
        private static GameFile Clean(GameFile file)
        {
            file.Accounts ??= new Dictionary<string, Dictionary<string, StoredReading>>();
            file.Health ??= new Dictionary<string, StoredHealth>();
            // Null entries in a hand-edited file are removed before anything iterates over them,
            // so later code can dereference every value.
            foreach (var account in file.Accounts.Where(a => a.Value is null).Select(a => a.Key).ToArray())
                file.Accounts.Remove(account);
            foreach (var readings in file.Accounts.Values)
                foreach (var reader in readings.Where(r => r.Value?.Value is null).Select(r => r.Key).ToArray())
                    readings.Remove(reader);
            foreach (var reader in file.Health.Where(h => h.Value is null).Select(h => h.Key).ToArray())
                file.Health.Remove(reader);
            return file;
        }

        /// <summary>
        /// What was recorded in memory while the file could not be read, written in over what was already there.
        /// </summary>
        private static GameFile Merge(GameFile onDisk, GameFile since)
        {
            // The salt on disk wins when both have one, so tags already stored under it keep
            // matching; a salt made in memory while the file was unreadable is used only if the
            // disk has none.
            onDisk.Salt ??= since.Salt;
            foreach (var account in since.Accounts)
            {
                if (!onDisk.Accounts.TryGetValue(account.Key, out var readings))
                    onDisk.Accounts[account.Key] = readings = new Dictionary<string, StoredReading>();
                foreach (var reading in account.Value)
                    readings[reading.Key] = reading.Value;
            }
            foreach (var health in since.Health)
            {
                if (!onDisk.Health.TryGetValue(health.Key, out var stored))
                    onDisk.Health[health.Key] = stored = new StoredHealth();
                // A sighting recorded in memory is newer than anything in the unreadable file, so
                // its date and zero count replace what was stored. Without one, only sessions were
                // counted in memory; these add to the stored count, so 3 on disk plus 1 in memory
                // gives 4.
                if (health.Value.LastSeenUtc.HasValue)
                {
                    stored.LastSeenUtc = health.Value.LastSeenUtc;
                    stored.SessionsSinceSeen = health.Value.SessionsSinceSeen;
                }
                else
                {
                    stored.SessionsSinceSeen += health.Value.SessionsSinceSeen;
                }
            }
            return onDisk;
        }
    }
}
