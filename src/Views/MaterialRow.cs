using System.Globalization;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One ascension material with its total count, its English name with the
    /// localised one as a gloss, and the icon when the catalog has it.
    /// </summary>
    public sealed class MaterialRow
    {
        internal MaterialRow(OverviewMaterial m)
        {
            // The English name is preferred, falling back to the localised one when it is blank.
            Name = string.IsNullOrWhiteSpace(m.EnglishName) ? m.Name : m.EnglishName;
            // The gloss comes from comparing the shown name with the localised name.
            Gloss = CharacterOverviewViewModel.GlossOf(new[] { Name }, new[] { m.Name }, "");
            // "N0" groups digits by the user's culture with no decimals; 12345 shows as "×12,345"
            // in English.
            CountText = "×" + m.Count.ToString("N0", CultureInfo.CurrentCulture);
            IconPath = m.IconPath;
            Initial = CharacterOverviewViewModel.InitialOf(Name);
        }

        public string Name { get; }
        public string Gloss { get; }
        public bool HasGloss
        {
            get { return Gloss.Length > 0; }
        }
        public string CountText { get; }
        public string IconPath { get; }
        public string Initial { get; }
    }
}
