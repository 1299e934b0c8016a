using System;
using System.Threading;
using GI_Subtitles.Services.Translation;
using OpenCvSharp;

namespace GI_Subtitles.Services.Detection
{
    // Evidence gathered over a session, not a decision: what was in front, what
    // was read, and how many of those reads were dialogue.
    public readonly record struct SessionEvidenceSnapshot(
        int DialogueReads,
        int MatchedReads,
        int BlackFrames,
        int PackHits,
        int UnmatchedRun,
        double InFrontSeconds,
        double BlackSeconds,
        bool SawPicture,
        double PictureSeconds = 0.0,
        int TextReads = 0);

    // How a read ended
    public enum ReadOutcome
    {
        NoText,         // nothing readable on screen
        PackHit,        // the pack named it and it is not dialogue
        Matched,        // dialogue, translated
        Unmatched,      // dialogue-shaped, outside every source tried
        Ignored         // not dialogue
    }

    // Per-session evidence collector. Fed from two threads - the OCR session for
    // everything it read, the capture grab for the frames - so every count is
    // atomic and the class holds no lock.
    public sealed class SessionEvidence
    {
        private int _dialogueReads;
        private int _matchedReads;
        private int _blackFrames;
        private int _packHits;
        private int _unmatchedRun;
        private int _sawPicture;
        private int _textReads;

        private long _inFrontMs;
        private long _blackRunMs;
        private long _pictureRunMs;
        private long _lastFrameMs = long.MinValue;

        // What the last unmatched read was, so a held subtitle counts once
        private string _lastUnmatched;

        // Time is accounted between consecutive frames, only while frames keep
        // flowing: a gap longer than this counts nothing.
        public const long MaxFrameGapMs = 2_000;

        private const long NoFrame = long.MinValue;

        /// <summary>
        /// Each field is cleared on its own, so a Snapshot taken during Reset can mix old and
        /// cleared values.
        /// </summary>
        public void Reset()
        {
            Interlocked.Exchange(ref _dialogueReads, 0);
            Interlocked.Exchange(ref _matchedReads, 0);
            Interlocked.Exchange(ref _blackFrames, 0);
            Interlocked.Exchange(ref _packHits, 0);
            Interlocked.Exchange(ref _unmatchedRun, 0);
            Interlocked.Exchange(ref _sawPicture, 0);
            Interlocked.Exchange(ref _textReads, 0);
            // With NoFrame stored, the next frame counts no time.
            Interlocked.Exchange(ref _lastFrameMs, NoFrame);
            Interlocked.Exchange(ref _inFrontMs, 0);
            Interlocked.Exchange(ref _blackRunMs, 0);
            Interlocked.Exchange(ref _pictureRunMs, 0);
            Volatile.Write(ref _lastUnmatched, null);
        }

        /// <param name="black">Whether the frame is a cutscene's black letterbox.</param>
        /// <param name="nowMs">Caller's tick clock, Environment.TickCount64.</param>
        public void OnGameFrame(bool black, long nowMs)
        {
            // The exchange stores this stamp and hands back the previous one in one step, so each
            // interval is added once.
            long last = Interlocked.Exchange(ref _lastFrameMs, nowMs);
            long elapsed = last == NoFrame ? 0 : nowMs - last;

            // The first frame of a session, and the first after a pause, are not
            // time spent in front of the game
            if (elapsed < 0 || elapsed > MaxFrameGapMs)
            {
                elapsed = 0;
                // Both runs restart, so BlackSeconds and PictureSeconds give the current unbroken
                // run. Frames at 0, 500 and 3000 ms add 500 ms; the 2500 ms gap adds nothing.
                Interlocked.Exchange(ref _blackRunMs, 0);
                Interlocked.Exchange(ref _pictureRunMs, 0);
            }

            if (elapsed > 0)
                Interlocked.Add(ref _inFrontMs, elapsed);

            if (black)
            {
                Interlocked.Increment(ref _blackFrames);
                if (elapsed > 0)
                    Interlocked.Add(ref _blackRunMs, elapsed);
                // BlackSeconds holds the current black run, not a session total: any picture frame
                // clears it, and a black frame clears the picture run.
                Interlocked.Exchange(ref _pictureRunMs, 0);
            }
            else
            {
                // Latches; only Reset clears it.
                Volatile.Write(ref _sawPicture, 1);
                if (elapsed > 0)
                    Interlocked.Add(ref _pictureRunMs, elapsed);
                Interlocked.Exchange(ref _blackRunMs, 0);
            }
        }

