using System;

namespace GI_Subtitles.Services.QuickTranslate
{
    /// <summary>
    /// Pure countdown state for the popup. null total = Manual = never expires.
    /// Resuming extends remaining to at least MinAfterResume so the user can finish reading.
    /// </summary>
    public sealed class QuickTranslateDismissal
    {
        public static readonly TimeSpan MinAfterResume = TimeSpan.FromSeconds(1.5);

        private readonly TimeSpan _total;
        private TimeSpan _remaining;
        private bool _paused;

        public bool IsPinned { get; private set; }
        /// <summary>
        /// A pinned or zero-total countdown reports full, which also avoids dividing by zero.
        /// </summary>
        public double RemainingFraction => IsPinned || _total <= TimeSpan.Zero
            ? 1d
            : Math.Clamp(_remaining.TotalMilliseconds / _total.TotalMilliseconds, 0d, 1d);

        public QuickTranslateDismissal(TimeSpan? duration)
        {
            // A zero or negative duration is treated like null: the popup is pinned and never
            // expires.
            if (duration is null || duration.Value <= TimeSpan.Zero)
            {
                IsPinned = true;
                _total = TimeSpan.Zero;
            }
            else
            {
                _total = duration.Value;
            }
            _remaining = _total;
        }

        public void Pause() => _paused = true;

        public void Resume()
        {
            if (!_paused)
            {
                return;
            }
            _paused = false;
            // Example: with 0.4 s left at resume, the remaining time becomes 1.5 s. A larger
            // remainder is left unchanged.
            if (_remaining < MinAfterResume)
            {
                _remaining = MinAfterResume;
            }
        }

        public void Pin() => IsPinned = true;

        /// <summary>Returns true on the tick the countdown reaches zero.</summary>
        public bool Tick(TimeSpan elapsed)
        {
            if (IsPinned || _paused)
            {
                return false;
            }
            // Ticks after expiry keep returning true because remaining stays at or below zero.
            _remaining -= elapsed;
            return _remaining <= TimeSpan.Zero;
        }
    }
}
