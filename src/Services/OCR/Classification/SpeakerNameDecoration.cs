namespace GI_Subtitles.Services.OCR.Classification
{
    /// <summary>
    /// Strips edge decoration characters from a speaker name.
    /// <para>
    /// The arm-and-card headers wrap the name in guillemets -- «Traveler» --
    /// or in rules and middots for hidden names -- ― Sumeru ・, ― ???? ―.
    /// The separator is game specific (‐ or the double wave dash), so this
    /// takes <b>any</b> run of edge decoration rather than a fixed
    /// punctuation list: almost no name is supposed to begin or end with a
    /// hyphen, so when one does the hyphen was decoration.
    /// </para>
    /// <para>
    /// Edge only -- never a character left in the middle, which carries
    /// part of a real name.
    /// </para>
    /// <para>
    /// One definition shared by every speaker header.
    /// </para>
    /// </summary>
    public static class SpeakerNameDecoration
    {
        /// <summary>
        /// Stripped only from the two ends. Whitespace is in the set, so trimming happens in the
        /// same pass as removing decoration.
        /// </summary>
        private static bool IsDecoration(char c)
        {
            return c is ' ' or '\t' or '\r' or '\n'
                or '·' or '•' or '・' or '‥' or '…' or '∙'
                or '‐' or '–' or '—' or '―' or '-'
                or '~' or '～'
                or '«' or '»' or '<' or '>'
                or '[' or ']' or '|' or '"' or '*' or ':' or '.' or '_';
        }

        public static string Strip(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;

            int start = 0;
            int end = raw.Length - 1;
            while (start <= end && IsDecoration(raw[start])) start++;
            while (end >= start && IsDecoration(raw[end])) end--;
            // Every character was decoration, for example "・・・", so no name is left.
            if (start > end) return string.Empty;
            // When nothing was stripped, the input instance is returned without building a new
            // string.
            if (start == 0 && end == raw.Length - 1) return raw;
            // For "«Traveler»", start is 1 and end is 8, so Substring(1, 8) gives "Traveler".
            return raw.Substring(start, end - start + 1);
        }
    }
}
