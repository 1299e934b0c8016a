using System.Collections.Generic;
using System.Linq;
using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One rotation of a team: its heading, where the order comes from, the
    /// steps in order and the footnotes that go with them.
    /// </summary>
    public sealed class RotationRow
    {
        internal RotationRow(OverviewRotation rotation, RotationWords words = null)
        {
            IsSuggested = rotation.IsSuggested;

            // The URL is normalised before the site name and host are taken from it, so all three
            // agree; HasSource is false when it comes back empty.
            string url = RotationSource.Normalize(rotation.SourceUrl);
            SourceUrl = url;
            SourceName = RotationSource.SiteName(url);
            SourceHost = RotationSource.Host(url);

            // Missing wording falls back to English; Fill is also given the English template,
            // presumably for when the localised one does not fit.
            RotationWords w = words ?? RotationWords.English;
            RotationWords en = RotationWords.English;
            Heading = IsSuggested ? w.Suggested : w.Guide;
            // HasSource reads SourceUrl, which is already set above, so this order matters.
            SourceLink = HasSource ? RotationWords.Fill(w.Per, en.Per, SourceName) : "";
            HeadingTip = IsSuggested
                ? (HasSource ? RotationWords.Fill(w.TipSuggestedFrom, en.TipSuggestedFrom, SourceName) : w.TipSuggested)
                : (HasSource ? RotationWords.Fill(w.TipGuideFrom, en.TipGuideFrom, SourceName) : w.TipGuide);

            Variant = rotation.Variant ?? "";
            // Worked out once at construction rather than on every binding.
            VariantTakesZe = RotationNotation.TakesPolishZe(Variant);

            Steps = rotation.Steps
                .Select((s, i) => new RotationStepRow(s, showSeparator: i > 0, words))
                .ToList();

            Footnotes = (rotation.Combos ?? System.Array.Empty<OverviewRotationCombo>())
                .Select(c => c.Marker + " " + c.Text)
                .ToList();

            // The spoken text joins step texts with " > "; for example "A: E > B: Q".
            Text = string.Join(" > ", Steps.Select(s => s.Text));
        }

        public bool IsSuggested { get; }
        public string Heading { get; }

        /// <summary>
        /// The tooltip for the heading, naming the source when there is one.
        /// </summary>
        public string HeadingTip { get; }

        public string SourceUrl { get; }
        public bool HasSource
        {
            get { return SourceUrl.Length > 0; }
        }
        public string SourceName { get; }
        public string SourceHost { get; }

        /// <summary>"Where the order comes from" in the viewer's language.</summary>
        public string SourceLink { get; }
        public string SourceSeparator
        {
            // Separator and glyph are empty without a source so nothing dangles after the heading.
            get { return HasSource ? " · " : ""; }
        }
        public string SourceGlyph
        {
            get { return HasSource ? " ↗" : ""; }
        }

        /// <summary>
        /// The rotation's variant label; empty when it has none.
        /// </summary>
        public string Variant { get; }
        public bool HasVariant
        {
            get { return Variant.Length > 0; }
        }

        /// <summary>
        /// Whether the variant takes the Polish "ze" form, decided once here.
        /// </summary>
        public bool VariantTakesZe { get; }
        public IReadOnlyList<RotationStepRow> Steps { get; }
        public IReadOnlyList<string> Footnotes { get; }
        public bool HasFootnotes
        {
            get { return Footnotes.Count > 0; }
        }

        /// <summary>Spoken form: the steps in order.</summary>
        public string Text { get; }
    }
}
