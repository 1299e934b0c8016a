using System;

namespace GI_Subtitles.Services.Community
{
    /// <summary>What was last put on screen - what a report is made out against.</summary>
    public readonly struct ShownLine
    {
        public ShownLine(string game, string lang, string enKey, string pl, string packPl,
            string speaker, string prevEn, DateTime at)
        {
            Game = game;
            Lang = lang;
            EnKey = enKey;
            Pl = pl;
            PackPl = packPl;
            Speaker = speaker;
            PrevEn = prevEn;
            At = at;
        }

        /// <summary>Game wire name.</summary>
        public string Game { get; }
        public string Lang { get; }

        /// <summary>The English line itself, whichever way it arrived.</summary>
        public string EnKey { get; }

        /// <summary>The Polish translation that reached the screen.</summary>
        public string Pl { get; }

        /// <summary>What the installed pack says for that line - the baseline for the report.</summary>
        public string PackPl { get; }

        /// <summary>The name read off the screen with it, when the game shows one.</summary>
        public string Speaker { get; }

        /// <summary>The line before it, for context.</summary>
        public string PrevEn { get; }

        public DateTime At { get; }
        /// <summary>
        /// A default ShownLine, before anything is recorded, has a null EnKey. Record never stores
        /// an empty key, so null is the only empty state.
        /// </summary>
        public bool IsEmpty => EnKey == null;
    }

    /// <summary>
    /// Remembers the last line that was put on screen, so a report made after the
    /// line is gone still refers to what was seen. Reads and writes share one lock.
    /// </summary>
    public sealed class LastShownLineTracker
    {
        private readonly object _gate = new object();
        /// <summary>
        /// Eight fields, so a copy of the struct is not atomic. Every read and write goes through
        /// _gate so a reader never gets a mix of two lines.
        /// </summary>
        private ShownLine _line;

        /// <param name="pl">What the viewer actually saw.</param>
        /// <param name="packPl">What the installed pack said for the line at that moment.</param>
        /// <param name="speaker">Nazwa zdjęta z ekranu razem z linią; puste, gdy gra jej nie pokazuje.</param>
        public void Record(string game, string lang, string enKey, string pl, string packPl,
            string? speaker, DateTime atUtc)
        {
            // An empty key or translation is ignored, so a blank reading never replaces the line a
            // report would point at.
            if (string.IsNullOrEmpty(enKey) || string.IsNullOrEmpty(pl))
                return;

            lock (_gate)
            {
                ShownLine cur = _line;
                if (cur.EnKey != null && string.Equals(cur.EnKey, enKey, StringComparison.Ordinal))
                {
                    // The same line coming back. When nothing changed, what was on the
                    // screen is kept as it was. A changed translation or a name read
                    // only now updates the entry, keeping its time and previous line.
                    bool sameTranslation = string.Equals(cur.Pl, pl, StringComparison.Ordinal);
                    bool sameSpeaker = string.IsNullOrEmpty(speaker) || string.Equals(cur.Speaker, speaker, StringComparison.Ordinal);
                    if (sameTranslation && sameSpeaker)
                        return;

                    // PrevEn and At are kept on purpose. Treating a repeat as a new line would set
                    // PrevEn to the line itself.
                    _line = new ShownLine(cur.Game, cur.Lang, cur.EnKey, pl, packPl ?? cur.PackPl,
                        string.IsNullOrEmpty(speaker) ? cur.Speaker : speaker, cur.PrevEn, cur.At);
                    return;
                }

                // PrevEn is the previous key, null for the first line. A null speaker is stored as
                // empty.
                _line = new ShownLine(game, lang, enKey, pl, packPl, speaker ?? "", cur.EnKey, atUtc);
            }
        }

        /// <summary>Whatever was put on screen, for a report made in the middle of it.</summary>
        public bool TryGet(out ShownLine line)
        {
            lock (_gate)
            {
                line = _line;
            }
            // Checked on the local copy, outside the lock.
            return !line.IsEmpty;
        }
    }
}
