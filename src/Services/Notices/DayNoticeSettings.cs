using GI_Subtitles.Core.Config;

namespace GI_Subtitles.Services.Notices
{
    /// <summary>
    /// The day notice's own options.
    /// </summary>
    public static class DayNoticeSettings
    {
        public const string EnabledKey = "DayNotice.Enabled";
        public const string LastDayKey = "DayNotice.LastDay";
        public const string DelaySecondsKey = "DayNotice.DelaySeconds";
        public const string RetrySecondsKey = "DayNotice.RetrySeconds";

        /// <summary>
        /// Delay and Retry clamp the stored value into these ranges on every read without rewriting
        /// it. A stored 2 reads as 5 s, and 7200 reads as 3600 s.
        /// </summary>
        public const int DefaultDelaySeconds = 20;
        public const int MinDelaySeconds = 5;
        public const int MaxDelaySeconds = 600;

        public const int DefaultRetrySeconds = 60;
        public const int MinRetrySeconds = 15;
        public const int MaxRetrySeconds = 3600;

        /// <summary>
        /// Raised when <see cref="Enabled"/> changes, so the open card can
        /// rebuild itself.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// On by default.
        /// </summary>
        public static bool Enabled
        {
            get => Config.Get(EnabledKey, true);
            set
            {
                // Returns early only if the key is already stored, so the first explicit set, even
                // to the default, is still written and still raises Changed.
                if (Config.Get(EnabledKey, true) == value && Config.Has(EnabledKey)) return;
                Config.Set(EnabledKey, value);
                // Raised after the write, so handlers read the new value.
                Changed?.Invoke();
            }
        }

        /// <summary>The <c>yyyy-MM-dd</c> of the last day it was shown on.</summary>
        public static string LastDay
        {
            // DayNoticeRule compares this ordinally, which matches date order only while it keeps
            // the zero-padded yyyy-MM-dd form.
            get => Config.Get<string>(LastDayKey);
            set => Config.Set(LastDayKey, value);
        }

        /// <summary>How long it waits before it is shown.</summary>
        public static TimeSpan Delay
            => TimeSpan.FromSeconds(Math.Clamp(Config.Get(DelaySecondsKey, DefaultDelaySeconds),
                MinDelaySeconds, MaxDelaySeconds));

        /// <summary>How long it waits before asking again.</summary>
        public static TimeSpan Retry
            => TimeSpan.FromSeconds(Math.Clamp(Config.Get(RetrySecondsKey, DefaultRetrySeconds),
                MinRetrySeconds, MaxRetrySeconds));
    }
}
