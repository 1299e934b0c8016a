namespace GI_Subtitles.Services.Notices
{
    /// <summary>
    /// The day notice's decision, separated from the timer and the card so it
    /// can be tested without either &mdash; and so the precedence is written
    /// once rather than scattered across callers.
    /// </summary>
    public static class DayNoticeRule
    {
        /// <summary>
        /// What to do now.
        /// <para>
        /// A day already spent &mdash; on or before <paramref name="lastDay"/>
        /// &mdash; is never re-asked. A day on or before
        /// <paramref name="startSpentOn"/> answers
        /// <see cref="DayNoticeStep.StartSpent"/>.
        /// </para>
        /// </summary>
        public static DayNoticeStep Next(bool enabled, string? lastDay, string dayKey, string? startSpentOn,
            bool otherWaits, bool mayInterrupt)
        {
            // Being disabled or having no day key always means Idle, before any other check.
            if (!enabled || string.IsNullOrEmpty(dayKey)) return DayNoticeStep.Idle;
            // Fixed-width, zero-padded yyyy-MM-dd keys sort ordinally in date order, so the
            // comparison is a date comparison.
            if (!string.IsNullOrEmpty(lastDay) && string.CompareOrdinal(dayKey, lastDay) <= 0)
                return DayNoticeStep.Idle;

            // This is checked after lastDay, so a day that was already shown stays Idle even when
            // it is also spent.
            if (!string.IsNullOrEmpty(startSpentOn) && string.CompareOrdinal(dayKey, startSpentOn) <= 0)
                return DayNoticeStep.StartSpent;

            // Another notice still waiting, or no leave to interrupt, holds
            // this one back.
            return otherWaits ? DayNoticeStep.Wait
                 : mayInterrupt ? DayNoticeStep.Show
                 : DayNoticeStep.Wait;
        }
    }
}
