using System;
using System.Collections.Generic;
using System.Linq;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One set named within a group, with its icon, its initial as a fallback,
    /// and its bonuses. The piece count is shown on the first option, or on
    /// every option of a combined group.
    /// </summary>
    public sealed class SetOptionRow: ExpandableRow
    {
        internal SetOptionRow(OverviewSet set, int index, bool combine, int pieces = 0)
        {
            // With pieces 4 and no combine, only the first option reads "4 ×"; a combined group
            // labels every option, and zero pieces labels none.
            PiecesLabel = pieces > 0 && (index == 0 || combine) ? pieces + " ×" : "";
            // The English name is preferred; the localised name is used when the English one is
            // blank.
            Name = string.IsNullOrWhiteSpace(set.EnglishName) ? set.Name : set.EnglishName;
            Gloss = CharacterOverviewViewModel.GlossOf(new[] { Name }, new[] { set.Name }, "");
            IconPath = set.IconPath;
            Initial = CharacterOverviewViewModel.InitialOf(Name);
            // Only one joiner shows: "or" between alternatives, "+" in a combined group, and none
            // before the first option.
            ShowOr = index > 0 && !combine;
            ShowPlus = index > 0 && combine;

            // Structured bonus items are used when present; otherwise the plain bonus strings are
            // parsed.
            Bonuses = set.BonusItems.Count > 0
                        ? set.BonusItems.Select(b => BonusLine.From(b.Pieces, b.Text)).ToList()
                        : set.Bonuses.Select(BonusLine.Parse).ToList();
            // The gloss leads only when non-empty, so the copied text never starts with a blank
            // line.
            BonusesText = string.Join(Environment.NewLine, new[] { Gloss }.Where(_ => Gloss.Length > 0)
                                                                          .Concat(set.Bonuses));
        }

        public string Name { get; }
        public string Gloss { get; }
        public bool HasGloss
        {
            get { return Gloss.Length > 0; }
        }
        public string PiecesLabel { get; }
        public bool HasPieces
        {
            get { return PiecesLabel.Length > 0; }
        }
        public string IconPath { get; }
        public string Initial { get; }
        public bool ShowOr { get; }
        public bool ShowPlus { get; }
        public IReadOnlyList<BonusLine> Bonuses { get; }

        /// <summary>
        /// The gloss and the bonuses as one copyable text.
        /// </summary>
        public string BonusesText { get; }
    }
}
