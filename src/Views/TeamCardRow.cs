using System.Collections.Generic;
using System.Linq;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    public sealed class TeamCardRow
    {
        internal TeamCardRow(OverviewTeam team, RotationWords words = null)
        {
            Name = team.Name;
            Why = team.Why;
            Source = team.Source ?? "";
            IsOfficial = Source == "official";
            // Official and updater picks are told apart by Source alone; everything else counts as
            // another source.
            IsAi = CharacterTeamIndex.IsUpdaterPick(Source);
            // Members keep their recorded order.
            Members = team.Members.Select(m => new TeamMemberRow(m)).ToList();
            // Rotations that are null or have no steps are dropped so the card never shows an
            // empty rotation.
            Rotations = (team.Rotations ?? System.Array.Empty<OverviewRotation>())
                .Where(r => r?.Steps?.Count > 0)
                .Select(r => new RotationRow(r, words))
                .ToList();
        }

        public string Name { get; }
        public string Why { get; }

        /// <summary>
        /// Who recommends the team, as the catalog recorded it: "official"
        /// when it is the game's own list, otherwise the source's name, or ""
        /// when none was recorded.
        /// </summary>
        public string Source { get; }

        public bool IsOfficial { get; }

        /// <summary>
        /// A recommendation the updater wrote rather than one taken from a
        /// guide.
        /// </summary>
        public bool IsAi { get; }

        /// <summary>
        /// Neither the game's list nor the updater's pick.
        /// </summary>
        public bool IsOtherSource
        {
            get { return !IsOfficial && !IsAi; }
        }
        public IReadOnlyList<TeamMemberRow> Members { get; }

        /// <summary>
        /// The rotations recorded for this team, leaving out any without steps.
        /// </summary>
        public IReadOnlyList<RotationRow> Rotations { get; }
        public bool HasRotations
        {
            get { return Rotations.Count > 0; }
        }
    }
}
