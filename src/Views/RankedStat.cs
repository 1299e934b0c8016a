namespace GI_Subtitles.Views
{
    /// <summary>
    /// One ranked substat. The separator precedes everything but the first
    /// rank.
    /// </summary>
    public sealed class RankedStat
    {
        public int Rank { get; set; }
        public string Name { get; set; } = "";
        public string Gloss { get; set; } = "";
        public bool HasGloss
        {
            get { return Gloss.Length > 0; }
        }
        public bool IsFirst
        {
            // Ranks are expected to start at 1; only rank 1 counts as first and has no separator
            // before it.
            get { return Rank == 1; }
        }
        public bool ShowSeparator
        {
            get { return Rank > 1; }
        }

        /// <summary>Rank, then name, then the gloss, in reading order.</summary>
        public string AutomationName
        {
            // For example "2. Crit Rate (gloss)"; the brackets appear only with a gloss.
            get { return HasGloss ? $"{Rank}. {Name} ({Gloss})" : $"{Rank}. {Name}"; }
        }
    }
}
