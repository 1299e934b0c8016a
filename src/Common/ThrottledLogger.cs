using System;
using System.Collections.Generic;

namespace GI_Subtitles.Common
{
    /// <summary>
    /// Lets one message per key through per interval and counts the ones held back, so a fault
    /// that repeats every tick does not fill the log.
    /// </summary>
    public sealed class ThrottledLogger
    {
        private readonly TimeSpan _interval;
        private readonly Dictionary<string, (DateTime Last, int Suppressed)> _keys = new();

        public ThrottledLogger(TimeSpan interval) => _interval = interval;

        /// <summary>True when the key may log now; <paramref name="suppressed"/> is how many were held back since it last did.</summary>
        public bool ShouldLog(string key, out int suppressed)
        {
            var now = DateTime.UtcNow;
            lock (_keys)
            {
                if (_keys.TryGetValue(key, out var seen) && now - seen.Last < _interval)
                {
                    _keys[key] = (seen.Last, seen.Suppressed + 1);
                    suppressed = 0;
                    return false;
                }
                suppressed = seen.Suppressed;
                _keys[key] = (now, 0);
                return true;
            }
        }

        public string SuppressionSuffix(int suppressed) =>
            suppressed > 0 ? $" ({suppressed} more suppressed)" : string.Empty;
    }
}
