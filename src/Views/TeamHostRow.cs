using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One of the characters whose team a teammate appears in, with that
    /// team's name and the teammate's role in it.
    /// </summary>
    public sealed class TeamHostRow
    {
        internal TeamHostRow(OverviewTeamHost host)
        {
            HostId = host.HostId;
            HostName = host.HostName;
            IconPath = host.IconPath;
            Initial = CharacterOverviewViewModel.InitialOf(host.HostName);
            TeamName = host.TeamName;
            Role = host.Role;
            RankLabel = host.RankLabel ?? "";
        }

        public string HostId { get; }
        public string HostName { get; }
        public string IconPath { get; }
        public string Initial { get; }
        public string TeamName { get; }
        public string Role { get; }

        /// <summary>The host's rank label; empty where none was recorded.</summary>
        public string RankLabel { get; }

        public bool HasRank
        {
            get { return RankLabel.Length > 0; }
        }

        public bool HasRoleLine
        {
            // The role line shows when there is either a rank or a role.
            get { return HasRank || !string.IsNullOrEmpty(Role); }
        }

        /// <summary>Spoken form: the name, then the rank when there is one.</summary>
        public string AutomationName
        {
            // For example "Name, Rank"; with no rank, just the name.
            get { return HasRank ? HostName + ", " + RankLabel : HostName; }
        }
    }
}
