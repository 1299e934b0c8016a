using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One rung of a progression path, kept beside its neighbours.
    /// </summary>
    public sealed class ProgressionRow: ExpandableRow
    {
        /// <summary>
        /// A plain rung: a name and a description, with no path around it.
        /// </summary>
        public ProgressionRow(string numeral, string name, string description)
        {
            Numeral = numeral;
            Name = name ?? "";
            Title = Name;
            Subtitle = "";
            Description = description ?? "";
            // The preview is the flattened description, so it hides when the row expands instead
            // of showing twice.
            Preview = CharacterOverviewViewModel.Flatten(Description);
        }

        /// <summary>
        /// This overload fills the path position; IsFirst and IsLast let the view draw connectors
        /// only between neighbours.
        /// </summary>
        internal ProgressionRow(string numeral, OverviewSkill skill, bool isFirst, bool isLast)
            : this(numeral, skill.Name, skill.Description)
        {
            // Title and Subtitle are replaced here with the English-first pair; the plain
            // constructor leaves Subtitle empty.
            var n = CharacterOverviewViewModel.Names(skill.EnglishName, skill.Name);
            Title = n.Item1;
            Subtitle = n.Item2;
            IconPath = skill.IconPath;
            IsUntranslated = skill.DescriptionInEnglish;
            IsFirst = isFirst;
            IsLast = isLast;
        }

        public string Numeral { get; }
        public string Name { get; }

        /// <summary>
        /// The rung could not be translated, so it is shown in English.
        /// </summary>
        public bool IsUntranslated { get; }

        public bool ShowUntranslated
        {
            get { return IsUntranslated; }
        }

        public string Title { get; }
        public string Subtitle { get; }
        public string IconPath { get; }
        public bool IsFirst { get; }
        public bool IsLast { get; }
        public string Preview { get; }
        public string Description { get; }

        /// <summary>
        /// A rung with no description has nothing to open.
        /// </summary>
        public bool CanExpand
        {
            get { return Description.Length > 0; }
        }

        public bool ShowPreview
        {
            get { return !IsExpanded && Preview.Length > 0; }
        }

        protected override void OnExpandedChanged()
        {
            // Only ShowPreview depends on IsExpanded here; the other properties are fixed at
            // construction.
            Changed(nameof(ShowPreview));
        }
    }
}
