using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One labelled tip lifted from the guide. The weapon label key is
    /// resolved per game.
    /// </summary>
    public sealed class TipRow
    {
        internal TipRow(OverviewHighlight h, string game)
        {
            // The generic weapon key turns into a per-game key, for example "Char_Tip_Weapon_"
            // plus the game; an empty game keeps the generic key.
            LabelKey = h.LabelKey == "Char_Tip_Weapon" && game.Length > 0
                ? "Char_Tip_Weapon_" + game
                : h.LabelKey;
            Text = h.Text;
            Gloss = h.Gloss ?? "";
            IsAi = h.IsAi;
            IconPath = h.IconPath;
            // The slot is reserved when an icon URL exists even if no local file is cached yet, so
            // the initial stands in meanwhile.
            HasIconSlot = h.IconUrl != null;
            Initial = CharacterOverviewViewModel.InitialOf(h.Text);
        }

        public string LabelKey { get; }
        public string Text { get; }
        public string Gloss { get; }
        public bool HasGloss
        {
            get { return Gloss.Length > 0; }
        }
        public bool IsAi { get; }

        /// <summary>Whether the AI tag is shown on this line.</summary>
        public bool ShowAiTag { get; internal set; }
        public string IconPath { get; }
        public bool HasIconSlot { get; }
        public string Initial { get; }
    }
}
