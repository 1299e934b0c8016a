using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One recommended teammate shown as a chip in the roster's team column,
    /// with her in-game icon and, only as a fallback, the one-letter initial.
    /// </summary>
    public sealed class TeammateChip
    {
        internal TeammateChip(string name, string iconPath)
        {
            Name = name ?? "";
            IconPath = iconPath;
            // The initial is taken from the trimmed-to-empty name, so a null name still yields a
            // defined fallback.
            Initial = CharacterOverviewViewModel.InitialOf(Name);
        }

        public string Name { get; }
        public string IconPath { get; }
        public string Initial { get; }
    }
}
