using System.Collections.Generic;
using System.Linq;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One teammate's place in a rotation, with the actions in the order to
    /// use them.
    /// </summary>
    public sealed class RotationStepRow
    {
        internal RotationStepRow(OverviewRotationStep step, bool showSeparator, RotationWords words = null)
        {
            Name = step.MemberName ?? "";
            IconPath = step.IconPath;
            // The initial stands in when the icon cannot be drawn.
            Initial = CharacterOverviewViewModel.InitialOf(Name);
            IsSelf = step.IsSelf;
            // The name is shown only when the step has no icon at all, neither remote nor local.
            ShowName = step.IconUrl == null && step.IconPath == null;
            ShowSeparator = showSeparator;
            Chips = (step.Actions ?? System.Array.Empty<OverviewRotationAction>())
                .Select(a => new RotationChipRow(a, words))
                .ToList();
            Note = step.Note ?? "";

            // For example "Name: E, Q (note)"; the bracketed part is added only when a note
            // exists.
            Text = Name + ": " + string.Join(", ", Chips.Select(c => c.Text))
                 + (Note.Length > 0 ? " (" + Note + ")" : "");
        }

        public string Name { get; }
        public string IconPath { get; }
        public string Initial { get; }

        /// <summary>
        /// Marks the character the card is about.
        /// </summary>
        public bool IsSelf { get; }
        public bool ShowName { get; }
        public bool ShowSeparator { get; }
        public IReadOnlyList<RotationChipRow> Chips { get; }

        public string Note { get; }
        public bool HasNote
        {
            get { return Note.Length > 0; }
        }

        /// <summary>Spoken form: the name, then each action the way it is read out.</summary>
        public string Text { get; }
    }
}
