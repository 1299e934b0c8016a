using System.Collections.Generic;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One guide subsection: a heading over a laid-out body.
    /// </summary>
    public sealed class GuideRow: ExpandableRow
    {
        internal GuideRow(string heading, string body, bool expanded)
        {
            Heading = heading ?? "";
            Body = body ?? "";
            Blocks = GuideBlock.Parse(Body);
            // Set through the property, so a row built expanded starts open; PropertyChanged has
            // no listeners yet at this point.
            IsExpanded = expanded;
        }

        public string Heading { get; }
        public string Body { get; }
        public IReadOnlyList<GuideBlock> Blocks { get; }
    }
}
