using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using GI_Subtitles.Services.Characters;
using GI_Subtitles.Services.QuickTranslate;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// The mark of one line inside the pop-up: whether the card recognised it, and
    /// the badge to show next to it.
    /// </summary>
    public readonly struct LineMark
    {
        public LineMark(bool fromCard, string badge)
        {
            FromCard = fromCard;
            Badge = badge ?? "";
        }

        /// <summary>A line the card recognised as one of the character's skills.</summary>
        public bool FromCard { get; }

        /// <summary>The skill's marker without its parentheses. Empty for a line that
        /// names no skill.</summary>
        public string Badge { get; }
    }

    /// <summary>
    /// The character the current segments belong to — everything the card binds to.
    /// </summary>
    public sealed class QuickTranslateContext : INotifyPropertyChanged
    {
        private readonly CharacterRecord _record;
        private bool _isExpanded;

        public QuickTranslateContext(CharacterOverviewModel model, CharacterRecord record,
            IReadOnlyList<string> lines)
        {
            Model = model ?? throw new ArgumentNullException(nameof(model));
            _record = record;
            // Lines are checked in order, and the first one naming a known skill wins. A null or
            // empty list leaves Skill null, and so does a list where no line names a skill.
            Skill = (lines ?? Array.Empty<string>())
                .Select(SkillNamed)
                .FirstOrDefault(s => s != null);
        }

        public CharacterOverviewModel Model { get; }

        /// <summary>The first skill the lines name. Null when no line names a
        /// particular skill.</summary>
        public OverviewSkill Skill { get; }

        public string Name => Model.Name;

        /// <summary>Rarity and element, separated by a space; empty parts are left
        /// out.</summary>
        public string Facts => string.Join(" ",
            new[] { RarityShort(Model), Model.Element }.Where(s => !string.IsNullOrEmpty(s)));

        public string PortraitPath => Model.IconPath;
        public string Initial => CharacterOverviewViewModel.InitialOf(Model.Name);

        public bool HasSkill => Skill != null;

        /// <summary>The skill's English name with its marker; empty when no skill is
        /// named.</summary>
        public string SkillTitle => Skill == null
            ? "" : SkillMarkers.WithMarker(EnglishOf(Skill), Skill.Marker);

        /// <summary>The skill's own picture, if any; the glyph shows the skill's kind.</summary>
        public string SkillIconPath => Skill?.IconPath;
        public Geometry SkillGlyph => Skill == null ? null : SkillGlyphs.For(Skill.Kind);

        /// <summary>Tab to open when the head is clicked: the ranks for a rank kind,
        /// the skills for everything else.</summary>
        public string SectionToOpen => Skill == null ? null
            : SkillMarkers.IsRankKind(Skill.Kind) ? "Ranks" : "Skills";

        /// <summary>Whether the card is expanded.</summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            private set
            {
                // Returning early avoids raising events when nothing changed. IsCollapsed is
                // raised too because it is derived from the same field.
                if (_isExpanded == value) return;
                _isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCollapsed)));
            }
        }
        public bool IsCollapsed => !_isExpanded;

        public event PropertyChangedEventHandler PropertyChanged;

        public void Expand() => IsExpanded = true;
        public void Collapse() => IsExpanded = false;

        /// <summary>ESC: an expanded card collapses first; a collapsed card asks to
        /// close.</summary>
        public PopupEscape Escape()
        {
            // A collapsed card is left as it is and reports Close. Only an expanded card changes
            // state.
            if (!IsExpanded) return PopupEscape.Close;
            Collapse();
            return PopupEscape.Collapse;
        }

        /// <summary>
        /// Per-line badge: the skill's marker where the line names one of this
        /// character's skills, empty where it does not.
        /// </summary>
        public IReadOnlyList<LineMark> MarksFor(IReadOnlyList<QuickTranslateSegment> segments)
        {
            var marks = new LineMark[segments?.Count ?? 0];
            for (int i = 0; i < marks.Length; i++)
            {
                // A null or empty segment list gives an empty result. Lines naming no skill of
                // this character keep the default mark, with FromCard false.
                var skill = SkillNamed(segments[i].Source);
                // Only the marker's outer parentheses are stripped, and a null marker becomes an
                // empty badge.
                marks[i] = skill == null
                    ? default
                    : new LineMark(true, (skill.Marker ?? "").Trim('(', ')'));
            }
            return marks;
        }

        /// <summary>The overview's entry for the skill a line names, matched through the
        /// record's English name; null if the line names none of this character's skills.</summary>
        private OverviewSkill SkillNamed(string line)
        {
            int index = CharacterDetector.SkillIndexFor(_record, line);
            // A negative index means the detector found none of the record's skills in the line.
            if (index < 0) return null;

            string english = _record.Skills[index].Name;
            // The record and the overview are separate lists, so the two are matched by English
            // name rather than by index. The result is null when the overview has no entry with
            // that name.
            return Model.Skills.FirstOrDefault(s => EnglishOf(s) == english);
        }

        /// <summary>The skill's English name, or its Name when it has none.</summary>
        private static string EnglishOf(OverviewSkill s) =>
            string.IsNullOrEmpty(s.EnglishName) ? s.Name : s.EnglishName;

        /// <summary>"5★" for a positive rarity, the model's own rarity text for ZZZ,
        /// empty when the rarity is not positive.</summary>
        internal static string RarityShort(CharacterOverviewModel m) =>
            m.Rarity <= 0 ? ""
            : string.Equals(m.Game, "zzz", StringComparison.OrdinalIgnoreCase)
                ? m.RarityText : m.Rarity + "★";
    }
}
