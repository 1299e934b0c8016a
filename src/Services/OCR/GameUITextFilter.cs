using System;
using System.Collections.Generic;

namespace GI_Subtitles.Services.OCR
{
    /// <summary>
    /// Filters OCR text that is likely from game UI elements rather than actual subtitles/dialogue.
    /// Helps prevent false positives from menus, stat displays, and other interface elements.
    /// </summary>
    public static class GameUiTextFilter
    {
        private static readonly string[] GameUIPhrases = {
            "base atk", "crit rate", "crit dmg", "energy recharge",
            "elemental mastery", "adventurer handbook", "battle pass",
            "party setup", "co-op"
        };

        private static readonly HashSet<string> GameUIWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "attributes", "constellation", "polearm", "claymore", "refinement"
        };

        private const int GameUIWordGateLength = 40;

        /// <summary>
        /// Determines if the provided text is likely from game UI elements rather than dialogue/subtitles.
        /// </summary>
        /// <param name="text">The text to analyze.</param>
        /// <returns>True if the text appears to be from game UI; false if it's likely subtitle/dialogue.</returns>
        public static bool IsLikelyGameUI(string text)
        {
            // Empty input is classed as UI, so callers drop it rather than treating it as
            // dialogue.
            if (string.IsNullOrEmpty(text))
                return true;

            string trimmedText = text.Trim();

            // Very short text is likely UI
            if (trimmedText.Length < 4)
                return true;

            int letterCount = 0, digitCount = 0;
            foreach (char c in trimmedText)
            {
                if (char.IsLetter(c))
                    letterCount++;
                else if (char.IsDigit(c))
                    digitCount++;
            }

            // Text with at least as many digits as letters is stat UI (e.g. "HP: 2289").
            if (digitCount > 0 && digitCount >= letterCount)
                return true;

            // Short text containing digits is likely a stat/value display
            if (trimmedText.Length < 10 && digitCount > 0)
                return true;

            // Check for game UI phrases (case-insensitive)
            string lowerText = trimmedText.ToLowerInvariant();
            // Phrases are matched as plain substrings, so they also hit inside longer words.
            foreach (var phrase in GameUIPhrases)
            {
                if (lowerText.Contains(phrase))
                    return true;
            }

            // UI words only count on short strings - long text is real prose or dialogue.
            if (trimmedText.Length <= GameUIWordGateLength && ContainsGameUIWord(lowerText))
                return true;

            return false;
        }

        private static bool ContainsGameUIWord(string lowerText)
        {
            int i = 0, n = lowerText.Length;

            while (i < n)
            {
                // Skip non-letter characters.
                while (i < n && !char.IsLetter(lowerText[i]))
                    i++;

                int start = i;

                // A word is a maximal run of char.IsLetter characters; a hyphen or apostrophe
                // splits it.
                while (i < n && char.IsLetter(lowerText[i]))
                    i++;

                if (i > start)
                {
                    string word = lowerText.Substring(start, i - start);
                    if (GameUIWords.Contains(word))
                        return true;
                }
            }

            return false;
        }
    }
}
