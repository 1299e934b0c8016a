using System;
using System.Collections.Generic;
using GI_Subtitles.Core.Config;
using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Services.Cards
{
    /// <summary>
    /// Remembers the viewer's own UID per game.
    ///
    /// Every key is namespaced, so a bare "Uid" key elsewhere is never trampled.
    /// </summary>
    public static class BuildCardMemory
    {
        /// <summary>
        /// The memory key prefix, one key per game: "BuildCard.Uid.genshin".
        /// </summary>
        public const string KeyPrefix = "BuildCard.Uid.";

        /// <summary>
        /// Where this game's remembered UID lives, or null when the game is not one the card
        /// understands.
        /// </summary>
        public static string KeyFor(string gameId)
        {
            // CardGame gates the key, so only games that map to a card get one. The suffix keeps
            // the profile id's own casing and is not lowercased.
            return BuildCardLink.CardGame(gameId) == null
                ? null
                : KeyPrefix + GameRegionProfile.Get(gameId).GameId;
        }

        /// <summary>
        /// The remembered UID for this game, or null. Shape-checked on the way out as well as the way
        /// in: memory is a file and files get edited.
        /// </summary>
        public static string Recall(string gameId)
        {
            var key = KeyFor(gameId);
            // A game with no card, or with no saved key, recalls null without reading a value.
            if (key == null || !Config.Has(key))
            {
                return null;
            }

            // The value is trimmed before the shape check, so whitespace around a hand-edited
            // value is tolerated. Any other bad value reads as null, but the key stays in place.
            var uid = Config.Get(key, (string)null)?.Trim();
            return BuildCardLink.IsUid(uid) ? uid : null;
        }

        /// <summary>
        /// Writes only when the value actually changes.
        /// </summary>
        /// <returns>True when a UID is remembered afterwards.</returns>
        public static bool Remember(string gameId, string uid)
        {
            var key = KeyFor(gameId);
            if (key == null || !BuildCardLink.IsUid(uid))
            {
                return false;
            }

            // The stored value is compared untrimmed, so a stored " 123456789" is rewritten as the
            // clean UID. An equal value writes nothing.
            if (Config.Get(key, (string)null) != uid)
            {
                Config.Set(key, uid);
            }
            // This is also true when nothing was written because the same UID was already stored.
            return true;
        }

        /// <summary>Every game that has a remembered my-UID, for the "forget" clears.</summary>
        public static IReadOnlyList<(string gameId, string uid)> All()
        {
            var items = new List<(string, string)>();
            // Only registered profiles are visited, so a key for a game without a profile is never
            // listed here.
            foreach (var profile in GameRegionProfile.RegisteredProfiles)
            {
                var uid = Recall(profile.GameId);
                if (uid != null)
                {
                    items.Add((profile.GameId, uid));
                }
            }
            return items;
        }

        /// <summary>Clears every remembered my-UID. Returns the number of games cleared.</summary>
        public static int ForgetAll()
        {
            var forgotten = 0;
            foreach (var profile in GameRegionProfile.RegisteredProfiles)
            {
                var key = KeyFor(profile.GameId);
                // Keys holding a value that fails the shape check are still removed and counted.
                // The count can therefore exceed All().Count.
                if (key != null && Config.Has(key))
                {
                    Config.Remove(key);
                    forgotten++;
                }
            }
            return forgotten;
        }
    }
}
