namespace GI_Subtitles.Services.OCR
{
    /// <summary>
    /// Tells OCR junk from words. The detector also boxes the dialogue box's ornaments, arrows, icons
    /// and counters, which read back as punctuation, symbols or bare numbers; a line of speech always
    /// holds a letter, in any script.
    /// </summary>
    public static class OcrTextJunkFilter
    {
        public static bool IsJunk(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            foreach (char c in text)
                if (char.IsLetter(c)) return false;
            return true;
        }
    }
}
