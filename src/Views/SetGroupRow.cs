using System.Collections.Generic;
using System.Linq;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One line of artifact sets: how many pieces it needs and which sets fill
    /// it. An "or" line lists alternatives; an "and" line (<c>Combine</c> set)
    /// joins every option with "+" instead.
    /// </summary>
    public sealed class SetGroupRow
    {
        internal static SetGroupRow From(OverviewSetGroup g)
        {
            return new SetGroupRow
            {
                PiecesText = g.Combine
                    ? string.Join("+", g.Options.Select(_ => g.Pieces))
                    : g.Pieces.ToString(),
                Options = g.Options.Select((o, i) => new SetOptionRow(o, i, g.Combine, g.Pieces)).ToList()
            };
        }

        public string PiecesText { get; private set; } = "";
        public IReadOnlyList<SetOptionRow> Options { get; private set; } = System.Array.Empty<SetOptionRow>();
    }
}
