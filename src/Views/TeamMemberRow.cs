using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One teammate with her in-game icon and, only as a fallback, the
    /// one-letter initial.
    /// </summary>
    public sealed class TeamMemberRow
    {
        internal TeamMemberRow(OverviewTeamMember m)
        {
            Name = m.Name;
            Role = m.Role;
            IconPath = m.IconPath;
            // The initial is worked out from the name whether or not an icon exists; the view uses
            // it only as a fallback.
            Initial = CharacterOverviewViewModel.InitialOf(m.Name);
            // A null rank becomes empty so HasRank can test its length.
            RankLabel = m.RankLabel ?? "";
        }

        public string Name { get; }
        public string Role { get; }
        public string IconPath { get; }
        public string Initial { get; }

        /// <summary>
        /// The member's rank label; empty where none was recorded.
        /// </summary>
        public string RankLabel { get; }
        public bool HasRank
        {
            get { return RankLabel.Length > 0; }
        }
    }
}
