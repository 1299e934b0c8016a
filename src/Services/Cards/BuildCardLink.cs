using System;
using System.Text;
using System.Text.RegularExpressions;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.Detection;

namespace GI_Subtitles.Services.Cards
{
    /// <summary>
    /// The person's whole UID card as one link: a plain web page that opens in any browser.
    /// </summary>
    public static class BuildCardLink
    {
        /// <summary>The two build pages.</summary>
        public const string PolishPath = "/pl/moj-build/";
        public const string EnglishPath = "/my-build/";

        /// <summary>Whether a candidate could plausibly be a UID. A shape check, not validation.</summary>
        public static bool IsUid(string uid)
        {
            // Null is rejected here, so the pattern only ever sees a real string.
            return uid != null && UidShape.IsMatch(uid);
        }

        /// <summary>
        /// The card game code for this game id, or null when the game has no card.
        /// </summary>
        public static string CardGame(string gameId)
        {
            if (string.IsNullOrWhiteSpace(gameId))
            {
                return null;
            }

            // The id goes through GameRegionProfile first and is lowercased, so the switch sees
            // the profile's own id. A null profile id falls to default and gives null.
            switch (GameRegionProfile.Get(gameId).GameId?.ToLowerInvariant())
            {
                case "genshin":
                    return "genshin";
                case "starrail":
                    return "starrail";
                case "zzz":
                    return "zzz";
                default:
                    return null;
            }
        }

        /// <summary>
        /// The card address. The game and the UID are only added when they are valid.
        /// </summary>
        public static string Url(string cardGame, string uid, string uiLanguage)
        {
            var url = new StringBuilder("https://belvarex.example")
                .Append(CharacterPageLink.IsPolish(uiLanguage) ? PolishPath : EnglishPath);

            // The first parameter added opens the query with '?' and any later one uses '&'. With
            // no valid game, the uid alone still opens with '?'.
            var sep = '?';
            if (cardGame == "genshin" || cardGame == "starrail" || cardGame == "zzz")
            {
                url.Append(sep).Append("game=").Append(cardGame);
                sep = '&';
            }
            if (IsUid(uid))
            {
                url.Append(sep).Append("uid=").Append(uid);
            }
            return url.ToString();
        }

        /// <summary>
        /// The first digit is 1 to 9, then 8 or 9 more digits. "123456789" matches; "0123456789"
        /// and "12345678" do not.
        /// </summary>
        private static readonly Regex UidShape = new Regex(
            @"^[1-9][0-9]{8,9}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
