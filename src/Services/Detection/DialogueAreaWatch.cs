using System.Drawing;

namespace GI_Subtitles.Services.Detection
{
    /// <summary>
    /// Waits for a placed client to hold still before the area is decided
    /// against it, so a game that is still opening or resizing cannot move the
    /// region.
    ///
    /// <para>
    /// The client is ready after <see cref="StableProbes"/> unchanged reads. A
    /// client never decided after <see cref="MaxProbes"/> reads is given up on,
    /// once.
    /// </para>
    /// </summary>
    public sealed class DialogueAreaWatch
    {
        /// <summary>
        /// The first read counts as one, so the third equal read in a row is ready.
        /// </summary>
        public const int StableProbes = 3;
        public const int MaxProbes = 12;

        private Rectangle? _last;
        private Rectangle? _decidedFor;
        private int _steady;
        /// <summary>
        /// This counts every read except minimised ones and is never reset, so the give-up bound
        /// runs from the watch's creation.
        /// </summary>
        private int _probes;
        private bool _everDecided;

        public bool GaveUp { get; private set; }

        public WatchStep Observe(GameWindowState state, Rectangle client)
        {
            // A minimised game breaks the run but is not counted as a read.
            if (state == GameWindowState.Minimised)
            {
                Interrupt();
                return WatchStep.Wait;
            }

            _probes++;

            if (state == GameWindowState.Found && DialogueAreaPlacement.IsUsable(client))
            {
                _steady = _last == client ? _steady + 1 : 1;
                _last = client;

                // Until a Mark method is called for this client, every further steady read returns
                // Ready again. Ready also wins over give-up on the same read.
                if (_steady >= StableProbes && _decidedFor != client)
                    return WatchStep.Ready;
            }
            else
            {
                // A missing or too-small client breaks the run but still counts as a read.
                Interrupt();
            }

            // Nothing decided after the bound: give up once and say so.
            if (!_everDecided && !GaveUp && _probes >= MaxProbes)
            {
                // GaveUp is never reset, so GiveUp comes at most once.
                GaveUp = true;
                return WatchStep.GiveUp;
            }
            return WatchStep.Wait;
        }

        /// <summary>The decision this watch produced, so the same client is not decided twice.</summary>
        public void MarkDecided(Rectangle client)
        {
            _decidedFor = client;
            _everDecided = true;
        }

        /// <summary>
        /// The decision could not be carried out: the same client is not
        /// decided twice, but the give-up bound still stands.
        /// </summary>
        public void MarkUnplaceable(Rectangle client) => _decidedFor = client;

        /// <summary>Breaks the run of unchanged reads.</summary>
        public void Interrupt()
        {
            _steady = 0;
            _last = null;
        }

        /// <summary>Lets the same client be decided again.</summary>
        public void Forget()
        {
            // The run is kept, so a client that is still steady can be ready on the next equal
            // read.
            _decidedFor = null;
        }
    }
}
