/*
 * Maps a LogPeriod to an inclusive day range ending today at midnight; Last2Days starts yesterday,
 * LastWeek goes back six days so seven are covered, and unlisted values give today alone.
 */
using Calvavio.ErcBasicsUi.Types;

namespace Calvavio.ErcBasicsUi.Helpers;

    public static class LogPeriodHelper
    {
        public static (DateTime Start, DateTime End) GetDateRange(LogPeriod period)
        {
            var today = DateTime.Today;
            var start = period switch
            {
                LogPeriod.Today => today,
                LogPeriod.Last2Days => today.AddDays(-1),
                LogPeriod.LastWeek => today.AddDays(-6),
                LogPeriod.Last2Weeks => today.AddDays(-13),
                _ => today
            };
            var end = today;
            return (start, end);
        }
}
