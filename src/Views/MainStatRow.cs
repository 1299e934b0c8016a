using System.Windows.Media;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One main stat to pick on an artifact, in caption order.
    /// </summary>
    public sealed class MainStatRow
    {
        /// <summary>
        /// These properties are settable and filled by the caller; HasGloss reads Gloss, so Gloss
        /// must stay non-null.
        /// </summary>
        public string SlotKey { get; set; } = "";
        public string Primary { get; set; } = "";
        public string Alternatives { get; set; } = "";
        public string Gloss { get; set; } = "";
        public bool HasGloss
        {
            get { return Gloss.Length > 0; }
        }
        public Geometry Icon { get; set; }
    }
}
