using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    public sealed class RotationChipRow
    {
        internal RotationChipRow(OverviewRotationAction a, RotationWords words = null)
        {
            string alt = a.Alt ?? "";
            // An icon counts as present if either its URL or its local path is set; the same rule
            // applies to the alternative.
            bool hasIcon = a.IconUrl != null || a.IconPath != null;
            bool hasAltIcon = a.AltIconUrl != null || a.AltIconPath != null;

            // A non-empty alternative makes this a choice between two actions.
            IsChoice = alt.Length > 0;
            IsHeld = a.Hold;
            IsOptional = a.Optional;

            // Decided once here so every variant - the disc, the pair, the
            // letter - agrees on whether this is an icon chip.
            IsIcon = RotationNotation.HasIconSlot(a.Action, hasIcon, alt, hasAltIcon);

            Label = RotationNotation.Label(a.Action, a.Count, IsIcon, alt);
            // Letter and AltLetter always use a count of 1 and keep icons, so they name the
            // ability without the quantity.
            Letter = RotationNotation.Label(a.Action, 1, hasIcon: true);
            AltLetter = IsChoice ? RotationNotation.Label(alt, 1, hasIcon: true) : "";
            Count = RotationNotation.Count(a.Action, a.Count, IsIcon, alt);
            // Icon chips drop the marker; only letter chips show it.
            Marker = IsIcon ? "" : (a.Marker ?? "");
            // Icon paths are kept only on icon chips, and the second icon only on a choice.
            IconPath = IsIcon ? a.IconPath : null;
            AltIconPath = IsIcon && IsChoice ? a.AltIconPath : null;

            Text = RotationNotation.Text(
                a.Action, a.Count, IsIcon, Marker, IsHeld, alt, IsOptional);

            // Where the record has no Name the description falls back to its
            // own description, or to Text when that is empty too.
            Description = !string.IsNullOrEmpty(a.Name)
                ? RotationNotation.Describe(
                    a.Name, a.AltName, a.Count, a.Marker,
                    RotationNotation.Flags(IsChoice, IsHeld, IsOptional, words))
                : (string.IsNullOrEmpty(a.Description) ? Text : a.Description);
        }

        public string Label { get; }

        /// <summary>
        /// The ability alone, without the quantity.
        /// </summary>
        public string Letter { get; }
        public string AltLetter { get; }

        /// <summary>
        /// How many of the action to use, set beside the icon as a badge.
        /// A letter chip shows it inline through <see cref="InlineCount"/>.
        /// </summary>
        public string Count { get; }
        public bool HasBadge
        {
            // The count shows as a badge on icon chips and inline on letter chips, never both.
            get { return IsIcon && Count.Length > 0; }
        }
        public string InlineCount
        {
            // For example a count of "2" on a letter chip reads " 2".
            get { return IsIcon || Count.Length == 0 ? "" : " " + Count; }
        }
        public string Marker { get; }

        public bool IsIcon { get; }
        public bool IsText
        {
            get { return !IsIcon; }
        }

        /// <summary>One action in a single icon.</summary>
        public bool IsDisc
        {
            get { return IsIcon && !IsChoice; }
        }

        /// <summary>
        /// A pair of icons for a choice: either goes in that slot.
        /// </summary>
        public bool IsPair
        {
            get { return IsIcon && IsChoice; }
        }
        public string IconPath { get; }
        public string AltIconPath { get; }
        public bool IsChoice { get; }
        public bool IsHeld { get; }

        /// <summary>
        /// A held action on an icon chip gets a tag rather than inline text.
        /// </summary>
        public bool HasHoldTag
        {
            get { return IsIcon && IsHeld; }
        }
        public string HoldTag
        {
            get { return "H"; }
        }
        public string InlineHold
        {
            // Held is a tag on icon chips and the inline word " hold" on letter chips, never both.
            get { return IsIcon || !IsHeld ? "" : " hold"; }
        }
        public bool IsOptional { get; }

        /// <summary>
        /// One action as spoken.
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// One action described for a person, shown in the chip's tooltip.
        /// </summary>
        public string Description { get; }
    }
}