        public void OnRead(ReadOutcome outcome, string text)
        {
            // Every outcome but NoText counts here, Ignored and repeated unmatched reads included.
            if (outcome != ReadOutcome.NoText)
                Interlocked.Increment(ref _textReads);
            switch (outcome)
            {
                case ReadOutcome.Matched:
                    Interlocked.Increment(ref _dialogueReads);
                    Interlocked.Increment(ref _matchedReads);
                    // A placed line ends the unmatched run and forgets the held text, so that text
                    // seen again counts anew.
                    Interlocked.Exchange(ref _unmatchedRun, 0);
                    Volatile.Write(ref _lastUnmatched, null);
                    break;
                case ReadOutcome.PackHit:
                    Interlocked.Increment(ref _packHits);
                    Interlocked.Exchange(ref _unmatchedRun, 0);
                    Volatile.Write(ref _lastUnmatched, null);
                    break;
                case ReadOutcome.Unmatched:
                    // Ordinal comparison against only the previous unmatched text. Unmatched reads
                    // A, A, B, A add 3 dialogue reads and leave the run at 3.
                    if (!string.Equals(text, Volatile.Read(ref _lastUnmatched), StringComparison.Ordinal))
                    {
                        Volatile.Write(ref _lastUnmatched, text);
                        Interlocked.Increment(ref _dialogueReads);
                        Interlocked.Increment(ref _unmatchedRun);
                    }
                    break;
            }
        }

        public int MatchedReads => Volatile.Read(ref _matchedReads);

        // Atomic component reads
        public SessionEvidenceSnapshot Snapshot() => new(
            DialogueReads: Volatile.Read(ref _dialogueReads),
            MatchedReads: Volatile.Read(ref _matchedReads),
            BlackFrames: Volatile.Read(ref _blackFrames),
            PackHits: Volatile.Read(ref _packHits),
            UnmatchedRun: Volatile.Read(ref _unmatchedRun),
            InFrontSeconds: Interlocked.Read(ref _inFrontMs) / 1000.0,
            BlackSeconds: Interlocked.Read(ref _blackRunMs) / 1000.0,
            SawPicture: Volatile.Read(ref _sawPicture) != 0,
            PictureSeconds: Interlocked.Read(ref _pictureRunMs) / 1000.0,
            TextReads: Volatile.Read(ref _textReads));

        // The reading of an OCR result, with the translation's verdict in hand.
        // An Ignored line is not evidence of dialogue: the round must neither pass
        // on it nor count a missed dialogue against it.
        public static ReadOutcome Classify(
            string text, string speaker, in SubtitleResolution resolution, bool gameUi)
        {
            // A single character is not text.
            if (string.IsNullOrEmpty(text) || text.Length < 2)
                return ReadOutcome.NoText;

            // A line the index places is dialogue
            if (resolution.HasContent)
                return ReadOutcome.Matched;

            if (resolution.Source == ResolutionSource.NotDialogue)
                return ReadOutcome.PackHit;

            // An unmatched read counts as dialogue only from the matcher, with a
            // speaker on it and text that reads as speech
            if (!gameUi)
            {
                ResolutionSource source = resolution.Source;
                if (source == ResolutionSource.Matcher || source == ResolutionSource.MatcherHeaderSeparated)
                {
                    if (string.IsNullOrWhiteSpace(speaker) || !SubtitleResolver.ReadsAsSpeech(text))
                        return ReadOutcome.Ignored;
                    return ReadOutcome.Unmatched;
                }
            }

            // Any other source, or game UI, gives Ignored.
            return ReadOutcome.Ignored;
        }
    }
}
