using System.Windows.Media;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// A small stat card: label above value, with the skill's icon and glyph
    /// following it when the value is one.
    /// </summary>
    public sealed class FactTile
    {
        internal FactTile(string labelKey, string text, SkillRow skill)
        {
            LabelKey = labelKey;
            Text = text ?? "";
            IconPath = skill?.IconPath;
            Glyph = skill?.Glyph;
            // HasSkill tells an empty value apart from a missing skill, since IconPath and Glyph
            // may be null either way.
            HasSkill = skill != null;
        }

        public string LabelKey { get; }
        public string Text { get; }
        public string IconPath { get; }
        /// <summary>
        /// Null when no skill is given, so the view must bind through HasSkill.
        /// </summary>
        public Geometry Glyph { get; }
        public bool HasSkill { get; }

        /// <summary>
        /// Marks the tile whose text was written by the AI.
        /// </summary>
        public bool IsAi { get; internal set; }
    }
}
