using System;

namespace GI_Subtitles.Services.Automation
{
    /// <summary>
    /// Coalesces many posted gate changes into one re-check.
    /// </summary>
    /// <remarks>
    /// A pending re-check absorbs every request made before it runs. The flag clears before the work, so a change that lands as it
    /// runs is posted again behind it rather than lost, and one that lands after it simply runs it again.
    /// </remarks>
    public sealed class GateRecheck
    {
        private readonly Action _recheck;
        private readonly Action<Action> _post;
        private bool _queued;

        public GateRecheck(Action recheck, Action<Action> post)
        {
            ArgumentNullException.ThrowIfNull(recheck);
            ArgumentNullException.ThrowIfNull(post);
            _recheck = recheck;
            _post = post;
        }

        public void Request()
        {
            // While a re-check is posted, further requests are absorbed by it.
            if (_queued) return;
            _queued = true;
            _post(() =>
            {
                // Cleared before the work, so a request raised by the re-check itself posts a
                // fresh one instead of being swallowed.
                _queued = false;
                _recheck();
            });
        }
    }
}
