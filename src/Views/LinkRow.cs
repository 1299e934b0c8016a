using GI_Subtitles.Services.Characters;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One external link. The icon is chosen by site so the list reads as
    /// destinations rather than as a wall of identical arrows; anything
    /// unrecognised keeps the generic one.
    /// </summary>
    public sealed class LinkRow
    {
        /// <summary>
        /// A null icon key falls back to "link", the same as omitting it.
        /// </summary>
        internal LinkRow(string label, string url, string iconKey = "link", string monogram = "")
        {
            Label = label ?? "";
            Url = url ?? "";
            IconKey = iconKey ?? "link";
            Monogram = monogram ?? "";
        }

        public string Label { get; }
        public string Url { get; }
        public string IconKey { get; }

        /// <summary>
        /// A short mark drawn for the link; empty when the link has none.
        /// </summary>
        public string Monogram { get; }

        public bool HasMonogram
        {
            get { return Monogram.Length > 0; }
        }

        public bool IsVideo
        {
            // The video icon is keyed only by "youtube"; any other key without a monogram counts
            // as generic.
            get { return IconKey == "youtube"; }
        }

        /// <summary>
        /// Neither a monogram nor a video, so the generic link icon is used.
        /// </summary>
        public bool IsGeneric
        {
            // A monogram wins over the video icon; both being absent leaves the generic icon.
            get { return !HasMonogram && !IsVideo; }
        }
    }
}
