using System;
using System.Collections.Generic;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One number in the stat goals: a value for the language and, where the
    /// source says what it serves, a note on that number.
    /// </summary>
    public sealed class StatGoalRow
    {
        private StatGoalRow(OverviewStatGoal goal, string value, string language, bool isFirst)
        {
            Stat = goal.Stat ?? "";
            Value = value;
            // A null note, or one with no text for the language, becomes empty.
            Note = goal.Note?.PickFor(language) ?? "";
            IsFirst = isFirst;
        }

        public string Stat { get; }
        public string Value { get; }

        /// <summary>What the number serves; empty where nothing was recorded.</summary>
        public string Note { get; }
        public bool HasNote
        {
            get { return Note.Length > 0; }
        }

        /// <summary>True for the first row shown.</summary>
        public bool IsFirst { get; }

        /// <summary>Stat, value, then the note, in reading order.</summary>
        public string AutomationName
        {
            // For example "Energy Recharge: 160%. For burst"; without a note the sentence ends at
            // the value.
            get { return HasNote ? Stat + ": " + Value + ". " + Note : Stat + ": " + Value; }
        }

        /// <summary>
        /// The rows that have something to say for this language.
        /// </summary>
        internal static IReadOnlyList<StatGoalRow> For(
            IReadOnlyList<OverviewStatGoal> goals, string language)
        {
            var rows = new List<StatGoalRow>();
            foreach (OverviewStatGoal g in goals ?? Array.Empty<OverviewStatGoal>())
            {
                // A row is kept only with a value for this language and a non-blank stat; null
                // entries give no value and are skipped.
                string value = g?.ValueFor(language) ?? "";
                if (value.Length == 0 || String.IsNullOrWhiteSpace(g.Stat))
                {
                    continue;
                }
                // IsFirst goes to the first row kept, not the first goal, so skipped goals do not
                // shift it.
                rows.Add(new StatGoalRow(g, value, language, rows.Count == 0));
            }
            return rows;
        }
    }
}
