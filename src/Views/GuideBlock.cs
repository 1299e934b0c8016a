using System;
using System.Collections.Generic;
using System.Text;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// One laid-out piece of a guide body: either a paragraph of prose or one
    /// bullet.
    /// </summary>
    public sealed class GuideBlock
    {
        public GuideBlock(string text, bool bullet)
        {
            Text = text ?? "";
            IsBullet = bullet;
        }

        public string Text { get; }
        public bool IsBullet { get; }

        /// <summary>
        /// Lines starting with <c>- </c> or <c>• </c> become bullets; everything
        /// else is prose, with single newlines inside a paragraph joined back
        /// into running text.
        /// </summary>
        public static IReadOnlyList<GuideBlock> Parse(string body)
        {
            var blocks = new List<GuideBlock>();
            var paragraph = new StringBuilder();

            void Flush()
            {
                if (paragraph.Length > 0) blocks.Add(new GuideBlock(paragraph.ToString().Trim(), false));
                paragraph.Clear();
            }

            // Windows line endings are normalised first so a stray '\r' never stays on a line.
            foreach (string line in (body ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string trimmed = line.Trim();
                // A blank line ends the current paragraph, so paragraphs are split on empty lines
                // only.
                if (trimmed.Length == 0) { Flush(); continue; }

                if (trimmed.StartsWith("- ", StringComparison.Ordinal)
                    || trimmed.StartsWith("• ", StringComparison.Ordinal))
                {
                    Flush();
                    // Both markers are two characters long, so dropping two leaves the bullet
                    // text; for example "- Use burst" gives "Use burst".
                    blocks.Add(new GuideBlock(trimmed.Substring(2).Trim(), true));
                    continue;
                }

                // Lines inside one paragraph join with a single space, so "a\nb" reads as "a b".
                if (paragraph.Length > 0) paragraph.Append(' ');
                paragraph.Append(trimmed);
            }
            // The last paragraph has no blank line after it, so it is flushed here or it would be
            // lost.
            Flush();
            return blocks;
        }
    }
}
