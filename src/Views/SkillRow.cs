using System.Windows.Media;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One skill, talent or passive: its kind, name and a one-line preview that
    /// expands into the full entry.
    /// </summary>
    public sealed class SkillRow : ExpandableRow
    {
        private bool _previewIsDescription;

        public string Kind { get; private set; } = "";
        public string KindKey { get; private set; } = "";

        public string Name { get; private set; } = "";
        public string Title { get; private set; } = "";
        public string Subtitle { get; private set; } = "";
        public bool ShowKind { get; private set; }
        public string IconPath { get; private set; }

        /// <summary>
        /// A stroked glyph for the skill's kind, so a skill without an icon
        /// shows something rather than a gap.
        /// </summary>
        public Geometry Glyph { get; private set; }

        public string Marker { get; private set; } = "";

        public string Preview { get; private set; } = "";
        public bool PreviewIsAi { get; private set; }
        public string Description { get; private set; } = "";

        /// <summary>
        /// True when <see cref="Preview"/> is this skill's description rather
        /// than a summary.
        /// </summary>
        public bool IsTeaser
        {
            get { return _previewIsDescription; }
        }

        /// <summary>
        /// False when the skill has no description, so there is nothing to
        /// expand.
        /// </summary>
        public bool CanExpand { get; private set; }

        public bool ShowPreview
        {
            // When the preview is the description itself, it hides on expand so the text is not
            // repeated; a summary or short text stays visible above the full entry.
            get { return Preview.Length > 0 && (!IsExpanded || !_previewIsDescription); }
        }

        public bool ShowDescription
        {
            get { return IsExpanded && Description.Length > 0; }
        }

        /// <summary>
        /// The description could not be translated, so it is shown in English.
        /// The note says so rather than leaving a mixed-language entry to look
        /// like it was meant that way.
        /// </summary>
        public bool IsUntranslated { get; private set; }

        public bool ShowUntranslated
        {
            // The English note follows wherever the English text is visible: in the expanded
            // entry, or in a preview that is the description.
            get { return IsUntranslated && (IsExpanded || _previewIsDescription); }
        }

        internal static SkillRow From(OverviewSkill s, bool showKind)
        {
            // The preview is read as one line, so it is flattened rather than
            // left with the authoring line breaks inside it.
            string description = Flatten(s.Description);

            // An AI summary wins over the short text, which wins over the description; PreviewIsAi
            // marks only the first case.
            bool hasSummary = s.AiSummary.Length > 0;
            string preview = hasSummary
                ? Flatten(s.AiSummary)
                : (s.Short.Length > 0 ? Flatten(s.Short) : description);
            // The preview is the description only when there is neither an AI summary nor a short
            // text; then expanding would show the same words twice.
            bool previewIsDescription = !hasSummary && s.Short.Length == 0;

            var name = CharacterOverviewViewModel.Names(s.EnglishName, s.Name);

            return new SkillRow
            {
                Kind = s.Kind ?? "",
                KindKey = s.KindKey,
                ShowKind = showKind,
                Name = s.Name,
                Title = name.Item1,
                Subtitle = name.Item2,
                Marker = s.Marker ?? "",
                IconPath = s.IconPath,
                Glyph = SkillGlyphs.For(s.Kind),
                Preview = preview,
                PreviewIsAi = hasSummary,
                Description = s.Description,
                IsUntranslated = s.DescriptionInEnglish,
                _previewIsDescription = previewIsDescription,
                CanExpand = s.Description.Length > 0
            };
        }

        protected override void OnExpandedChanged()
        {
            // Each Show* getter reads IsExpanded, so each needs its own notification when it
            // changes.
            Changed(nameof(ShowPreview));
            Changed(nameof(ShowDescription));
            Changed(nameof(ShowUntranslated));
        }

        internal static string Flatten(string text)
        {
            return CharacterOverviewViewModel.Flatten(text);
        }
    }
}
