using System;
using System.Linq;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One piece-count bonus clause of a set, with the piece count split out so
    /// it can be shown apart from the clause text. A clause without a leading
    /// "N: " keeps its text whole with no count.
    /// </summary>
    public sealed class BonusLine
    {
        internal static BonusLine From(int pieces, string text)
        {
            return new BonusLine
            {
                Pieces = pieces > 0 ? pieces.ToString() : "",
                Text = text ?? ""
            };
        }

        internal static BonusLine Parse(string line)
        {
            line = line ?? "";
            int colon = line.IndexOf(": ", StringComparison.Ordinal);
            // Only a count of one or two digits before ": " is split off; "4: Boosts" gives "4"
            // and "Boosts", while "Note: x" or ": x" keeps the whole text.
            if (colon <= 0 || colon > 2 || !line.Take(colon).All(char.IsDigit))
            {
                return new BonusLine { Text = line };
            }

            return new BonusLine
            {
                Pieces = line.Substring(0, colon),
                Text = line.Substring(colon + 2)
            };
        }

        public string Pieces { get; private set; } = "";
        public string Text { get; private set; } = "";
    }
}
